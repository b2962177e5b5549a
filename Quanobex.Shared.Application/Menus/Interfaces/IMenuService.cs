using Quanobex.Shared.Application.Menus.Models;

namespace Quanobex.Shared.Application.Menus.Interfaces;

/// <summary>
/// سرویس مدیریت تولید و فیلتر کردن منوها بر اساس مجوزها
/// </summary>
public interface IMenuService
{
    /// <summary>
    /// Null permissions are treated as an empty list.
    /// </summary>
    List<MenuItem> GetMenusForUser(IEnumerable<string> currentUserPermissions);
}
