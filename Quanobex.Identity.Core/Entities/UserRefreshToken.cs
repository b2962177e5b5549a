/*
 * A stored refresh token of one user. Revocation is kept as a flag, its time and an optional
 * successor token string, rather than by deleting the row.
 */
namespace Quanobex.Identity.Core.Entities;

public class UserRefreshToken
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public AppUser User { get; set; } = null!;
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiryDate { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? ReplacedByToken { get; set; }

    /// <summary>
    /// Not revoked and not expired (times are UTC).
    /// </summary>
    public bool IsActive => !IsRevoked && DateTime.UtcNow < ExpiryDate;
}
