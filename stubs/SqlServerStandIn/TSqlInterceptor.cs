// Stand-in for SQL Server: rewrites the few T-SQL idioms that the project's own SQL sends to its
// own databases into SQLite, and nothing more. Text inside string literals is left as it is.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SqlServerStandIn;

public class TSqlInterceptor : DbCommandInterceptor
{
    public static readonly TSqlInterceptor Instance = new();

    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex Literals = new("('(?:[^']|'')*')", Options);
    private static readonly Regex IdentityInsert = new(@"SET\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\s*;?", Options);
    private static readonly Regex LockHints = new(@"WITH\s*\(\s*UPDLOCK\s*,\s*ROWLOCK\s*\)", Options);
    private static readonly Regex NVarCharMax = new(@"NVARCHAR\s*\(\s*MAX\s*\)", Options);
    private static readonly Regex GetDate = new(@"\bGETDATE\s*\(\s*\)", Options);
    private static readonly Regex IsNull = new(@"\bISNULL\s*\(", Options);
    private static readonly Regex UnicodePrefix = new(@"(?<!\w)N$", Options);
    private static readonly ConcurrentDictionary<IModel, Regex> SchemaPrefixes = new();

    public override DbCommand CommandInitialized(CommandEndEventData eventData, DbCommand command)
    {
        command.CommandText = Translate(command.CommandText, eventData.Context);
        return command;
    }

    private static string Translate(string sql, DbContext? context)
    {
        // SQLite has no schemas: EnsureCreated made the tables under their plain names.
        var schemaPrefix = context == null ? null : SchemaPrefixes.GetOrAdd(context.Model, model =>
        {
            var schemas = model.GetEntityTypes().Select(e => e.GetSchema()).Append(model.GetDefaultSchema())
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().Select(s => Regex.Escape(s!)).ToList();
            return new Regex(schemas.Count == 0 ? "(?!)" : $@"(\[({string.Join("|", schemas)})\]|\b({string.Join("|", schemas)}))\.", Options);
        });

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
        return string.Concat(parts);
    }
}
