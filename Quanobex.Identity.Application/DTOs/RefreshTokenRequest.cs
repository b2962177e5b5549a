namespace Quanobex.Identity.Application.DTOs;

/// <summary>
/// The access token may be expired; it only names the user the refresh token must belong to.
/// </summary>
public class RefreshTokenRequest
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}
