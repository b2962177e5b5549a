namespace Quanobex.Identity.Core.Entities;

/// <summary>
/// A branch or region of the business; its Id is the location id the other modules store.
/// </summary>
public class Location
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
