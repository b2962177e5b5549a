namespace Quanobex.Identity.Core.Entities;

/// <summary>
/// A location a user may work in.
/// </summary>
public class AppUserLocation
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public AppUser User { get; set; } = null!;
    public int LocationId { get; set; }
    public Location Location { get; set; } = null!;
}
