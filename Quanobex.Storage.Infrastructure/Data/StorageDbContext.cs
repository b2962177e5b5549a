/*
 * EF Core context of the storage module. It holds files, their download tokens and the module's
 * own settings, and its options come from DI.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Storage.Core.Entities;

namespace Quanobex.Storage.Infrastructure.Data;

public class StorageDbContext : DbContext
{
    public StorageDbContext(DbContextOptions<StorageDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// The sets are marked null! because EF Core assigns them when it constructs the context.
    /// </summary>
    public DbSet<AppFile> AppFiles { get; set; } = null!;
    public DbSet<FileAccessToken> FileAccessTokens { get; set; } = null!;
    public DbSet<AppSetting> AppSettings { get; set; } = null!;
}
