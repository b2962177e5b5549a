/*
 * Join row linking a role to a permission; keyed on both ids, so each pair appears once.
 */
namespace Quanobex.Identity.Core.Entities;

public class AppRolePermission
{
    public int RoleId { get; set; }
    public AppRole Role { get; set; } = null!;
    public int PermissionId { get; set; }
    public AppPermission Permission { get; set; } = null!;
}
