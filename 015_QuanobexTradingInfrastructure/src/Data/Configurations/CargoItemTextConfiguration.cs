using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Quanobex.Trading.Core.Entities;

namespace Quanobex.Trading.Infrastructure.Data.Configurations;

// CargoItem.Title and Grade have no initializer and can be null (reception leaves Grade unset).
public class CargoItemTextConfiguration : IEntityTypeConfiguration<CargoItem>
{
    public void Configure(EntityTypeBuilder<CargoItem> builder)
    {
        builder.Property(x => x.Title).IsRequired(false);
        builder.Property(x => x.Grade).IsRequired(false);
    }
}
