using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Application.Authorization;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Application.Menus.Services;
using Quanobex.Shared.Application.Services;

namespace Quanobex.Shared.Application;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// به صورت متمرکز سرویس‌های پایه، استراتژی دسترسی و منوها را به DI اضافه می‌کند.
    /// </summary>
    public static IServiceCollection AddSharedApplicationServices(this IServiceCollection services)
    {
        // Registered as a singleton so every consumer shares one instance; the discovered
        // connection string is also held in a static field, so it is resolved once per process.
        services.AddSingleton<ILegacyConnectionFactory, LegacyConnectionFactory>();
        // Holds no state, so one shared instance serves every request.
        services.AddSingleton<IPermissionEvaluator, PermissionEvaluator>();
        
        // سرویس ثبت و فیلتر منوها
        services.AddSingleton<IMenuService, MenuService>();
        
        // Returned so further registrations can be chained.
        return services;
    }
}
