/*
 * Adds a fixed set of four module definitions at startup and wires each one into dependency
 * injection and MVC. Later it runs each module's pipeline configuration. The static list filled by
 * AddDynamicModules is the only input to UseDynamicModules, so Add must run first or Use does
 * nothing. A module whose registration fails is logged and skipped. A configuration failure is
 * logged and rethrown.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Quanobex.Shared.Kernel.Interfaces;
using System.Collections.Generic;
using Serilog;
using Quanobex.Identity.Module;
using Quanobex.Storage.Module;
using Quanobex.Chat.Module;
using Quanobex.Trading.Module;
namespace Quanobex.Host.Extensions
{
    public static class ModuleExtensions
    {
        /// <summary>
        /// Modules are added before registration is attempted, so a module whose RegisterServices
        /// threw still gets Configure called on it later.
        /// </summary>
        private static readonly List<IModule> LoadedModules = new();

        public static void AddDynamicModules(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            Log.Information("شروع بارگذاری ماژول‌های سیستم (AOT/SingleFile Safe)...");
            LoadedModules.Add(new IdentityModuleDefinition());
            LoadedModules.Add(new StorageModuleDefinition());
            LoadedModules.Add(new ChatModuleDefinition());
            LoadedModules.Add(new TradingModuleDefinition());

            foreach (var module in LoadedModules)
            {
                try
                {
                    module.RegisterServices(services, configuration);
                    // The module's own assembly is added as an application part so MVC finds its
                    // controllers; this step is skipped if RegisterServices threw.
                    services.AddControllers()
                            .AddApplicationPart(module.GetType().Assembly); // This is the standard way to connect controllers
                    Log.Information("[Module Loader] ماژول '{ModuleName}' با موفقیت لود و رجیستر شد.", module.Name);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[Module Loader] خطا در ثبت سرویس‌های ماژول: {ModuleName}", module.Name);
                }
            }
            // The count includes modules that failed to register, not just the active ones.
            Log.Information("بارگذاری ماژول‌ها به پایان رسید. تعداد ماژول‌های فعال: {Count}", LoadedModules.Count);
        }

        public static void UseDynamicModules(this IApplicationBuilder app)
        {
            foreach (var module in LoadedModules)
            {
                try
                {
                    Log.Information("[Module Configurer] در حال پیکربندی پایپ‌لاین ماژول '{ModuleName}'...", module.Name);
                    module.Configure(app);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "[Module Configurer] خطای بحرانی در زمان پیکربندی ماژول '{ModuleName}'.", module.Name);
                    // The exception goes to the caller, and later modules are not configured.
                    throw;
                }
            }
        }
    }
}
