/*
 * Stores uploaded files on disk under a base folder taken from the settings provider, then records
 * each one as an AppFile row through StorageDbContext. Each upload goes into a module/year/month
 * subfolder under a GUID file name. The record holds both the physical path and a /uploads URL
 * built from the same parts. Lookup by id reads that record back and logs a warning when none
 * exists.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Quanobex.Storage.Application.Interfaces;
using Quanobex.Storage.Core.Entities;
using Quanobex.Storage.Core.Interfaces;
using Quanobex.Storage.Infrastructure.Data;

namespace Quanobex.Storage.Infrastructure.Services;

public class FileStorageService : IFileStorageService
{
    private readonly StorageDbContext _context;
    private readonly IStorageSettingsProvider _settingsProvider;
    private readonly ILogger<FileStorageService> _logger;

    public FileStorageService(
        StorageDbContext context,
        IStorageSettingsProvider settingsProvider,
        ILogger<FileStorageService> logger)
    {
        _context = context;
        _settingsProvider = settingsProvider;
        _logger = logger;
    }

    public async Task<AppFile> UploadAsync(IFormFile file, string moduleName, CancellationToken ct = default)
    {
        _logger.LogInformation("شروع عملیات آپلود فایل جدید در ماژول '{ModuleName}' با نام '{FileName}'", moduleName, file.FileName);

        try
        {
            var now = DateTime.Now;
            // The folder is the module, then the year, then a two-digit month, so month 3 gives
            // "03" and the month folders sort in calendar order.
            var relativeFolder = Path.Combine(moduleName, now.Year.ToString(), now.Month.ToString("00"));
            var basePath = await _settingsProvider.GetUploadBasePathAsync();
            var physicalFolder = Path.Combine(basePath, relativeFolder);

            if (!Directory.Exists(physicalFolder))
            {
                Directory.CreateDirectory(physicalFolder);
                _logger.LogInformation("پوشه فیزیکی جدید در مسیر {Path} ایجاد شد.", physicalFolder);
            }

            // Lowercasing makes ".PDF" and ".pdf" store alike. A name with no extension yields an
            // empty string, so the stored name is just the GUID.
            var ext = Path.GetExtension(file.FileName).ToLower();
            var storedName = $"{Guid.NewGuid()}{ext}";
            var fullPhysicalPath = Path.Combine(physicalFolder, storedName);

            // FileMode.Create overwrites any file already at that path. The stream is disposed
            // before the database save, so the bytes are flushed first.
            using (var stream = new FileStream(fullPhysicalPath, FileMode.Create))
            {
                await file.CopyToAsync(stream, ct);
            }

            // Forward slashes are used here instead of Path.Combine so the URL keeps web
            // separators on every OS. It mirrors the folder layout built above.
            var internalRelativeUrl = $"{moduleName}/{now.Year}/{now.Month:00}/{storedName}";
            var getFileUrl = $"/uploads/{internalRelativeUrl}";

            var appFile = new AppFile
            {
                OriginalName = file.FileName,
                StoredName = storedName,
                ContentType = file.ContentType,
                Size = file.Length,
                Extension = ext,
                PhysicalPath = fullPhysicalPath,
                PublicUrl = getFileUrl,
                ModuleName = moduleName,
                IsArchived = false
            };

            _context.AppFiles.Add(appFile);
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation("فایل '{OriginalName}' با موفقیت آپلود و با شناسه {FileId} ثبت شد.", file.FileName, appFile.Id);
            return appFile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان آپلود فایل '{FileName}' در ماژول '{ModuleName}'", file.FileName, moduleName);
            throw;
        }
    }

    public async Task<AppFile> GetFileByIdAsync(int id, CancellationToken ct = default)
    {
        // FindAsync returns an entity the context already tracks without querying. Otherwise it
        // queries by primary key, and null goes back to the caller when nothing matches.
        var file = await _context.AppFiles.FindAsync(new object[] { id }, ct);
        if (file == null)
        {
            _logger.LogWarning("جستجوی فایل ناموفق: فایلی با شناسه {FileId} در دیتابیس Storage یافت نشد.", id);
        }
        return file;
    }
}
