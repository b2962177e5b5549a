/*
 * Login result: the access token, a refresh token with its expiry, the user's names and the
 * granted permissions, which start as an empty list.
 */
namespace Quanobex.Identity.Application.DTOs;

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime RefreshTokenExpiry { get; set; }
    public string? Username { get; set; }
    public string? DisplayName { get; set; }
    public List<string> Permissions { get; set; } = new();
}
