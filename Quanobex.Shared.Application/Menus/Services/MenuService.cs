/*
 * Builds the menu tree a user may see. Enabled providers run in ascending Order, and each
 * provider's menus are filtered recursively through the permission evaluator and appended in turn.
 * System menus are filtered the same way and placed first. Kept items are copies, not the
 * providers' objects.
 */
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Authorization;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Application.Menus.Models;

namespace Quanobex.Shared.Application.Menus.Services;

public class MenuService : IMenuService
{
    private readonly IPermissionEvaluator _permissionEvaluator;
    private readonly IEnumerable<IModuleMenuProvider> _menuProviders;
    private readonly ILogger<MenuService> _logger;

    public MenuService(
        IPermissionEvaluator permissionEvaluator,
        IEnumerable<IModuleMenuProvider> menuProviders,
        ILogger<MenuService> logger)
    {
        _permissionEvaluator = permissionEvaluator;
        _menuProviders = menuProviders;
        _logger = logger;
    }

    public List<MenuItem> GetMenusForUser(IEnumerable<string> currentUserPermissions)
    {
        // A null permission set becomes an empty list, so every item with requirements is hidden
        // and only unrestricted items remain.
        var permissionList = currentUserPermissions?.ToList() ?? new List<string>();

        var allGeneratedMenus = new List<MenuItem>();

        // The query is deferred, so Count() in the log call and the foreach each run it and read
        // IsEnabled again.
        var enabledProviders = _menuProviders.Where(p => p.IsEnabled).OrderBy(p => p.Order);
        _logger.LogInformation("شروع ارزیابی و استخراج منوها برای کاربر بر اساس سطوح دسترسی (تعداد ماژول‌های فعال: {Count})", enabledProviders.Count());

        foreach (var provider in enabledProviders)
        {
            var rawMenus = provider.GetMenus().OrderBy(m => m.Order).ToList();
            var filteredModuleMenus = FilterMenus(rawMenus, permissionList);
            allGeneratedMenus.AddRange(filteredModuleMenus);
        }

        var systemMenus = GetSystemMenusRegistry();
        var filteredSystemMenus = FilterMenus(systemMenus, permissionList);
        
        // Inserting at index zero puts system menus ahead of every module menu, whatever their
        // Order values.
        allGeneratedMenus.InsertRange(0, filteredSystemMenus); 

        return allGeneratedMenus;
    }

    private List<MenuItem> FilterMenus(List<MenuItem> menus, List<string> userPermissions)
    {
        var allowed = new List<MenuItem>();

        foreach (var item in menus.OrderBy(m => m.Order))
        {
            var required = item.RequiredPermissions ?? new List<string>();
            
            // An item with no requirements is always shown; otherwise HasAccess decides, and a
            // hidden item drops its whole subtree. Example: required sales:view and sales:edit
            // with user permission sales:* passes in both modes, since the wildcard prefix covers
            // each code.
            if (required.Any() && !_permissionEvaluator.HasAccess(userPermissions, required, item.MatchMode))
            {
                _logger.LogDebug("منوی '{MenuTitle}' برای کاربر مخفی شد (عدم تطابق دسترسی).", item.Title);
                continue;
            }

            var filteredItem = new MenuItem
            {
                Id = item.Id ?? string.Empty,
                Title = item.Title ?? string.Empty,
                Route = item.Route ?? string.Empty,
                Icon = item.Icon ?? string.Empty,
                Order = item.Order,
                RequiredPermissions = required,
                MatchMode = item.MatchMode,
                Children = new List<MenuItem>()
            };

            if (item.Children != null && item.Children.Any())
            {
                filteredItem.Children = FilterMenus(item.Children, userPermissions);
                // A parent without a route is dropped when all its children are filtered out,
                // while a parent with a route stays with no children. A routeless item that had no
                // children at all is kept.
                if (string.IsNullOrEmpty(filteredItem.Route) && !filteredItem.Children.Any())
                {
                    _logger.LogDebug("منوی پرنت '{MenuTitle}' چون روت ندارد و تمام فرزندانش نیز مخفی شده‌اند، از خروجی حذف شد.", item.Title);
                    continue; 
                }
            }

            allowed.Add(filteredItem);
        }

        return allowed;
    }

    private List<MenuItem> GetSystemMenusRegistry()
    {
        return new List<MenuItem>();
    }
}
