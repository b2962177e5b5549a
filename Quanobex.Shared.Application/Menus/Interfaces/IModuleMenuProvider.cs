using Quanobex.Shared.Application.Menus.Models;

namespace Quanobex.Shared.Application.Menus.Interfaces;

/// <summary>
/// رابط تزریق پویای منو برای ماژول‌های مختلف بدون Reference ریخته‌بری
/// </summary>
public interface IModuleMenuProvider
{
    string ModuleName { get; }
    /// <summary>
    /// Providers are listed in ascending Order; disabled providers are skipped entirely.
    /// </summary>
    int Order { get; }
    bool IsEnabled { get; }
    
    /// <summary>
    /// دریافت درختواره منوهای مربوط به ماژول
    /// </summary>
    List<MenuItem> GetMenus();
}
