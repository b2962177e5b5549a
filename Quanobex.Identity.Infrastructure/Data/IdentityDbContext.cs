using Microsoft.EntityFrameworkCore;
using Quanobex.Identity.Core.Entities;
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Identity.Infrastructure.Data;

/// <summary>
/// Users, roles, permissions, locations and the global settings; every table in schema "Identity".
/// </summary>
public class IdentityDbContext : DbContext
{
    public IdentityDbContext(DbContextOptions<IdentityDbContext> options) : base(options)
    {
    }

    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<AppRole> AppRoles => Set<AppRole>();
    public DbSet<AppPermission> AppPermissions => Set<AppPermission>();
    public DbSet<AppRolePermission> AppRolePermissions => Set<AppRolePermission>();
    public DbSet<AppUserRole> AppUserRoles => Set<AppUserRole>();
    public DbSet<AppUserLocation> AppUserLocations => Set<AppUserLocation>();
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<UserRefreshToken> UserRefreshTokens => Set<UserRefreshToken>();
    /// <summary>
    /// The Shared settings entity, so the shared cached setting service reads this table.
    /// </summary>
    public DbSet<AppSetting> GlobalSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.HasDefaultSchema("Identity");

        modelBuilder.Entity<AppRolePermission>().HasKey(x => new { x.RoleId, x.PermissionId });
        modelBuilder.Entity<AppUserRole>().HasKey(x => new { x.UserId, x.RoleId });
        // A location assigned to a user is in use and cannot be deleted.
        modelBuilder.Entity<AppUserLocation>()
            .HasOne(x => x.Location).WithMany().HasForeignKey(x => x.LocationId).OnDelete(DeleteBehavior.Restrict);
    }
}
