namespace Quanobex.Shared.Kernel.Interfaces;

/// <summary>
/// System-wide settings shared by every module.
/// </summary>
public interface IGlobalSettingService
{
    Task<T> GetValueAsync<T>(string key, T defaultValue, CancellationToken ct = default);
}
