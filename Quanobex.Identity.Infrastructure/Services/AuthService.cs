/*
 * Authenticates users, renews tokens and changes passwords against the Identity database, and
 * falls back to a legacy validator for users without a local password hash. Login and password
 * change check a local BCrypt hash first and otherwise ask the legacy service. A successful legacy
 * login stores a fresh BCrypt hash of the same password, so later logins stay local, and creates a
 * shadow AppUser when none exists. Every login issues a JWT built from the user's distinct role
 * permissions, plus a seven-day refresh token row. Refresh revokes the presented row and links it
 * to its replacement, and password change revokes all of the user's unrevoked refresh tokens.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Core.Entities;
using Quanobex.Identity.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Identity.Infrastructure.Services;

// 🚀 سرویس احراز هویت (با قابلیت Lazy Migration و مدیریت مرکزی خطا)
public class AuthService : IAuthService
{
    /// <summary>
    /// Queried only when the user row is missing or has an empty PasswordHash. An exception whose
    /// message is exactly LEGACY_DB_DOWN is turned into a user-facing error, and any other
    /// exception passes through unchanged.
    /// </summary>
    private readonly ILegacyAuthService _legacyAuth; 
    private readonly IdentityDbContext _dbContext;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<AuthService> _logger;

    public AuthService(
        IdentityDbContext dbContext,
        ILegacyAuthService legacyAuth,
        ITokenService tokenService,
        ICurrentUserService currentUser,
        ILogger<AuthService> logger)
    {
        _dbContext = dbContext;
        _legacyAuth = legacyAuth;
        _tokenService = tokenService;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Verifies the current password of the user taken from the request context, stores a BCrypt
    /// hash of the new one and revokes that user's unrevoked refresh tokens. Returns true on
    /// success and reports every failure by throwing, never by returning false.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(ChangePasswordRequest request)
    {
        var username = _currentUser.Username;
        
        _logger.LogInformation("درخواست تغییر رمز عبور برای کاربر: {Username}", username ?? "نامشخص");

        // A null or empty username means the caller's context carried no user, so this is treated
        // as an authorization failure rather than a lookup miss.
        if (string.IsNullOrEmpty(username))
        {
            _logger.LogWarning("تغییر رمز عبور لغو شد: اطلاعات کاربر در کانتکست (Token) یافت نشد.");
            throw new UnauthorizedAccessException("دسترسی غیرمجاز: اطلاعات کاربر یافت نشد.");
        }

        // Only users already present in the new database can change a password. A legacy-only
        // account with no AppUser row throws here, even if the legacy service would accept its
        // password.
        var appUser = await _dbContext.AppUsers.FirstOrDefaultAsync(u => u.Username == username);
        if (appUser == null) 
        {
            _logger.LogWarning("تغییر رمز عبور لغو شد: کاربر {Username} در دیتابیس سیستم جدید یافت نشد.", username);
            throw new Exception("کاربر یافت نشد.");
        }

        bool isPasswordCorrect = false;

        // A non-empty local hash is authoritative, so the legacy service is not consulted even
        // when the local check fails.
        if (!string.IsNullOrEmpty(appUser.PasswordHash))
        {
            _logger.LogDebug("اعتبارسنجی رمز عبور فعلی از طریق دیتابیس لوکال برای کاربر {Username}", username);
            isPasswordCorrect = BCrypt.Net.BCrypt.Verify(request.CurrentPassword, appUser.PasswordHash, false, BCrypt.Net.HashType.SHA384);
        }
        else
        {
            try
            {
                _logger.LogInformation("رمز عبور در سیستم جدید یافت نشد. ارسال درخواست اعتبارسنجی به سیستم لگسی برای کاربر {Username}", username);
                // Only the validity flag of the legacy result is used, and the returned name is
                // discarded.
                var (isValidLegacy, _) = await _legacyAuth.ValidateUserAsync(username, request.CurrentPassword);
                isPasswordCorrect = isValidLegacy;
            }
            catch (Exception ex) when (ex.Message == "LEGACY_DB_DOWN")
            {
                // The filter matches only that exact message, which is translated into a
                // user-facing explanation. Other legacy failures leave this method without being
                // logged here.
                _logger.LogError(ex, "خطا در ارتباط با دیتابیس لگسی جهت تغییر رمز عبور اولیه برای کاربر {Username}", username);
                throw new Exception("برای تغییر رمز عبور اولیه، نیاز به ارتباط با سرور قدیمی است که در حال حاضر در دسترس نیست.");
            }
        }

        if (!isPasswordCorrect)
        {
            _logger.LogWarning("تلاش ناموفق برای تغییر رمز عبور: رمز عبور فعلی وارد شده برای کاربر {Username} اشتباه است.", username);
            throw new Exception("رمز عبور فعلی اشتباه است.");
        }

        try
        {
            // Writing a hash here also completes migration for a user who had none, so that user's
            // later logins take the local branch. The new hash uses BCrypt's default settings.
            appUser.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.NewPassword);

            // Revoking all unrevoked tokens forces other sessions to log in again. For example, a
            // user with three live tokens ends with all three marked revoked, each stamped with
            // the current UTC time, and the log reports 3.
            var activeTokens = await _dbContext.UserRefreshTokens
                .Where(t => t.UserId == appUser.Id && !t.IsRevoked)
                .ToListAsync();

            foreach (var token in activeTokens)
            {
                token.IsRevoked = true;
                token.RevokedAt = DateTime.UtcNow;
            }

            // A single SaveChanges call carries both the new hash and the token revocations.
            await _dbContext.SaveChangesAsync();
            
            _logger.LogInformation("رمز عبور کاربر {Username} با موفقیت تغییر کرد و {TokenCount} رفرش‌توکن فعال باطل شد.", username, activeTokens.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در ذخیره‌سازی رمز عبور جدید برای کاربر {Username}", username);
            throw; // پرتاب ارور سیستمی به لایه بالاتر
        }
    }

    /// <summary>
    /// Authenticates locally or through the legacy service, creates or updates the AppUser, and
    /// then issues an access token and a stored refresh token. Wrong credentials and inactive
    /// accounts throw UnauthorizedAccessException, and an unavailable legacy service throws a
    /// generic exception.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginRequest request)
    {
        _logger.LogInformation("تلاش برای ورود به سیستم: نام کاربری {Username}", request.Username);

        bool isAuthenticated = false;
        string? displayNameToSet = null;
        bool needsPasswordMigration = false; 

        // Roles and their permissions are loaded eagerly because the token's permission list is
        // read from these navigation properties after saving.
        var appUser = await _dbContext.AppUsers
            .Include(u => u.UserRoles)
                .ThenInclude(ur => ur.Role)
                    .ThenInclude(r => r.RolePermissions)
                        .ThenInclude(rp => rp.Permission)
            .FirstOrDefaultAsync(u => u.Username == request.Username);

        // The legacy branch runs both for unknown usernames and for known users with an empty
        // hash. needsPasswordMigration is set only in that branch and only on success.
        if (appUser != null && !string.IsNullOrEmpty(appUser.PasswordHash))
        {
            _logger.LogDebug("اعتبارسنجی از طریق سیستم لوکال برای کاربر {Username}", request.Username);
            isAuthenticated = BCrypt.Net.BCrypt.Verify(request.Password, appUser.PasswordHash, false, BCrypt.Net.HashType.SHA384);
            if (isAuthenticated)
            {
                displayNameToSet = appUser.DisplayName;
            }
        }
        else
        {
            try
            {
                _logger.LogInformation("کاربر {Username} دارای هش لوکال نیست. تلاش برای احراز هویت از طریق سیستم لگسی.", request.Username);
                var (isValidLegacy, legacyName) = await _legacyAuth.ValidateUserAsync(request.Username, request.Password);
                if (isValidLegacy)
                {
                    isAuthenticated = true;
                    displayNameToSet = legacyName;
                    needsPasswordMigration = true; 
                    _logger.LogInformation("احراز هویت لگسی برای {Username} موفق بود. نیاز به مهاجرت رمز عبور.", request.Username);
                }
            }
            catch (Exception ex) when (ex.Message == "LEGACY_DB_DOWN")
            {
                _logger.LogError(ex, "سیستم لگسی برای احراز هویت در دسترس نیست.");
                throw new Exception("سیستم یکپارچه احراز هویت در حال حاضر در دسترس نیست. لطفا دقایقی دیگر تلاش کنید.");
            }
        }

        if (!isAuthenticated)
        {
            _logger.LogWarning("ورود ناموفق: نام کاربری یا رمز عبور اشتباه برای {Username}", request.Username);
            throw new UnauthorizedAccessException("نام کاربری یا رمز عبور اشتباه است.");
        }

        // The active flag is checked only after the credentials are accepted and only for an
        // existing row; a shadow user created below is always active.
        if (appUser != null && !appUser.IsActive)
        {
            _logger.LogWarning("ورود ناموفق: حساب کاربری {Username} غیرفعال است.", request.Username);
            throw new UnauthorizedAccessException("حساب کاربری غیرفعال است.");
        }

        // The hash is computed before the try block from the plaintext the legacy service
        // accepted, and it stays null when the local hash was used.
        string? migratedPasswordHash = null;
        if (needsPasswordMigration)
        {
            migratedPasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password);
        }

        try
        {
            // No row exists yet, so the legacy-authenticated user becomes a shadow AppUser. Its
            // display name falls back to the username when the legacy name is null.
            if (appUser == null)
            {
                _logger.LogInformation("ایجاد کاربر سایه (Shadow User) در سیستم جدید برای: {Username}", request.Username);
                
                appUser = new AppUser 
                { 
                    Username = request.Username,
                    DisplayName = displayNameToSet ?? request.Username,
                    CreatedAt = DateTime.UtcNow,
                    LastLoginDate = DateTime.UtcNow,
                    IsActive = true,
                    PasswordHash = migratedPasswordHash 
                };

                // The role named User is attached with its permissions loaded, so the token below
                // carries that role's permissions. If no such role exists, the user gets no roles
                // and an empty permission list.
                var defaultRole = await _dbContext.AppRoles
                    .Include(r => r.RolePermissions)
                        .ThenInclude(rp => rp.Permission)
                    .FirstOrDefaultAsync(r => r.Name == "User"); 
                if (defaultRole != null)
                {
                    appUser.UserRoles.Add(new AppUserRole { Role = defaultRole });
                }

                _dbContext.AppUsers.Add(appUser);
            }
            else
            {
                appUser.LastLoginDate = DateTime.UtcNow;

                // For local logins this value equals the stored name, so in practice only a legacy
                // login can change the stored display name.
                if (displayNameToSet != null && appUser.DisplayName != displayNameToSet)
                {
                    appUser.DisplayName = displayNameToSet; 
                }

                if (needsPasswordMigration)
                {
                    // Overwrites the empty hash of an existing legacy user, so that user's next
                    // login takes the local branch.
                    appUser.PasswordHash = migratedPasswordHash;
                }
            }

            // This first save persists the user changes before the refresh token row, which
            // references appUser.Id, is added.
            await _dbContext.SaveChangesAsync();

            // Permissions are the distinct claim values across all roles. For example, roles
            // granting {A, B} and {B, C} yield [A, B, C].
            var permissions = appUser.UserRoles
                .SelectMany(ur => ur.Role.RolePermissions)
                .Select(rp => rp.Permission.ClaimValue)
                .Distinct()
                .ToList();

            var accessToken = _tokenService.GenerateJwtToken(appUser, permissions);
            var refreshToken = _tokenService.GenerateRefreshToken();

            // Each login adds a new refresh token row valid for seven days from now and leaves the
            // user's earlier tokens as they are.
            var refreshTokenEntity = new UserRefreshToken
            {
                UserId = appUser.Id,
                Token = refreshToken,
                ExpiryDate = DateTime.UtcNow.AddDays(7),
                IsRevoked = false
            };

            _dbContext.UserRefreshTokens.Add(refreshTokenEntity);
            // If this second save throws, the user changes written by the first save stay stored,
            // and the exception is logged and rethrown below.
            await _dbContext.SaveChangesAsync();
            
            _logger.LogInformation("کاربر {Username} با موفقیت لاگین کرد. توکن صادر شد.", request.Username);
            
            return new LoginResponse
            {
                Token = accessToken,
                RefreshToken = refreshToken,
                RefreshTokenExpiry = refreshTokenEntity.ExpiryDate,
                Username = appUser.Username,
                DisplayName = appUser.DisplayName,
                Permissions = permissions
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در مراحل پایانی لاگین یا صدور توکن برای کاربر {Username}", request.Username);
            throw;
        }
    }

    /// <summary>
    /// Exchanges a refresh token for a new access token and a new refresh token. The username is
    /// read from the unique_name claim of the presented access token through
    /// GetPrincipalFromExpiredToken, and it must match the owner of the stored refresh token.
    /// </summary>
    public async Task<LoginResponse> RefreshTokenAsync(RefreshTokenRequest request)
    {
        _logger.LogInformation("درخواست تمدید توکن (Refresh Token) دریافت شد.");
        string? username = null;

        try
        {
            var principal = _tokenService.GetPrincipalFromExpiredToken(request.AccessToken);
            // A missing principal and a missing unique_name claim both leave username null, and
            // both are rejected.
            username = principal?.Claims.FirstOrDefault(c => c.Type == "unique_name")?.Value;

            if (username == null)
            {
                _logger.LogWarning("درخواست RefreshToken رد شد: نام کاربری در ادعاهای توکن (Claims) یافت نشد.");
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("Invalid token claims");
            }

            // The refresh token is looked up by its string value alone. Its user, roles and
            // permissions are loaded for the checks below and for the new access token.
            var existingRefreshToken = await _dbContext.UserRefreshTokens
                .Include(x => x.User).ThenInclude(u => u.UserRoles).ThenInclude(ur => ur.Role).ThenInclude(r => r.RolePermissions).ThenInclude(rp => rp.Permission)
                .FirstOrDefaultAsync(x => x.Token == request.RefreshToken);

            if (existingRefreshToken == null)
            {
                _logger.LogWarning("درخواست RefreshToken رد شد: رفرش توکن در دیتابیس یافت نشد. (User: {Username})", username);
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("رفرش توکن یافت نشد.");
            }
                
            // Rejections use SecurityTokenException, so the catch below rethrows them without an
            // extra error log. Each check logs its own warning first.
            if (!existingRefreshToken.IsActive)
            {
                _logger.LogWarning("درخواست RefreshToken رد شد: رفرش توکن منقضی یا قبلا باطل شده است. (User: {Username})", username);
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("این رفرش توکن منقضی یا باطل شده است.");
            }

            // A token row that belongs to a different user is rejected even if it is otherwise
            // active.
            if (existingRefreshToken.User.Username != username)
            {
                _logger.LogWarning("درخواست RefreshToken رد شد: عدم تطابق توکن با کاربر درخواستی. (TokenUser: {TokenUser}, ReqUser: {ReqUser})", existingRefreshToken.User.Username, username);
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("توکن متعلق به این کاربر نیست.");
            }

            if (!existingRefreshToken.User.IsActive)
            {
                _logger.LogWarning("درخواست RefreshToken رد شد: حساب کاربری غیرفعال است. (User: {Username})", username);
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("حساب کاربری غیرفعال است.");
            }

            // The presented token is revoked, and ReplacedByToken records its successor so that
            // the chain from old to new token can be followed.
            existingRefreshToken.IsRevoked = true;
            existingRefreshToken.RevokedAt = DateTime.UtcNow;

            var newRefreshTokenStr = _tokenService.GenerateRefreshToken();
            existingRefreshToken.ReplacedByToken = newRefreshTokenStr;
            // The replacement gets a fresh seven-day expiry counted from now, not from the old
            // token's expiry.
            var newRefreshTokenEntity = new UserRefreshToken
            {
                UserId = existingRefreshToken.UserId,
                Token = newRefreshTokenStr,
                ExpiryDate = DateTime.UtcNow.AddDays(7)
            };

            var permissions = existingRefreshToken.User.UserRoles
                .SelectMany(ur => ur.Role.RolePermissions)
                .Select(rp => rp.Permission.ClaimValue)
                .Distinct()
                .ToList();

            var newAccessToken = _tokenService.GenerateJwtToken(existingRefreshToken.User, permissions);

            _dbContext.UserRefreshTokens.Add(newRefreshTokenEntity);
            // Update marks the tracked old row as modified. The new row and the revocation are
            // both written by the single save below.
            _dbContext.UserRefreshTokens.Update(existingRefreshToken);
            
            await _dbContext.SaveChangesAsync();
            
            _logger.LogInformation("توکن کاربر {Username} با موفقیت تمدید شد.", username);
            
            return new LoginResponse
            {
                Token = newAccessToken,
                RefreshToken = newRefreshTokenStr,
                RefreshTokenExpiry = newRefreshTokenEntity.ExpiryDate,
                Username = existingRefreshToken.User.Username,
                DisplayName = existingRefreshToken.User.DisplayName,
                Permissions = permissions
            };
        }
        catch (Microsoft.IdentityModel.Tokens.SecurityTokenException)
        {
            // Because this clause comes first, security rejections skip the error log in the
            // general clause below.
            throw; // خطاهای امنیتی را مستقیم پرتاب می‌کنیم
        }
        catch (Exception ex)
        {
            // Any other failure, such as a database error, is logged with the username when it is
            // known, and then rethrown.
            _logger.LogError(ex, "خطای سیستمی در فرآیند RefreshToken برای کاربر {Username}", username ?? "نامشخص");
            throw;
        }
    }
}
