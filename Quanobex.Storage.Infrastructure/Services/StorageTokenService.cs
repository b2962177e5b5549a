/*
 * Issues time-limited download links by saving a random FileAccessToken row for a file and
 * appending the token to the system domain read from global settings. A later request presents
 * that token to ValidateAndGetFileAsync. It rejects unknown, expired or already-used single-use
 * tokens, and otherwise counts the use and returns the linked AppFile. Log lines show only a
 * masked prefix of each token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Storage.Application.Interfaces;
using Quanobex.Storage.Core.Entities;
using Quanobex.Storage.Infrastructure.Data;

namespace Quanobex.Storage.Infrastructure.Services;

public class StorageTokenService : IStorageTokenService
{
    private readonly StorageDbContext _context;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ILogger<StorageTokenService> _logger;

    public StorageTokenService(StorageDbContext context, IGlobalSettingService globalSettingService, ILogger<StorageTokenService> logger)
    {
        _context = context;
        _globalSettingService = globalSettingService;
        _logger = logger;
    }

    public async Task<string> GenerateDownloadLinkAsync(int fileId, TimeSpan expireIn, bool isSingleUse = false, CancellationToken ct = default)
    {
        _logger.LogInformation("درخواست تولید لینک دانلود امن برای فایل {FileId} (انقضا: {ExpireIn})", fileId, expireIn);

        try
        {
            // Format "N" gives 32 hex digits with no hyphens, so the token drops straight into the
            // URL path.
            var token = Guid.NewGuid().ToString("N");
            var fileToken = new FileAccessToken
            {
                AppFileId = fileId,
                Token = token,
                ExpireAt = DateTime.Now.Add(expireIn),
                IsSingleUse = isSingleUse
            };

            _context.FileAccessTokens.Add(fileToken);
            await _context.SaveChangesAsync(ct);

            // دریافت دامنه سیستم از تنظیمات سراسری
            string systemDomain = await _globalSettingService.GetValueAsync<string>("Global.SystemDomain", "http://files.example", ct);
            // Trimming stops a doubled slash: a domain ending in "/" still yields
            // ".../api/storage/f/{token}" with a single separator.
            systemDomain = systemDomain.TrimEnd('/');

            var fullLink = $"{systemDomain}/api/storage/f/{token}";

            _logger.LogInformation("لینک امن با موفقیت تولید شد. توکن: {Token}", MaskToken(token));
            return fullLink;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در فرآیند تولید توکن و لینک دانلود امن برای فایل {FileId}", fileId);
            throw;
        }
    }

    public async Task<AppFile> ValidateAndGetFileAsync(string token, CancellationToken ct = default)
    {
        _logger.LogInformation("شروع اعتبارسنجی توکن دانلود امن: {Token}", MaskToken(token));

        try
        {
            // Include loads the AppFile together with the token so it can be returned without a
            // second query.
            var access = await _context.FileAccessTokens
                .Include(x => x.AppFile)
                .FirstOrDefaultAsync(x => x.Token == token, ct);

            if (access == null)
            {
                _logger.LogWarning("اعتبارسنجی ناموفق: توکن {Token} در سیستم وجود ندارد.", MaskToken(token));
                return null;
            }

            // The comparison is strict, so a token is still accepted at the exact ExpireAt
            // instant.
            if (access.ExpireAt < DateTime.Now)
            {
                _logger.LogWarning("اعتبارسنجی ناموفق: توکن {Token} منقضی شده است. (زمان انقضا: {ExpireAt})", MaskToken(token), access.ExpireAt);
                return null;
            }

            // A single-use token passes once with UsageCount 0 and is bumped to 1 below, so every
            // later attempt fails here. Multi-use tokens are never limited by count.
            if (access.IsSingleUse && access.UsageCount > 0)
            {
                _logger.LogWarning("اعتبارسنجی ناموفق: توکن یکبار مصرف {Token} قبلاً استفاده شده است.", MaskToken(token));
                return null;
            }

            access.UsageCount++;
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation("اعتبارسنجی توکن {Token} موفقیت‌آمیز بود. دسترسی به فایل {FileId} مجاز است.", MaskToken(token), access.AppFileId);
            return access.AppFile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان اعتبارسنجی توکن دانلود امن {Token}", MaskToken(token));
            throw;
        }
    }

    private static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return token;
        // Keeps the first six characters, so a 32-character token logs as that prefix plus "***".
        // Tokens of six or fewer characters become just "***", and null or empty tokens pass
        // through unchanged.
        return token.Length <= 6 ? "***" : token.Substring(0, 6) + "***";
    }
}
