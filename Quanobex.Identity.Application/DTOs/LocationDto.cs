/*
 * Location shape used by LocationService; IsActive defaults to true when omitted.
 */
namespace Quanobex.Identity.Application.DTOs;

public class LocationDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
