namespace Quanobex.Identity.Core.Entities;

public class AppPermission
{
    public int Id { get; set; }
    /// <summary>
    /// The permission string carried in the token, e.g. "Identity:Register"; unique.
    /// </summary>
    public string ClaimValue { get; set; } = string.Empty;
    public string? GroupName { get; set; }
    public string? Description { get; set; }
}
