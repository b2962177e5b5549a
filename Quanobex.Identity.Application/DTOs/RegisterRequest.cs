/*
 * Account registration input; only DisplayName may be left null.
 */
namespace Quanobex.Identity.Application.DTOs;

public class RegisterRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
}
