namespace Quanobex.Trading.Application.Interfaces;

/// <summary>
/// Resolves the current user's warehouse location.
/// </summary>
public interface ITradingLocationResolver
{
    /// <summary>
    /// Returns the active WarehouseLocationId for the current authenticated user.
    /// </summary>
    Task<int> ResolveCurrentLocationIdAsync(CancellationToken ct = default);
}
