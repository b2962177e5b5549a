/*
 * Runs Apply from both the sync and async save hooks, so the audit rules hold for either
 * SaveChanges overload. Apply changes values and entry states before EF Core builds its commands.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Shared.Kernel.Data.Interceptors;

/// <summary>
/// Before each save: a new entity gets CreatedAt (and CreatedBy, the current username) unless set,
/// a changed one gets LastModifiedAt, and a removed soft-delete entity is kept as IsDeleted = true.
/// </summary>
public class AuditableEntityInterceptor(ICurrentUserService currentUserService) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Apply(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Apply(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Apply(DbContext? context)
    {
        if (context == null) return;
        // One timestamp is taken per save, so every entity in the same save gets the same time.
        var now = TrueAppTime.TehranTime;

        foreach (var entry in context.ChangeTracker.Entries())
        {
            // This check comes before the BaseEntity cast and ends with continue, so a
            // soft-deleted entity gets no LastModifiedAt. Setting the state to Modified makes EF
            // write an UPDATE instead of a DELETE.
            if (entry.State == EntityState.Deleted && entry.Entity is ISoftDelete softDelete)
            {
                entry.State = EntityState.Modified;
                softDelete.IsDeleted = true;
                continue;
            }

            if (entry.Entity is not BaseEntity entity) continue;

            if (entry.State == EntityState.Added)
            {
                // Only a default value is replaced, so a CreatedAt set by the caller is kept. The
                // ??= below does the same for CreatedBy.
                if (entity.CreatedAt == default) entity.CreatedAt = now;
                entity.CreatedBy ??= currentUserService.Username;
            }
            else if (entry.State == EntityState.Modified)
            {
                entity.LastModifiedAt = now;
            }
        }
    }
}
