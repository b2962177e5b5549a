// Stand-in for SQL Server: the SQLite connection and command under each module's context. Its
// commands rewrite the few T-SQL idioms that the project's own SQL sends to its own databases, and
// nothing more, whether EF Core, Dapper or plain ADO.NET on GetDbConnection() sends it; they also
// take the SqlParameters that code adds. Text inside string literals is left as it is.
using System.Collections;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace SqlServerStandIn;

/// <summary>Stand-in for SQL Server: EF Core's SQLite connection, opening a StandInConnection.</summary>
public class StandInRelationalConnection(RelationalConnectionDependencies dependencies, IRawSqlCommandBuilder rawSqlCommandBuilder,
    IDiagnosticsLogger<DbLoggerCategory.Infrastructure> logger) : SqliteRelationalConnection(dependencies, rawSqlCommandBuilder, logger)
{
    protected override DbConnection CreateDbConnection()
    {
        // SQLite has no schemas: EnsureCreated made the tables under their plain names, so the
        // model's schema names are dropped from "[Trading].X" and "Trading.X".
        var model = Dependencies.CurrentContext.Context.Model;
        var schemas = model.GetEntityTypes().Select(e => e.GetSchema()).Append(model.GetDefaultSchema())
            .Where(s => !string.IsNullOrEmpty(s)).Distinct().Select(s => Regex.Escape(s!)).ToList();
        var connection = new StandInConnection(GetValidatedConnectionString(), schemas.Count == 0 ? null
            : new Regex($@"(\[({string.Join("|", schemas)})\]|\b({string.Join("|", schemas)}))\.", TSql.Options));
        // EF Core's own set-up of a new connection (private): its SQLite functions, decimal sums
        // and comparisons among them.
        typeof(SqliteRelationalConnection).GetMethod("InitializeDbConnection", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(this, new object[] { connection });
        return connection;
    }
}

/// <summary>Stand-in for SQL Server: a SQLite connection whose commands translate T-SQL.</summary>
public class StandInConnection(string connectionString, Regex? schemaPrefix) : SqliteConnection(connectionString)
{
    public override SqliteCommand CreateCommand() =>
        new StandInCommand(schemaPrefix) { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
}

/// <summary>Stand-in for SQL Server: translates its text when it is set.</summary>
public class StandInCommand(Regex? schemaPrefix) : SqliteCommand
{
    private StandInParameters? _parameters;

    public override string CommandText
    {
        get => base.CommandText;
        set => base.CommandText = TSql.Translate(value, schemaPrefix);
    }

    protected override DbParameterCollection DbParameterCollection => _parameters ??= new StandInParameters(Parameters);
}

/// <summary>Stand-in for SQL Server: SQLite's own parameter collection, taking a SqlParameter as a SqliteParameter.</summary>
public class StandInParameters(SqliteParameterCollection inner) : DbParameterCollection
{
    private static SqliteParameter ToSqlite(object value) => value as SqliteParameter
        ?? new SqliteParameter(((DbParameter)value).ParameterName, ((DbParameter)value).Value ?? DBNull.Value);

    public override int Count => inner.Count;
    public override object SyncRoot => ((ICollection)inner).SyncRoot;
    public override int Add(object value) => inner.Add((object)ToSqlite(value));
    public override void AddRange(Array values) => inner.AddRange(values.Cast<object>().Select(ToSqlite));
    public override void Clear() => inner.Clear();
    public override bool Contains(object value) => inner.Contains(value);
    public override bool Contains(string value) => inner.Contains(value);
    public override void CopyTo(Array array, int index) => inner.CopyTo(array, index);
    public override IEnumerator GetEnumerator() => inner.GetEnumerator();
    public override int IndexOf(object value) => inner.IndexOf(value);
    public override int IndexOf(string parameterName) => inner.IndexOf(parameterName);
    public override void Insert(int index, object value) => inner.Insert(index, ToSqlite(value));
    public override void Remove(object value) => inner.Remove(value);
    public override void RemoveAt(int index) => inner.RemoveAt(index);
    public override void RemoveAt(string parameterName) => inner.RemoveAt(parameterName);
    protected override DbParameter GetParameter(int index) => inner[index];
    protected override DbParameter GetParameter(string parameterName) => inner[parameterName];
    protected override void SetParameter(int index, DbParameter value) => inner[index] = ToSqlite(value);
    protected override void SetParameter(string parameterName, DbParameter value) => inner[parameterName] = ToSqlite(value);
}

/// <summary>Stand-in for SQL Server: the T-SQL idioms of the project's own SQL, in SQLite.</summary>
public static class TSql
{
    public const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex Literals = new("('(?:[^']|'')*')", Options);
    private static readonly Regex IdentityInsert = new(@"SET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\s*;?", Options);
    private static readonly Regex LockHints = new(@"WITH\s*\(\s*UPDLOCK\s*,\s*ROWLOCK\s*\)", Options);
    private static readonly Regex NVarCharMax = new(@"NVARCHAR\s*\(\s*MAX\s*\)", Options);
    private static readonly Regex GetDate = new(@"\bGETDATE\s*\(\s*\)", Options);
    private static readonly Regex IsNull = new(@"\bISNULL\s*\(", Options);
    private static readonly Regex UnicodePrefix = new(@"(?<!\w)N$", Options);
    private static readonly Regex IfRowCount = new(@"\bIF\s+@@ROWCOUNT\s*>\s*0\s+BEGIN\b(.*?)\bWHERE\b(.*?)(;?\s*)\bEND\b", Options | RegexOptions.Singleline);
    private static readonly Regex UpdateFrom = new(@"\bUPDATE\s+(\w+)\s+SET\s+([^;]+?)\s+FROM\s+(\S+)\s+(?:AS\s+)?\1\b([^;]*?)\bWHERE\b([^;]+)", Options);
    private static readonly Regex TopInParens = new(@"\(\s*SELECT\s+TOP\s+(\d+)\s", Options);
    private static readonly Regex ForXmlPath = new(@"\(\s*SELECT\s+([^()]+?)\s+FROM\b(.+?)\s+FOR\s+XML\s+PATH\s*\(\s*''\s*\)\s*\)", Options | RegexOptions.Singleline);

    public static string Translate(string? sql, Regex? schemaPrefix)
    {
        if (string.IsNullOrEmpty(sql)) return sql ?? "";
        // Split keeps the literals at odd positions; only the text between them is rewritten.
        var parts = Literals.Split(sql);
        for (var i = 0; i < parts.Length; i += 2)
        {
            var part = IdentityInsert.Replace(parts[i], "");
            part = LockHints.Replace(part, "");
            part = NVarCharMax.Replace(part, "TEXT");
            part = GetDate.Replace(part, "datetime('now', 'localtime')");
            part = IsNull.Replace(part, "IFNULL(");
            if (schemaPrefix != null) part = schemaPrefix.Replace(part, "");
            if (i + 1 < parts.Length) part = UnicodePrefix.Replace(part, "");
            parts[i] = part;
        }
        sql = string.Concat(parts);
        // IF @@ROWCOUNT > 0 BEGIN <statement> END: the statement runs only where the one before it changed rows.
        sql = IfRowCount.Replace(sql, m => $"{m.Groups[1].Value}WHERE changes() > 0 AND ({m.Groups[2].Value}){m.Groups[3].Value}");
        // UPDATE a SET a.x = E FROM T a <joins> WHERE W: SQLite names the table itself and joins it to its alias by Id
        // (the rowid of a joined table is out of reach).
        sql = UpdateFrom.Replace(sql, m => $"UPDATE {m.Groups[3].Value} SET "
            + Regex.Replace(m.Groups[2].Value, $@"(?<=^|,\s*){m.Groups[1].Value}\.(?=\w+\s*=)", "", Options)
            + $" FROM {m.Groups[3].Value} AS {m.Groups[1].Value}{m.Groups[4].Value}WHERE {m.Groups[3].Value}.Id = {m.Groups[1].Value}.Id AND ({m.Groups[5].Value})");
        // (SELECT TOP n … ORDER BY …): LIMIT n before the closing parenthesis.
        for (var m = TopInParens.Match(sql); m.Success; m = TopInParens.Match(sql, m.Index + 1))
        {
            var close = ClosingParenthesis(sql, m.Index);
            sql = $"{sql[..m.Index]}(SELECT {sql[(m.Index + m.Length)..close]} LIMIT {m.Groups[1].Value}{sql[close..]}";
        }
        // (SELECT e FROM … FOR XML PATH('')): the rows' e joined, with + between strings as ||.
        return ForXmlPath.Replace(sql, m => $"(SELECT group_concat({m.Groups[1].Value.Replace("+", "||")}, '') FROM{m.Groups[2].Value})");
    }

    private static int ClosingParenthesis(string sql, int open)
    {
        for (int i = open, depth = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'') i = sql.IndexOf('\'', i + 1);
            else if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && --depth == 0) return i;
        }
        return sql.Length;
    }
}
