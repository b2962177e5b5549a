/*
 * Each class sets the EF Core mapping for one entity type. Three kinds of settings appear here.
 * The first is explicit foreign keys and delete rules where one entity references the same type
 * more than once. The second is composite primary keys for two join entities. The third is
 * nullability and database defaults for a few columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Quanobex.Trading.Core.Entities;

namespace Quanobex.Trading.Infrastructure.Data.Configurations;

// The relationships the model cannot infer by convention (two navigations to one type), as the
// migrations created them. TradingDbContext applies these through ApplyConfigurationsFromAssembly.

public class SalesInvoiceItemConfiguration : IEntityTypeConfiguration<SalesInvoiceItem>
{
    public void Configure(EntityTypeBuilder<SalesInvoiceItem> builder)
    {
        // Binds the invoice's Items collection to SalesInvoiceId. This keeps it apart from the
        // OriginalInvoice reference below, which targets the same SalesInvoice type.
        builder.HasOne(i => i.SalesInvoice).WithMany(s => s.Items).HasForeignKey(i => i.SalesInvoiceId);
        // This reference has no inverse collection. Restrict makes deleting an invoice fail while
        // any item still names it as OriginalInvoiceId, instead of cascading into those items.
        builder.HasOne(i => i.OriginalInvoice).WithMany().HasForeignKey(i => i.OriginalInvoiceId).OnDelete(DeleteBehavior.Restrict);
    }
}

public class AdvanceContractConfiguration : IEntityTypeConfiguration<AdvanceContract>
{
    public void Configure(EntityTypeBuilder<AdvanceContract> builder)
    {
        // Two single references, with no inverse collections.
        builder.HasOne(a => a.FinancialTransaction).WithMany().HasForeignKey(a => a.FinancialTransactionId);
        builder.HasOne(a => a.WarehouseIssue).WithMany().HasForeignKey(a => a.WarehouseIssueId);
        // The reverse direction is a collection of transactions pointing back through
        // AdvanceContractId. It is separate from the single FinancialTransactionId reference
        // above. Restrict blocks deleting a contract that transactions still reference.
        builder.HasMany<FinancialTransaction>().WithOne(t => t.AdvanceContract).HasForeignKey(t => t.AdvanceContractId).OnDelete(DeleteBehavior.Restrict);
    }
}

public class CustomerShipperConfiguration : IEntityTypeConfiguration<CustomerShipper>
{
    public void Configure(EntityTypeBuilder<CustomerShipper> builder)
    {
        // The composite key allows one row per customer and shipper source pair. Inserting the
        // same pair twice fails on the key.
        builder.HasKey(x => new { x.CustomerId, x.ShipperSourceId });
    }
}

public class DriverShipperConfiguration : IEntityTypeConfiguration<DriverShipper>
{
    public void Configure(EntityTypeBuilder<DriverShipper> builder)
    {
        // The same pair key, for drivers. A duplicate driver and shipper source pair is rejected.
        builder.HasKey(x => new { x.DriverId, x.ShipperSourceId });
    }
}

// The entities say these strings start as null.
public class BankAccountConfiguration : IEntityTypeConfiguration<BankAccount>
{
    public void Configure(EntityTypeBuilder<BankAccount> builder)
    {
        // Both columns are mapped as nullable, so rows with null Title or BranchName save.
        builder.Property(x => x.Title).IsRequired(false);
        builder.Property(x => x.BranchName).IsRequired(false);
    }
}

public class CargoItemConfiguration : IEntityTypeConfiguration<CargoItem>
{
    public void Configure(EntityTypeBuilder<CargoItem> builder)
    {
        builder.Property(x => x.Title).IsRequired(false);
        builder.Property(x => x.Grade).IsRequired(false);
    }
}

// Column defaults for the columns the bootstrapper's own INSERT leaves out (ShowInOpenInventory as its migration adds it).
public class ProductConfiguration : IEntityTypeConfiguration<Product>
{
    public void Configure(EntityTypeBuilder<Product> builder)
    {
        // With sentinel true, EF leaves the column out of an INSERT only when the value is true,
        // so the database default (true) applies. An explicit false is still sent. With the
        // default sentinel of false, a false value would be omitted and would come back as true.
        builder.Property(x => x.ShowInOpenInventory).HasDefaultValue(true).HasSentinel(true);
        // The default is false, the same as the CLR default. New rows start unsynced whether EF or
        // another INSERT creates them.
        builder.Property(x => x.IsSyncedToLegacy).HasDefaultValue(false);
    }
}
