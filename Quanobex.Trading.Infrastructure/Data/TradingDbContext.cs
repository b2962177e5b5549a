/*
 * Entity Framework Core context for the Trading schema. It exposes the domain tables as DbSets,
 * keeps a person's name and a shipper's lone source title equal when changes are saved, and
 * installs global query filters. On each async save, the naming rule scans the tracked Person and
 * ShipperSource entries and may edit the other side. Only then does it hand everything to the base
 * save, so both edits are written together. During model building, each root entity implementing
 * ISoftDelete, IMultiLocationEntity or IDualLocationEntity gets a single combined filter, built as
 * an expression tree that reads this context's current-user service and the AppSettings table.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Core.Entities;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Data.Interceptors;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Quanobex.Trading.Infrastructure.Data;

public class TradingDbContext : DbContext
{
    /// <summary>
    /// Registered as an interceptor in OnConfiguring; nothing else in this context touches it.
    /// </summary>
    private readonly AuditableEntityInterceptor _auditableInterceptor;
    /// <summary>
    /// The query filters read this through Expression.Field using the literal name
    /// "_currentUserService". Renaming the field makes that lookup throw while the model is being
    /// built.
    /// </summary>
    private readonly Quanobex.Shared.Kernel.Services.ICurrentUserService _currentUserService;

    public TradingDbContext(
        DbContextOptions<TradingDbContext> options,
        AuditableEntityInterceptor auditableInterceptor,
        Quanobex.Shared.Kernel.Services.ICurrentUserService currentUserService)
        : base(options)
    {
        _auditableInterceptor = auditableInterceptor;
        _currentUserService = currentUserService;
    }

    // ---------------------------------------------------------------
    // DbSets — Infrastructure / shared support data
    // ---------------------------------------------------------------

    public DbSet<SyncErrorLog> SyncErrorLogs { get; set; } = null!;
    public DbSet<AuditLog> AuditLogs { get; set; } = null!;
    public DbSet<AppSmsTemplate> SmsTemplates { get; set; } = null!;

    // ---------------------------------------------------------------
    // DbSets — Trading domain (Quanobex.Trading.Core.Entities)
    // ---------------------------------------------------------------

    // Persons & customer/shipper relationships
    public DbSet<Person> Persons { get; set; } = null!;
    public DbSet<CustomerCategory> CustomerCategories { get; set; } = null!;
    public DbSet<Shipper> Shippers { get; set; } = null!;
    public DbSet<ShipperSourceProduct> ShipperSourceProducts { get; set; } = null!;

    // Banking
    public DbSet<BankAccount> BankAccounts { get; set; } = null!;
    public DbSet<PersonBankAccount> PersonBankAccounts { get; set; } = null!;
    public DbSet<SystemBankAccount> SystemBankAccounts { get; set; } = null!;
    public DbSet<PersonMessenger> PersonMessengers { get; set; } = null!;

    // Operations entities
    public DbSet<Driver> Drivers { get; set; } = null!;
    public DbSet<Customer> Customers { get; set; } = null!;
    public DbSet<Product> Products { get; set; } = null!;
    public DbSet<ShipperSource> ShipperSources { get; set; } = null!;
    public DbSet<Vehicle> Vehicles { get; set; } = null!;
    public DbSet<VehicleType> VehicleTypes { get; set; } = null!;

    // Warehouse Inbound Dock
    public DbSet<CargoManifest> CargoManifests { get; set; } = null!;
    public DbSet<CargoReception> CargoReceptions { get; set; } = null!;
    public DbSet<CargoItem> CargoItems { get; set; } = null!;
    public DbSet<ReceptionTemplate> ReceptionTemplates { get; set; } = null!;
    public DbSet<ReceptionTemplateItem> ReceptionTemplateItems { get; set; } = null!;
    public DbSet<PackagingType> PackagingTypes { get; set; } = null!;
    /// <summary>
    /// The location query filters also query this set; they find the property by
    /// nameof(AppSettings). The filters only restrict rows when a row here has Key
    /// "System.EnableMultiLocationUi" and Value "true".
    /// </summary>
    public DbSet<AppSetting> AppSettings { get; set; } = null!;
    public DbSet<DriverTemporaryShipper> DriverTemporaryShippers { get; set; } = null!;

    // Trading / Billing
    public DbSet<SalesInvoice> SalesInvoices { get; set; } = null!;
    public DbSet<SalesInvoiceItem> SalesInvoiceItems { get; set; } = null!;

    // Finance & Accounting
    public DbSet<FinancialTransaction> FinancialTransactions { get; set; } = null!;
    public DbSet<TransactionType> TransactionTypes { get; set; } = null!;
    public DbSet<BankTransactionFeeRule> BankTransactionFeeRules { get; set; } = null!;
    public DbSet<WarehouseItem> WarehouseItems { get; set; } = null!;

    // Inbound Warehouse/Logistics Receipt
    public DbSet<WarehouseInbound> WarehouseInbounds { get; set; } = null!;
    public DbSet<WarehouseInboundItem> WarehouseInboundItems { get; set; } = null!;

    // Outbound Dispatch & Issuance Warehouse
    public DbSet<WarehouseIssue> WarehouseIssues { get; set; } = null!;
    public DbSet<WarehouseIssueItem> WarehouseIssueItems { get; set; } = null!;

    // Inbound Dock additions
    public DbSet<Quanobex.Trading.Core.Entities.CustomerShipper> CustomerShippers { get; set; } = null!;

    // Smart Checkout & Gate Dispatch
    public DbSet<CargoDispatch> CargoDispatches { get; set; } = null!;
    public DbSet<CargoDispatchItem> CargoDispatchItems { get; set; } = null!;

    // Grading & Reporting
    public DbSet<CargoItemGrading> CargoItemGradings { get; set; } = null!;

    // Location Transfer
    public DbSet<LocationTransfer> LocationTransfers { get; set; } = null!;
    public DbSet<LocationTransferItem> LocationTransferItems { get; set; } = null!;
    public DbSet<LocationSourceGroup> LocationSourceGroups { get; set; } = null!;


    // Sync Ledger Tombstones
    public DbSet<SyncDeleteQueue> SyncDeleteQueues { get; set; } = null!;

    // Freight Payment Requests
    public DbSet<FreightPaymentRequest> FreightPaymentRequests { get; set; } = null!;
    public DbSet<FreightPaymentRequestItem> FreightPaymentRequestItems { get; set; } = null!;

    // Per-Product Grading Parameters
    public DbSet<ProductGradingParameter> ProductGradingParameters { get; set; } = null!;
    public DbSet<ProductGradingOption> ProductGradingOptions { get; set; } = null!;
    public DbSet<CargoItemGradingDetail> CargoItemGradingDetails { get; set; } = null!;

    // Reconciliation
    public DbSet<SystemBankAccountReconciliation> SystemBankAccountReconciliations { get; set; } = null!;

    // Printing
    public DbSet<PrintSession> PrintSessions { get; set; } = null!;

    // Advance Contracts
    public DbSet<AdvanceContract> AdvanceContracts { get; set; } = null!;

    // ---------------------------------------------------------------
    // SaveChanges — overridden so a shipper with a single source keeps
    // the source Title and the person's FullName in step
    // ---------------------------------------------------------------

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // The rule runs before the base save, so any Title or FullName it rewrites is tracked as a
        // change and written by this same call.
        await EnforceSingleSourceNamingRuleAsync(cancellationToken);
        return await base.SaveChangesAsync(cancellationToken);
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Same pre-save step as the other overload, for callers that pass
        // acceptAllChangesOnSuccess.
        await EnforceSingleSourceNamingRuleAsync(cancellationToken);

        return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Keeps Person.FullName and ShipperSource.Title equal whenever a shipper will have exactly one
    /// source once pending changes are applied. Step 1 pushes renamed persons to their source, and
    /// step 2 pushes retitled sources to their person. Each lookup tries the change tracker first
    /// and only then queries the database, so entities added in this same unit of work are found
    /// before they have stored rows.
    /// </summary>
    private async Task EnforceSingleSourceNamingRuleAsync(CancellationToken ct)
    {
        // gather changed Person entries
        var personEntries = ChangeTracker.Entries<Person>()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
            .ToList();

        // gather changed ShipperSource entries
        var sourceEntries = ChangeTracker.Entries<ShipperSource>()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
            .ToList();

        // If nothing was added or modified on either side, there is nothing to propagate, and no
        // database query is made.
        if (!personEntries.Any() && !sourceEntries.Any()) return;

        // 1) if a person name changed, propagate to its single shipper's source
        foreach (var entry in personEntries)
        {
            var person = entry.Entity;
            // An added person is always processed; a modified one only when FullName itself is
            // marked modified.
            if (entry.State == EntityState.Modified && !entry.Property(x => x.FullName).IsModified)
                continue; // other props changed, skip

            // fetch the parent shipper; prefer the local changed instance, else query DB
            var personId = entry.Property(x => x.Id).CurrentValue;
            // The tracker is searched by each shipper's current PersonId, which covers a shipper
            // added in this same save. The database is queried only when no tracked shipper
            // matches.
            var shipper = ChangeTracker.Entries<Shipper>()
                .FirstOrDefault(e => e.Property(x => x.PersonId).CurrentValue == personId)
                ?.Entity
                ?? await Shippers.FirstOrDefaultAsync(s => s.PersonId == person.Id, ct);

            // A person without a shipper has no source to rename.
            if (shipper is null)
                continue;

            // count sources that will remain after any pending deletions
            var shipperId = Entry(shipper).Property(x => x.Id).CurrentValue;
            // Stored sources are counted only when the shipper's Id is positive; otherwise the
            // shipper is treated as having none in the database.
            int existing = shipper.Id > 0
                ? await ShipperSources.CountAsync(s => s.ShipperId == shipper.Id, ct)
                : 0;
            // Added sources match either by ShipperId or by reference through the Shipper
            // navigation, so a source linked only through the navigation object is still counted.
            int pendingAdds = ChangeTracker.Entries<ShipperSource>()
                .Count(e => e.State == EntityState.Added
                           && (e.Property(x => x.ShipperId).CurrentValue == shipperId || e.Entity.Shipper == shipper));
            // Deleted sources are matched by ShipperId only and are subtracted from the stored
            // count.
            int pendingDeletes = ChangeTracker.Entries<ShipperSource>()
                .Count(e => e.State == EntityState.Deleted
                           && e.Property(x => x.ShipperId).CurrentValue == shipperId);
            // Example: 2 stored sources, 0 pending adds and 1 pending delete give 2 + 0 - 1 = 1,
            // so the rule applies. 1 stored plus 1 added gives 2, and nothing is synced.
            int resulting = existing + pendingAdds - pendingDeletes;

            // With zero or several remaining sources, the person's name and the source titles stay
            // independent.
            if (resulting == 1)
            {
                // A tracked, non-deleted source of this shipper is preferred, so a source being
                // added in this save gets the name before it is inserted. Otherwise the first
                // stored source is loaded.
                var src = ChangeTracker.Entries<ShipperSource>()
                    .FirstOrDefault(e => e.State != EntityState.Deleted && (e.Property(x => x.ShipperId).CurrentValue == shipperId || e.Entity.Shipper == shipper))
                    ?.Entity ?? await ShipperSources.FirstOrDefaultAsync(s => s.ShipperId == shipper!.Id, ct);

                // Title and flag are written only when the title really differs, so a save that
                // leaves the name unchanged does not clear IsSyncedToLegacy.
                if (src is not null && src.Title != person.FullName)
                {
                    // Worked case: the same save renames the person to "A" and retitles their only
                    // source to "B". This step sets the title to "A" first, step 2 then finds
                    // FullName equal to Title and changes nothing, so the person's name wins.
                    src.Title = person.FullName;
                    src.IsSyncedToLegacy = false;
                }
            }
        }

        // 2) if a source title changes, propagate to its owner person
        foreach (var entry in sourceEntries)
        {
            var source = entry.Entity;
            // An added source is always processed; a modified one only when Title itself is marked
            // modified.
            if (entry.State == EntityState.Modified && !entry.Property(x => x.Title).IsModified)
                continue;

            // locate owning shipper/person
            var shipper = source.Shipper
                ?? await Shippers.FirstOrDefaultAsync(s => s.Id == source.ShipperId, ct);

            // A source whose shipper is neither set on the navigation nor found in the database is
            // skipped.
            if (shipper is null)
                continue;

            var shipperId = Entry(shipper).Property(x => x.Id).CurrentValue;
            // The current PersonId is used to find the person in the tracker before any database
            // query.
            var shipperPersonId = Entry(shipper).Property(x => x.PersonId).CurrentValue;
            // Same remaining-source arithmetic as step 1: stored count, plus tracked adds, minus
            // tracked deletes.
            int existing = shipper.Id > 0
                ? await ShipperSources.CountAsync(s => s.ShipperId == shipper.Id, ct)
                : 0;
            int pendingAdds = ChangeTracker.Entries<ShipperSource>()
                .Count(e => e.State == EntityState.Added
                           && (e.Property(x => x.ShipperId).CurrentValue == shipperId || e.Entity.Shipper == shipper));
            int pendingDeletes = ChangeTracker.Entries<ShipperSource>()
                .Count(e => e.State == EntityState.Deleted
                           && e.Property(x => x.ShipperId).CurrentValue == shipperId);
            int resulting = existing + pendingAdds - pendingDeletes;

            // Only a shipper left with exactly one source has its person's FullName overwritten by
            // that source's title.
            if (resulting == 1)
            {
                // A tracked person is preferred, which covers a person added in this same save;
                // otherwise the person is loaded from the database.
                var p = ChangeTracker.Entries<Person>()
                    .FirstOrDefault(e => e.Property(x => x.Id).CurrentValue == shipperPersonId)?.Entity
                    ?? await Persons.FirstOrDefaultAsync(p => p.Id == shipper.PersonId, ct);

                // Writes only on a real difference. A person whose name step 1 just copied to the
                // source already matches here and is left alone.
                if (p is not null && p.FullName != source.Title)
                {
                    p.FullName = source.Title;
                    p.IsSyncedToLegacy = false;
                }
            }
        }
    }

    /// <summary>
    /// Adds the audit interceptor to whatever interceptors the injected options already carry, for
    /// this context instance.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.AddInterceptors(_auditableInterceptor);
        // Silences the EF Core warning raised for required relationships whose principal entity
        // has a query filter, since many entities receive one in OnModelCreating.
        optionsBuilder.ConfigureWarnings(warnings =>
            warnings.Ignore(CoreEventId.PossibleIncorrectRequiredNavigationWithQueryFilterInteractionWarning));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call comes first, so the schema, configurations and filters below are layered
        // on top of it.
        base.OnModelCreating(modelBuilder);

        // --- Trading Schema ---
        modelBuilder.HasDefaultSchema("Trading");

        // Apply all configurations from the assembly where the context is defined.
        // This is required so that IEntityTypeConfiguration<T> in Quanobex.Trading.Infrastructure.Data.Configurations
        // are discovered and applied.
        modelBuilder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());

        // This runs after ApplyConfigurationsFromAssembly, so the loop sees entity types
        // registered by DbSets and by configuration classes alike.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Apply query filters on root entity types only (derived types inherit the filter)
            if (entityType.BaseType != null) continue;

            // At most one builder runs per root entity, since a second HasQueryFilter call on the
            // same entity keeps only the last filter; that is why the combined builders exist. The
            // combined checks are tested first. An entity implementing both location interfaces
            // gets the multi-location variant.
            var isSoftDelete = typeof(ISoftDelete).IsAssignableFrom(entityType.ClrType);
            var isMultiLocation = typeof(Quanobex.Shared.Kernel.Interfaces.IMultiLocationEntity).IsAssignableFrom(entityType.ClrType);
            var isDualLocation = typeof(Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity).IsAssignableFrom(entityType.ClrType);

            // Combine filters when an entity implements both soft-delete and location-related interfaces.
            if (isSoftDelete && isMultiLocation)
            {
                // The builders are generic so their constraints can name the interfaces.
                // MakeGenericMethod closes them over the runtime CLR type, and a failed lookup
                // leaves that entity without a filter.
                var method = typeof(TradingDbContext)
                    .GetMethod(nameof(SetSoftDeleteAndMultiLocationFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType);
                if (method is null) continue;
                // The static builder is invoked with a null target. The context is passed so the
                // expression can reach its current-user service and AppSettings.
                method.Invoke(null, new object[] { modelBuilder, this });
            }
            else if (isSoftDelete && isDualLocation)
            {
                var method = typeof(TradingDbContext)
                    .GetMethod(nameof(SetSoftDeleteAndDualLocationFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType);
                if (method is null) continue;
                method.Invoke(null, new object[] { modelBuilder, this });
            }
            else if (isSoftDelete)
            {
                var method = typeof(TradingDbContext)
                    .GetMethod(nameof(SetSoftDeleteFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType);
                if (method is null) continue;
                // The soft-delete-only builder takes just the model builder, because its filter
                // does not read the context.
                method.Invoke(null, new object[] { modelBuilder });
            }
            else if (isMultiLocation)
            {
                var method = typeof(TradingDbContext)
                    .GetMethod(nameof(SetMultiLocationFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType);
                if (method is null) continue;
                method.Invoke(null, new object[] { modelBuilder, this });
            }
            else if (isDualLocation)
            {
                var method = typeof(TradingDbContext)
                    .GetMethod(nameof(SetDualLocationFilter), BindingFlags.NonPublic | BindingFlags.Static)?
                    .MakeGenericMethod(entityType.ClrType);
                if (method is null) continue;
                method.Invoke(null, new object[] { modelBuilder, this });
            }
        }
    }

    /// <summary>
    /// Installs x =&gt; !x.IsDeleted, so soft-deleted rows drop out of every query on the entity
    /// unless that query calls IgnoreQueryFilters.
    /// </summary>
    private static void SetSoftDeleteFilter<TEntity>(ModelBuilder modelBuilder)
        where TEntity : class, ISoftDelete
    {
        var entityTypeBuilder = modelBuilder.Entity<TEntity>();
        var param = System.Linq.Expressions.Expression.Parameter(typeof(TEntity), "x");

        var body = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Property(param, nameof(ISoftDelete.IsDeleted)));

        var lambda = System.Linq.Expressions.Expression.Lambda<Func<TEntity, bool>>(body, param);
        entityTypeBuilder.HasQueryFilter(lambda);
    }

    // Combined soft-delete + multi-location filter when both interfaces are implemented
    private static void SetSoftDeleteAndMultiLocationFilter<TEntity>(ModelBuilder modelBuilder, TradingDbContext context)
        where TEntity : class, ISoftDelete, Quanobex.Shared.Kernel.Interfaces.IMultiLocationEntity
    {
        // Installs !x.IsDeleted && (x.LocationId == 0 || ids.Contains(-1) ||
        // ids.Contains(x.LocationId) || no AppSettings row enables the multi-location UI), where
        // ids is the current user's ActiveLocationIds. Example with ids [3] and the setting on:
        // rows at LocationId 3 or 0 are visible, and a row at 5 is hidden. With the setting off or
        // absent, every non-deleted row is visible.
        var entityTypeBuilder = modelBuilder.Entity<TEntity>();
        var param = System.Linq.Expressions.Expression.Parameter(typeof(TEntity), "x");

        var notDeleted = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Property(param, nameof(ISoftDelete.IsDeleted)));

        // Comparing against the int constant 0 and passing to List<int>.Contains both require
        // LocationId to be an int.
        var locationIdProp = System.Linq.Expressions.Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IMultiLocationEntity.LocationId));
        var zero = System.Linq.Expressions.Expression.Constant(0);

        // Access user's context via field access (can't capture 'this' in lambda)
        var contextField = System.Linq.Expressions.Expression.Constant(context, typeof(TradingDbContext));
        // The context is embedded as a constant and its private field is read through the tree, so
        // the list of location ids comes from that context's current-user service whenever the
        // filter is evaluated.
        var currentUserServiceField = System.Linq.Expressions.Expression.Field(contextField, "_currentUserService");
        // The getter is found by its compiled name. If ActiveLocationIds is renamed, GetMethod
        // returns null and Expression.Call throws during model building.
        var getActiveLocationIdsMethod = typeof(Quanobex.Shared.Kernel.Services.ICurrentUserService).GetMethod("get_ActiveLocationIds");
        var activeLocationIds = System.Linq.Expressions.Expression.Call(currentUserServiceField, getActiveLocationIdsMethod!);
        // Contains is taken from List<int>, so Expression.Call only accepts ActiveLocationIds if
        // it returns a List<int>.
        var containsMethod = typeof(List<int>).GetMethod("Contains", new[] { typeof(int) });
        // A -1 in ActiveLocationIds lets every location through, whatever the row's LocationId.
        var masterAdminId = System.Linq.Expressions.Expression.Constant(-1);
        var isMasterAdmin = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, masterAdminId);
        var entityLocId = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, locationIdProp);

        // Referencing the AppSettings DbSet from the context inside the filter makes EF translate
        // the setting check as a subquery on that table.
        var appSettingsProperty = typeof(TradingDbContext).GetProperty(nameof(AppSettings));
        var appSettings = System.Linq.Expressions.Expression.Property(contextField, appSettingsProperty!);
        Expression<Func<AppSetting, bool>> predicate = s =>
            s.Key == "System.EnableMultiLocationUi"
            && s.Value == "true";
        // Picks Queryable.Any<T>(IQueryable<T>, Expression<Func<T, bool>>), the overload taking a
        // predicate, by matching its exact parameter types. Single throws if zero or several
        // overloads match. The result is then closed over AppSetting.
        var anyMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(bool) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(System.Linq.IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(System.Linq.Expressions.Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) }))
            .MakeGenericMethod(typeof(AppSetting));
        // Quote passes the predicate as an expression tree, as Queryable.Any expects. The Not
        // makes this branch true when no row enables the setting, which switches the location
        // conditions off.
        var appSettingsQueryEmpty = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Call(null, anyMethod, appSettings, System.Linq.Expressions.Expression.Quote(predicate)));

        // Rows with LocationId 0 are visible to every user, as are all rows for a user holding -1;
        // otherwise the row's own location must be in the list.
        var orMulti = System.Linq.Expressions.Expression.OrElse(System.Linq.Expressions.Expression.OrElse(System.Linq.Expressions.Expression.Equal(locationIdProp, zero), isMasterAdmin), entityLocId);
        // AndAlso keeps soft-deleted rows hidden in every case; only the location part can be
        // waived by the setting.
        var andBody = System.Linq.Expressions.Expression.AndAlso(notDeleted, System.Linq.Expressions.Expression.OrElse(orMulti, appSettingsQueryEmpty));

        var lambda = System.Linq.Expressions.Expression.Lambda<Func<TEntity, bool>>(andBody, param);
        entityTypeBuilder.HasQueryFilter(lambda);
    }

    // Combined soft-delete + dual-location filter when both interfaces are implemented
    private static void SetSoftDeleteAndDualLocationFilter<TEntity>(ModelBuilder modelBuilder, TradingDbContext context)
        where TEntity : class, ISoftDelete, Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity
    {
        // Installs !x.IsDeleted && (source == 0 || destination == 0 || ids.Contains(-1) ||
        // ids.Contains(source) || ids.Contains(destination) || setting not enabled). Example with
        // ids [4]: rows going 4 to 7 or 7 to 4 are visible, 7 to 9 is hidden, and 0 to 9 is
        // visible because one end is 0.
        var entityTypeBuilder = modelBuilder.Entity<TEntity>();
        var param = System.Linq.Expressions.Expression.Parameter(typeof(TEntity), "x");

        var notDeleted = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Property(param, nameof(ISoftDelete.IsDeleted)));

        var sourceProp = System.Linq.Expressions.Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity.SourceLocationId));
        var destProp = System.Linq.Expressions.Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity.DestinationLocationId));
        var zero = System.Linq.Expressions.Expression.Constant(0);

        // Access user's context via field access (can't capture 'this' in lambda)
        var contextField = System.Linq.Expressions.Expression.Constant(context, typeof(TradingDbContext));
        // Uses the same field-by-name and getter-by-name lookups as the multi-location builder, so
        // renaming _currentUserService or ActiveLocationIds breaks this one in the same way.
        var currentUserServiceField = System.Linq.Expressions.Expression.Field(contextField, "_currentUserService");
        var getActiveLocationIdsMethod = typeof(Quanobex.Shared.Kernel.Services.ICurrentUserService).GetMethod("get_ActiveLocationIds");
        var activeLocationIds = System.Linq.Expressions.Expression.Call(currentUserServiceField, getActiveLocationIdsMethod!);
        var containsMethod = typeof(List<int>).GetMethod("Contains", new[] { typeof(int) });
        var masterAdminId = System.Linq.Expressions.Expression.Constant(-1);
        var isMasterAdmin = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, masterAdminId);
        var entitySourceInContext = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, sourceProp);
        var entityDestInContext = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, destProp);

        var appSettingsProperty = typeof(TradingDbContext).GetProperty(nameof(AppSettings));
        var appSettings = System.Linq.Expressions.Expression.Property(contextField, appSettingsProperty!);
        Expression<Func<AppSetting, bool>> predicate = s =>
            s.Key == "System.EnableMultiLocationUi"
            && s.Value == "true";
        var anyMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(bool) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(System.Linq.IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(System.Linq.Expressions.Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) }))
            .MakeGenericMethod(typeof(AppSetting));
        var appSettingsQueryEmpty = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Call(null, anyMethod, appSettings, System.Linq.Expressions.Expression.Quote(predicate)));

        // Either endpoint being 0 makes the row visible to all users, as LocationId 0 does for
        // single-location entities.
        var orBody = System.Linq.Expressions.Expression.OrElse(
            System.Linq.Expressions.Expression.OrElse(
                System.Linq.Expressions.Expression.OrElse(
                    System.Linq.Expressions.Expression.OrElse(
                        System.Linq.Expressions.Expression.Equal(sourceProp, zero),
                        System.Linq.Expressions.Expression.Equal(destProp, zero)),
                    isMasterAdmin),
                entitySourceInContext),
            entityDestInContext);

        // Soft-deleted rows stay hidden even when the multi-location setting is off.
        var andBody = System.Linq.Expressions.Expression.AndAlso(notDeleted, System.Linq.Expressions.Expression.OrElse(orBody, appSettingsQueryEmpty));

        var lambda = Expression.Lambda<Func<TEntity, bool>>(andBody, param);
        entityTypeBuilder.HasQueryFilter(lambda);
    }

    /// <summary>
    /// Filter for location entities without soft delete: x.LocationId == 0 || ids.Contains(-1) ||
    /// ids.Contains(x.LocationId) || setting not enabled. Its parts are built as in the combined
    /// builder, minus the IsDeleted check.
    /// </summary>
    private static void SetMultiLocationFilter<TEntity>(ModelBuilder modelBuilder, TradingDbContext context)
        where TEntity : class, Quanobex.Shared.Kernel.Interfaces.IMultiLocationEntity
    {
        var entityTypeBuilder = modelBuilder.Entity<TEntity>();
        var param = System.Linq.Expressions.Expression.Parameter(typeof(TEntity), "x");

        // x.LocationId
        var locationIdProp = Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IMultiLocationEntity.LocationId));
        var zero = Expression.Constant(0);

        // Access user's context via field access (can't capture 'this' in lambda)
        var contextField = Expression.Constant(context, typeof(TradingDbContext));
        var currentUserServiceField = Expression.Field(contextField, "_currentUserService");
        var getActiveLocationIdsMethod = typeof(Quanobex.Shared.Kernel.Services.ICurrentUserService).GetMethod("get_ActiveLocationIds");
        var activeLocationIds = Expression.Call(currentUserServiceField, getActiveLocationIdsMethod!);
        var containsMethod = typeof(List<int>).GetMethod("Contains", new[] { typeof(int) });
        var masterAdminId = Expression.Constant(-1);
        var isMasterAdmin = Expression.Call(activeLocationIds, containsMethod!, masterAdminId);
        var entityLocId = Expression.Call(activeLocationIds, containsMethod!, locationIdProp);

        var appSettingsProperty = typeof(TradingDbContext).GetProperty(nameof(AppSettings));
        var appSettings = Expression.Property(contextField, appSettingsProperty!);
        Expression<Func<AppSetting, bool>> predicate = s =>
            s.Key == "System.EnableMultiLocationUi"
            && s.Value == "true";
        var anyMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(bool) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(System.Linq.IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(System.Linq.Expressions.Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) }))
            .MakeGenericMethod(typeof(AppSetting));
        var appSettingsQueryEmpty = Expression.Not(
            Expression.Call(null, anyMethod, appSettings, Expression.Quote(predicate)));

        var orOne = Expression.OrElse(Expression.Equal(locationIdProp, zero), isMasterAdmin);
        var orExpr = Expression.OrElse(orOne, entityLocId);
        // When no AppSettings row holds Key "System.EnableMultiLocationUi" with Value "true", this
        // last OR passes every row.
        var finalExpr = Expression.OrElse(orExpr, appSettingsQueryEmpty);

        var lambda = Expression.Lambda<Func<TEntity, bool>>(finalExpr, param);
        entityTypeBuilder.HasQueryFilter(lambda);
    }

    /// <summary>
    /// Filter for two-ended entities without soft delete. A row is visible when either end is 0,
    /// the user holds -1, either end is among ActiveLocationIds, or the multi-location setting is
    /// not enabled.
    /// </summary>
    private static void SetDualLocationFilter<TEntity>(ModelBuilder modelBuilder, TradingDbContext context)
        where TEntity : class, Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity
    {
        var entityTypeBuilder = modelBuilder.Entity<TEntity>();
        var param = System.Linq.Expressions.Expression.Parameter(typeof(TEntity), "x");

        var sourceProp = System.Linq.Expressions.Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity.SourceLocationId));
        var destProp = System.Linq.Expressions.Expression.Property(param, nameof(Quanobex.Shared.Kernel.Interfaces.IDualLocationEntity.DestinationLocationId));
        var zero = System.Linq.Expressions.Expression.Constant(0);

        // Access user's context via field access (can't capture 'this' in lambda)
        var contextField = System.Linq.Expressions.Expression.Constant(context, typeof(TradingDbContext));
        var currentUserServiceField = System.Linq.Expressions.Expression.Field(contextField, "_currentUserService");
        var getActiveLocationIdsMethod = typeof(Quanobex.Shared.Kernel.Services.ICurrentUserService).GetMethod("get_ActiveLocationIds");
        var activeLocationIds = System.Linq.Expressions.Expression.Call(currentUserServiceField, getActiveLocationIdsMethod!);
        var containsMethod = typeof(List<int>).GetMethod("Contains", new[] { typeof(int) });
        var masterAdminId = System.Linq.Expressions.Expression.Constant(-1);
        var isMasterAdmin = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, masterAdminId);
        var entitySourceInContext = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, sourceProp);
        var entityDestInContext = System.Linq.Expressions.Expression.Call(activeLocationIds, containsMethod!, destProp);

        var appSettingsProperty = typeof(TradingDbContext).GetProperty(nameof(AppSettings));
        var appSettings = System.Linq.Expressions.Expression.Property(contextField, appSettingsProperty!);
        Expression<Func<AppSetting, bool>> predicate = s =>
            s.Key == "System.EnableMultiLocationUi"
            && s.Value == "true";
        var anyMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.IsStatic && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2 && m.ReturnType == typeof(bool) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(System.Linq.IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), typeof(System.Linq.Expressions.Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool))) }))
            .MakeGenericMethod(typeof(AppSetting));
        var appSettingsQueryEmpty = System.Linq.Expressions.Expression.Not(
            System.Linq.Expressions.Expression.Call(null, anyMethod, appSettings, System.Linq.Expressions.Expression.Quote(predicate)));

        var body = System.Linq.Expressions.Expression.OrElse(
            System.Linq.Expressions.Expression.OrElse(
                System.Linq.Expressions.Expression.OrElse(
                    System.Linq.Expressions.Expression.OrElse(
                        System.Linq.Expressions.Expression.Equal(sourceProp, zero),
                        System.Linq.Expressions.Expression.Equal(destProp, zero)),
                    isMasterAdmin),
                entitySourceInContext),
            entityDestInContext);

        var finalExpr = System.Linq.Expressions.Expression.OrElse(body, appSettingsQueryEmpty);
        var lambda = System.Linq.Expressions.Expression.Lambda<Func<TEntity, bool>>(finalExpr, param);

        // Registered once on the root type; EF applies it to every query on this entity, including
        // rows reached through Include.
        entityTypeBuilder.HasQueryFilter(lambda);
    }
}
