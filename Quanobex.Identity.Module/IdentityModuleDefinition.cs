/*
 * Plugs the Identity module into the host. RegisterServices adds its SQL Server DbContext, scoped
 * services, menu provider and nightly hosted worker, and Configure prepares the database once at
 * startup. For SQL Server, Configure first connects to master and creates the target database with
 * Persian_100_CI_AS collation if it is absent. It then applies migrations, tries to switch the
 * database to simple recovery, and finally runs DbInitializer to seed data. Configure resolves
 * what RegisterServices registered, so it has to run after the container is built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Identity.Infrastructure.Services;
using Quanobex.Identity.Infrastructure.Workers;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;

using Quanobex.Identity.Module.Menus;
using Microsoft.Data.SqlClient;
using Quanobex.Shared.Kernel.Data.Interceptors;

namespace Quanobex.Identity.Module;


public class IdentityModuleDefinition : IModule
{
    public string Name => "Identity";

    public void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // ۱. ثبت دیتابیس
        var connectionString = configuration.GetConnectionString("IdentityConnection");
        // The connection string comes from ConnectionStrings:IdentityConnection. Both the context
        // and its options are scoped, so each request scope, and the scope opened in Configure,
        // gets its own instance.
        services.AddDbContext<IdentityDbContext>(options =>
            options.UseSqlServer(connectionString),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        // ۲. ثبت سرویس‌های داخلی مدیوول
        services.AddScoped<DbInitializer>();
        services.AddScoped<AuditableEntityInterceptor>();

        // ۳. ثبت سرویس‌های عمومی مدیوول
        services.AddScoped<ITokenService, TokenService>();
        services.AddScoped<ILegacyAuthService, LegacyAuthService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<IDateTime, SystemDateTime>();
        services.AddScoped<IGlobalSettingService, GlobalSettingService>();
        services.AddScoped<IIdentityLookupService, IdentityLookupService>();
        services.AddScoped<ILocationService, LocationService>();

        // ۴. ثبت منوی اختصاصی مدیوول احراز هویت
        services.AddSingleton<IModuleMenuProvider, IdentityMenuProvider>();

        // ۵. ثبت وظیفه پس‌زمینه شبانه مدیوول
        services.AddHostedService<IdentityNightlyWorker>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // A scope is created because IdentityDbContext and DbInitializer are registered as scoped
        // and are resolved from this scope rather than the root provider.
        using (var scope = app.ApplicationServices.CreateScope())
        {
            try
            {
                var context = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();

                // ۱. مدیریت ایجاد فیزیکی دیتابیس و اعمال خودکار تنظیمات بهینه‌ساز در SQL Server
                if (context.Database.IsSqlServer())
                {
                    // The database name is taken from the context's own connection string, so the
                    // existence check follows whatever IdentityConnection points at.
                    var connectionString = context.Database.GetDbConnection().ConnectionString;
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        // Switching InitialCatalog to master lets the existence check and CREATE
                        // DATABASE run even before the target database exists. A connection to a
                        // missing catalog would fail to open.
                        var builder = new SqlConnectionStringBuilder(connectionString);
                        var dbName = builder.InitialCatalog;

                        // اتصال به دیتابیس مستر (master) برای بررسی وجود دیتابیس هدف
                        builder.InitialCatalog = "master";

                        using (var connection = new SqlConnection(builder.ConnectionString))
                        {
                            connection.Open();
                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = "SELECT 1 FROM sys.databases WHERE name = @name";
                                command.Parameters.AddWithValue("@name", dbName);
                                // ExecuteScalar returns null when no row matches, so a null result
                                // means the database is missing.
                                var exists = command.ExecuteScalar() != null;

                                if (!exists)
                                {
                                    using (var createCommand = connection.CreateCommand())
                                    {
                                        // The name cannot be a parameter in CREATE DATABASE, so it
                                        // is bracket-quoted with every ] doubled; for example, the
                                        // name a]b becomes [a]]b].
                                        createCommand.CommandText = $"CREATE DATABASE [{dbName.Replace("]", "]]")}] COLLATE Persian_100_CI_AS;";
                                        createCommand.ExecuteNonQuery();
                                        Console.WriteLine($"[{Name} Module] Database '{dbName}' created automatically with Persian_100_CI_AS collation.");
                                    }
                                }
                            }
                        }
                    }

                    // تنظیم تایم‌اوت دستورات برای اطمینان از ثبات در اجرای عملیات سنگین DDL
                    context.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));

                    // اعمال خودکار مایگریشن‌های دیتابیس
                    context.Database.Migrate();

                    // تنظیم حالت ریکاوری به سطح سادشده
                    try
                    {
                        // The name is read again from the context's connection. A failure to
                        // change the recovery mode is only logged, so seeding still runs
                        // afterwards.
                        var targetDbName = context.Database.GetDbConnection().Database;
                        // Uses the same bracket escaping as the CREATE DATABASE statement above.
                        context.Database.ExecuteSqlRaw($"ALTER DATABASE [{targetDbName?.Replace("]", "]]")}] SET RECOVERY SIMPLE;");
                        Console.WriteLine($"[{Name} Module] Database '{targetDbName}' migrated and set to RECOVERY SIMPLE.");
                    }
                    catch (Exception sqlEx)
                    {
                        Console.WriteLine($"[{Name} Module] Warning: Could not set RECOVERY SIMPLE. {sqlEx.Message}");
                    }
                }

                // ۲. فراخوانی تنظیمات اولیه داده‌ای (مانند ایجاد ادمین پیش‌فرض، نقش‌ها و کاربران سیستمی)
                var initializer = scope.ServiceProvider.GetRequiredService<DbInitializer>();
                // Wait blocks until seeding completes because Configure is synchronous. An
                // exception from InitializeAsync arrives wrapped in an AggregateException and
                // reaches the outer catch.
                initializer.InitializeAsync().Wait();

                Console.WriteLine($"[{Name} Module] Configuration completed successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{Name} Module] Configuration failed: {ex.Message}");
                // After logging, the exception is rethrown so that a failed database setup
                // propagates to the caller of Configure instead of being swallowed.
                throw;
            }
        }
    }
}
