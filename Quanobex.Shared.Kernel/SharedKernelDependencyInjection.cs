/*
 * Registers the shared kernel's event publisher as a scoped service, so each scope gets one
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Shared.Kernel;

public static class SharedKernelDependencyInjection
{
    public static IServiceCollection AddSharedKernel(this IServiceCollection services)
    {
        // ثبت ناشر ایونت به صورت Scoped
        services.AddScoped<IEventPublisher, EventPublisher>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
