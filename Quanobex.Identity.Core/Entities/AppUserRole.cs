/*
 * Join row giving a user a role, keyed on the user and role pair.
 */
namespace Quanobex.Identity.Core.Entities;

public class AppUserRole
{
    public int UserId { get; set; }
    public AppUser User { get; set; } = null!;
    public int RoleId { get; set; }
    public AppRole Role { get; set; } = null!;
}
