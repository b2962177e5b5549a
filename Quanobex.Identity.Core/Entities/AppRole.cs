/*
 * A named role whose permissions come through join rows; TokenService treats SuperAdmin as having
 * all locations.
 */
namespace Quanobex.Identity.Core.Entities;

public class AppRole
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    public ICollection<AppRolePermission> RolePermissions { get; set; } = new List<AppRolePermission>();
}
