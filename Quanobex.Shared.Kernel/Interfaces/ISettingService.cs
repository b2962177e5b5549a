namespace Quanobex.Shared.Kernel.Interfaces;

/// <summary>
/// A module's own settings (its AppSettings table).
/// </summary>
public interface ISettingService
{
    Task<T> GetValueAsync<T>(string key, T defaultValue, CancellationToken ct = default);
    Task SetValueAsync<T>(string key, T value, string description = "", CancellationToken ct = default);
    Task InitializeSettingAsync<T>(string key, T defaultValue, string description = "", CancellationToken ct = default);
}
