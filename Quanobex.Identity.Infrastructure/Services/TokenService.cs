using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Core.Entities;
using Quanobex.Identity.Infrastructure.Data;

namespace Quanobex.Identity.Infrastructure.Services;

/// <summary>
/// Issues the access token read by the claims-based current-user service. Settings come from the
/// "JwtSettings" section: Secret, Issuer, Audience, AccessTokenExpirationMinutes.
/// </summary>
public class TokenService : ITokenService
{
    private readonly IConfiguration _configuration;
    private readonly IdentityDbContext _dbContext;

    public TokenService(IConfiguration configuration, IdentityDbContext dbContext)
    {
        _configuration = configuration;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Builds an HS256 token that carries nameid, unique_name, display_name, one permission claim
    /// per entry and location claims. Host code reads claims by these exact names.
    /// </summary>
    public string GenerateJwtToken(AppUser user, List<string> permissions)
    {
        var settings = _configuration.GetSection("JwtSettings");

        // The user's active locations; a SuperAdmin gets -1, meaning all locations.
        var locationIds = _dbContext.AppUserLocations
            .Where(ul => ul.UserId == user.Id && ul.Location.IsActive)
            .Select(ul => ul.LocationId)
            .ToList();
        // Depends on UserRoles being loaded with their Role. If the collection isn't loaded it is
        // empty, and a SuperAdmin would get their assigned location ids instead of -1.
        var isMasterAdmin = user.UserRoles.Any(ur => ur.Role?.Name == "SuperAdmin");

        var claims = new List<Claim>
        {
            new("nameid", user.Id.ToString()),
            new("unique_name", user.Username ?? string.Empty),
            new("display_name", user.DisplayName ?? string.Empty)
        };
        claims.AddRange(permissions.Select(p => new Claim("permission", p)));
        // Example: a SuperAdmin assigned locations 3 and 7 gets the single claim "-1", while
        // another user gets "3" and "7". A user with no active assignment gets no location claim.
        claims.AddRange((isMasterAdmin ? new List<int> { -1 } : locationIds).Select(id => new Claim("location", id.ToString())));

        // Expiry is UTC now plus AccessTokenExpirationMinutes, or 60 minutes when the setting is
        // absent.
        var token = new JwtSecurityToken(
            issuer: settings["Issuer"],
            audience: settings["Audience"],
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(settings.GetValue("AccessTokenExpirationMinutes", 60)),
            signingCredentials: new SigningCredentials(GetSigningKey(), SecurityAlgorithms.HmacSha256));

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    public string GenerateRefreshToken()
    {
        // 64 random bytes encode to an 88-character Base64 string.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
    }

    /// <summary>
    /// Checks signature, issuer and audience but not lifetime. A bad signature throws
    /// SecurityTokenException; text that is not a JWT at all yields null.
    /// </summary>
    public ClaimsPrincipal? GetPrincipalFromExpiredToken(string token)
    {
        // Keeps claim names such as nameid unmapped, as the host's bearer options do, so callers
        // can read them by the names issued above.
        var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
        // Returns null for text the handler can't parse as a JWT, before any validation runs.
        if (!handler.CanReadToken(token)) return null;

        var settings = _configuration.GetSection("JwtSettings");
        var parameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = settings["Issuer"],
            ValidateAudience = true,
            ValidAudience = settings["Audience"],
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = GetSigningKey(),
            ValidateLifetime = false
        };

        // Throws when the signature, issuer or audience check fails. The validated token object is
        // discarded and only the principal is returned.
        return handler.ValidateToken(token, parameters, out _);
    }

    private SymmetricSecurityKey GetSigningKey()
    {
        // Same UTF-8 bytes of JwtSettings:Secret that Program.cs uses, so tokens signed here pass
        // the host's bearer validation.
        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JwtSettings:Secret"]!));
    }
}
