/*
 * Menu tree node: display data, an order key, the permission codes needed to show it with their
 * match mode, and child nodes; both lists start empty and MatchMode defaults to Any.
 */
using Quanobex.Shared.Application.Menus.Enums;

namespace Quanobex.Shared.Application.Menus.Models;

/// <summary>
/// مدل و ساختار هر آیتم کلی منو
/// </summary>
public class MenuItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public int Order { get; set; }
    public List<string> RequiredPermissions { get; set; } = new();
    public PermissionMatchMode MatchMode { get; set; }
    public List<MenuItem> Children { get; set; } = new();
}
