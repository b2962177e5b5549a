/*
 * Checks shared-kernel pieces directly against an in-memory SQLite database and a bare service
 * collection. It covers the audit interceptor's stamping and soft deletes on Note rows, daily code
 * generation over a query of note texts, and event publishing to handlers registered for one event
 * type. The connection opens in the constructor and stays open until Dispose, because an in-memory
 * SQLite database lives only as long as its connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Tests.Common;

namespace Quanobex.Tests.Shared;

public class Note : BaseEntity
{
    public string Text { get; set; } = "";
}

/// <summary>A module-style context on in-memory SQLite, with the audit interceptor and the soft-delete filters.</summary>
public class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
{
    public DbSet<Note> Notes => Set<Note>();
    /// <summary>
    /// These filters hide soft-deleted rows from normal queries, which is why the tests need
    /// IgnoreQueryFilters to see them.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplySoftDeleteFilters();
}

public sealed class SharedKernelTests : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly NotesContext _db;

    public SharedKernelTests()
    {
        _connection.Open();
        var options = new DbContextOptionsBuilder<NotesContext>().UseSqlite(_connection)
            .AddInterceptors(new AuditableEntityInterceptor(new TestCurrentUser { Username = "clerk" })).Options;
        _db = new NotesContext(options);
        // EnsureCreated builds the schema from the model on the open connection, so every test has
        // the Notes table.
        _db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task Audit_interceptor_stamps_adds_and_changes_and_turns_a_remove_into_a_soft_delete()
    {
        var note = new Note { Text = "a" };
        _db.Notes.Add(note);
        await _db.SaveChangesAsync();
        Assert.NotEqual(default, note.CreatedAt);
        Assert.Equal("clerk", note.CreatedBy);
        // A fresh add leaves LastModifiedAt null; only the later change sets it.
        Assert.Null(note.LastModifiedAt);

        note.Text = "b";
        await _db.SaveChangesAsync();
        Assert.NotNull(note.LastModifiedAt);

        _db.Notes.Remove(note);
        await _db.SaveChangesAsync();
        // Clearing the tracker makes the following queries read from the database instead of
        // returning the tracked entity.
        _db.ChangeTracker.Clear();
        Assert.Empty(await _db.Notes.ToListAsync());
        var kept = await _db.Notes.IgnoreQueryFilters().SingleAsync();
        Assert.True(kept.IsDeleted);
    }

    [Fact]
    public async Task Next_daily_code_counts_on_from_todays_highest_code_of_the_prefix()
    {
        var prefix = TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(7);
        // The note texts serve as the code column, and query filters are ignored so that
        // soft-deleted codes still count.
        var codes = _db.Notes.IgnoreQueryFilters().Select(n => n.Text);
        // With no codes for today, the first code is the prefix plus 01, the counter padded to 2
        // digits.
        Assert.Equal(prefix + "01", await codes.GenerateNextDailyCodeAsync(7, 2));

        var otherDay = TrueAppTime.TehranTime.AddDays(-1).GetDailyCodeSearchPrefix(7);
        _db.Notes.AddRange(new Note { Text = prefix + "09" }, new Note { Text = prefix + "99" }, new Note { Text = prefix + "100" },
            new Note { Text = otherDay + "500" }, new Note { Text = TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(8) + "700" });
        await _db.SaveChangesAsync();
        // The highest of today's codes under prefix 7 is 100, so the next is 101. As text, 99
        // would sort above 100, so the counter must be compared as a number, and it grows past the
        // 2-digit width. Yesterday's 500 and prefix 8's 700 are ignored.
        Assert.Equal(prefix + "101", await codes.GenerateNextDailyCodeAsync(7, 2));
    }

    public class Probe { }
    /// <summary>
    /// This is registered as a singleton so that every handler instance appends to the same list
    /// the test reads.
    /// </summary>
    public class Recorder : List<string> { }
    public class FirstHandler(Recorder seen) : IIntegrationEventHandler<Probe>
    {
        public Task HandleAsync(Probe e) { seen.Add("first"); return Task.CompletedTask; }
    }
    public class SecondHandler(Recorder seen) : IIntegrationEventHandler<Probe>
    {
        public Task HandleAsync(Probe e) { seen.Add("second"); return Task.CompletedTask; }
    }
    public class OtherEventHandler(Recorder seen) : IIntegrationEventHandler<TradingSyncCompletedIntegrationEvent>
    {
        public Task HandleAsync(TradingSyncCompletedIntegrationEvent e) { seen.Add("other"); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Publisher_reaches_every_handler_of_the_event_and_no_other()
    {
        var services = new ServiceCollection().AddSharedKernel();
        services.AddSingleton<Recorder>();
        services.AddTransient<IIntegrationEventHandler<Probe>, FirstHandler>();
        services.AddTransient<IIntegrationEventHandler<Probe>, SecondHandler>();
        services.AddTransient<IIntegrationEventHandler<TradingSyncCompletedIntegrationEvent>, OtherEventHandler>();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();

        await scope.ServiceProvider.GetRequiredService<IEventPublisher>().PublishAsync(new Probe());

        // Both Probe handlers ran in registration order, and the handler for the other event type
        // was not called.
        Assert.Equal(new[] { "first", "second" }, provider.GetRequiredService<Recorder>());
    }
}
