/*
 * Declares JWT creation from a user and permission list, refresh token generation, and nullable
 * claims recovery from expired tokens.
 */
using Quanobex.Identity.Core.Entities;
using System.Security.Claims;

namespace Quanobex.Identity.Application.Interfaces;

public interface ITokenService
{
    string GenerateJwtToken(AppUser user, List<string> permissions);
    string GenerateRefreshToken();
    ClaimsPrincipal? GetPrincipalFromExpiredToken(string token);
}
