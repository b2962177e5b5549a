/*
 * Login credentials; both fields default to empty, never null.
 */
namespace Quanobex.Identity.Application.DTOs;

public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
