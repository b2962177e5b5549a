/*
 * Connects the storage module to the host. RegisterServices adds the SQL Server context with the
 * audit interceptor, the settings, storage and token services, and the archiving background
 * worker. Configure then runs once at startup. It creates the database through master if it is
 * absent, applies migrations, and seeds the nightly worker settings. It also makes sure the upload
 * folder exists and serves it under /uploads. Configure resolves the context that RegisterServices
 * registered, so registration has to come first.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Storage.Application.Interfaces;
using Quanobex.Storage.Core.Interfaces;
using Quanobex.Storage.Infrastructure.Data;
using Quanobex.Storage.Infrastructure.Providers;
using Quanobex.Storage.Infrastructure.Services;
using Quanobex.Storage.Infrastructure.Workers;

namespace Quanobex.Storage.Module;

public class StorageModuleDefinition : IModule
{
    public string Name => "Storage";

    public void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // The connection string is read once here, so later configuration changes do not reach the
        // context.
        var connectionString = configuration.GetConnectionString("StorageConnection");
        
        services.AddDbContext<StorageDbContext>((sp, options) => 
        {
            options.UseSqlServer(connectionString);
            // The interceptor must be in the container, or GetRequiredService throws each time a
            // context is built.
            options.AddInterceptors(sp.GetRequiredService<AuditableEntityInterceptor>());
        });

        // Scoped lifetime gives one instance of each service per request scope.
        services.AddScoped<IStorageSettingsProvider, AppSettingsStorageProvider>();
        services.AddScoped<IFileStorageService, FileStorageService>();
        services.AddScoped<IStorageTokenService, StorageTokenService>();

        // 🔥 ثبت ورکر ذخیره‌سازی و بک‌آپ به عنوان سرویس پس‌زمینه
        services.AddHostedService<FileArchivingWorker>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // The scope lets the scoped context be resolved outside a request and disposes it when
        // startup work ends.
        using (var scope = app.ApplicationServices.CreateScope())
        {
            try {
                var context = scope.ServiceProvider.GetRequiredService<StorageDbContext>();

                // Creation, migration and the recovery setting run only for SQL Server. Other
                // providers go straight to seeding.
                if (context.Database.IsSqlServer())
                {
                    var connectionString = context.Database.GetDbConnection().ConnectionString;
                    if (!string.IsNullOrEmpty(connectionString)) {
                        // The target name comes from InitialCatalog. The builder then points at
                        // master, so the existence check and CREATE can run while the target does
                        // not exist yet.
                        var builder = new SqlConnectionStringBuilder(connectionString);
                        var targetDbName = builder.InitialCatalog; 
                        // Doubling closing brackets keeps a name such as a]b inside the bracketed
                        // identifier, as [a]]b].
                        var escapedDbName = targetDbName.Replace("]", "]]");

                        builder.InitialCatalog = "master";
                        using var conn = new SqlConnection(builder.ConnectionString);
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        // The name goes in as a parameter. ExecuteScalar returns null when no row
                        // matches, and that triggers creation.
                        cmd.CommandText = "SELECT 1 FROM sys.databases WHERE name = @name";
                        cmd.Parameters.AddWithValue("@name", targetDbName);
                        if (cmd.ExecuteScalar() == null) {
                            using var createCmd = conn.CreateCommand();
                            // Persian_100_CI_AS compares text case-insensitively and
                            // accent-sensitively.
                            createCmd.CommandText = $"CREATE DATABASE [{escapedDbName}] COLLATE Persian_100_CI_AS;";
                            createCmd.ExecuteNonQuery();
                            Console.WriteLine($"[{Name} Module] Database '{targetDbName}' created automatically with Persian_100_CI_AS collation.");
                        }
                    }

                    // The ten-minute timeout keeps long migrations from being cut off at the
                    // default 30 seconds.
                    context.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
                    context.Database.Migrate();

                    // This step has its own try, so a failure to change recovery mode only logs a
                    // warning and startup continues.
                    try {
                        var dbNameSetRec = context.Database.GetDbConnection().Database;
                        context.Database.ExecuteSqlRaw($"ALTER DATABASE [{dbNameSetRec?.Replace("]", "]]")}] SET RECOVERY SIMPLE;");
                        Console.WriteLine($"[Storage Module] Database '{dbNameSetRec}' migrated and set to RECOVERY SIMPLE.");
                    } catch (Exception ex) {
                        Console.WriteLine($"[Storage Module] Warning: Could not set RECOVERY SIMPLE. {ex.Message}");
                    }
                }

                // 🔥 seed کردن تنظیمات پیش‌فرض ورکر اگر در دیتابیس جدول تنظیمات خالی بودند
                if (!context.AppSettings.Any(x => x.Key == "System.NightlySyncHour")) {
                    // Seeding checks only the NightlySyncHour key. If that key exists, the other
                    // two are not added even when they are missing. Values are strings: hour 3, 14
                    // days of retention, a 12-hour cooldown.
                    context.AppSettings.AddRange(new[] {
                        new AppSetting { Key = "System.NightlySyncHour", Value = "3", Description = "ساعت اجرای ورکر شبانه (آرشیو فایل‌ها)" },
                        new AppSetting { Key = "System.BackupRetentionDays", Value = "14", Description = "تعداد روز نگهداری بکاپ‌های دیتابیس استوریج" },
                        new AppSetting { Key = "System.BackupCooldownHours", Value = "12", Description = "وقفه زمانی برای جلوگیری از بکاپ تکراری استوریج" }
                    });
                    context.SaveChanges();
                }

                var basePath = scope.ServiceProvider.GetRequiredService<IConfiguration>()["StorageSettings:BasePath"];
                // An empty or whitespace setting falls back to an QuanobexUploads folder beside the
                // application binaries.
                if (string.IsNullOrWhiteSpace(basePath)) {
                    basePath = Path.Combine(AppContext.BaseDirectory, "QuanobexUploads");
                }
                
                // CreateDirectory also builds any missing parent folders. The check is there so
                // the creation can be logged.
                if (!Directory.Exists(basePath))
                {
                    Directory.CreateDirectory(basePath);
                    Console.WriteLine($"[Storage Module] Created upload directory at: {basePath}");
                }

                // PhysicalFileProvider needs an absolute root. A file at basePath/a/b.png is
                // served at /uploads/a/b.png.
                app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(basePath),
                    RequestPath = "/uploads"
                });

                Console.WriteLine($"[Storage Module] Configuration completed. Mapped '/uploads' to -> {basePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Storage Module] Configuration failed: {ex.Message}");
                // A bare throw keeps the original stack trace, so the caller of Configure sees the
                // startup failure.
                throw;
            }
        }
    }
}
