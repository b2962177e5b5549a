namespace Quanobex.Shared.Application.Menus.Enums;

/// <summary>
/// نحوه تطبیق مجوز در لیست دسترسی‌های مورد نیاز
/// </summary>
public enum PermissionMatchMode
{
    /// <summary>
    /// نیاز به یکی از دسترسی‌های لیست
    /// </summary>
    Any = 0,
    
    /// <summary>
    /// نیاز به همه دسترسی‌های لیست
    /// </summary>
    All = 1
}
