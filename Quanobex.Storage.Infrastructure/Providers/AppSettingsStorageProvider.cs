using Microsoft.Extensions.Configuration;
using Quanobex.Storage.Core.Interfaces;

namespace Quanobex.Storage.Infrastructure.Providers;

public class AppSettingsStorageProvider : IStorageSettingsProvider
{
    private readonly IConfiguration _configuration;

    public AppSettingsStorageProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<string> GetUploadBasePathAsync()
    {
        // مثلاً در appsettings.json وارد شود: "StorageSettings": { "BasePath": "C:\\QuanobexUploads" }
        var path = _configuration["StorageSettings:BasePath"];

        // Whitespace-only values count as missing and fall back to the fixed folder. The result is
        // returned without checking that the folder exists.
        if (string.IsNullOrWhiteSpace(path))
        {
            // مسیر پیش‌فرض برای جلوگیری از کرش اگر تنظیمات وارد نشده باشد
            path = @"C:\QuanobexSharedUploads";
        }

        // The lookup is synchronous and is wrapped in a completed task to fit the async interface.
        return Task.FromResult(path);
    }
}
