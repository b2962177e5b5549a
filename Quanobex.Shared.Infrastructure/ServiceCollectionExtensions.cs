/*
 * Registers the shared infrastructure services on the service collection and returns the same
 * collection so calls can be chained. The SMS and messenger services are typed HTTP clients, the
 * notification service is scoped, two filters are added to every MVC action, and a hosted service
 * is started with the host.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Infrastructure.Filters;
using Quanobex.Shared.Infrastructure.Services;

namespace Quanobex.Shared.Infrastructure;
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSharedInfrastructureServices(this IServiceCollection services)
    {
        // 1. ثبت سرویس پیامک و پیام‌رسان
        services.AddHttpClient<ISmsService, IPPanelSmsService>();
        services.AddHttpClient<IMessengerService, MessengerService>();
        services.AddScoped<IAppNotificationService, AppNotificationService>();

        // 2. ثبت فیلترهای استاندارد در سطح MVC
        services.Configure<MvcOptions>(options =>
        {
            // Filters added here run in the order they were added.
            options.Filters.Add<GlobalExceptionFilter>();
            options.Filters.Add<GlobalTimeFilter>();
        });

        services.AddHostedService<Quanobex.Shared.Infrastructure.Services.MessengerBootstrapper>();

        return services;
    }
}
