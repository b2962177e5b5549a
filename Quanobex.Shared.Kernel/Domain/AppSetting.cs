namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// A module's key/value setting; strings are stored raw, other types as JSON (CachedSettingService).
/// </summary>
public class AppSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
