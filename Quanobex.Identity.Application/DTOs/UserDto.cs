/*
 * Minimal user view: id, login name and display name.
 */
namespace Quanobex.Identity.Application.DTOs;

public class UserDto
{
    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
