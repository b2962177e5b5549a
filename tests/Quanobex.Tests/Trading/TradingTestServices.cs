/*
 * Registers the Trading services for tests as a module that the test host loads next to Identity.
 * TradingDbContext goes on SQL Server with the "TradingConnection" connection string and the
 * auditing interceptor. The application services are scoped, and the event handlers that send SMS
 * are transient. CreateHost gives the plain host, and Configure adds no middleware.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Identity.Module;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Infrastructure.Services;

namespace Quanobex.Tests.Trading;

/// <summary>
/// What TradingModuleDefinition registers for the Trading services built so far, by the same calls
/// (the module definition itself compiles with the last Trading part). Identity joins for the
/// global settings, as in the program.
/// </summary>
public class TradingTestServices : IModule
{
    public string Name => "Trading";

    /// <summary>
    /// Unlike the sales and sync tests, this host adds no data protection.
    /// </summary>
    public static ModuleTestHost CreateHost() => new(new IModule[] { new IdentityModuleDefinition(), new TradingTestServices() });

    public void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // The connection string comes from the configuration the host passes in.
        var connectionString = configuration.GetConnectionString("TradingConnection");
        // The options lambda takes the provider so the interceptor is resolved when each context
        // is built. GetRequiredService throws if no AuditableEntityInterceptor is registered.
        services.AddDbContext<TradingDbContext>(
            (sp, options) => options.UseSqlServer(connectionString, sqlOptions => sqlOptions.UseCompatibilityLevel(100))
                .AddInterceptors(sp.GetRequiredService<AuditableEntityInterceptor>()),
            ServiceLifetime.Scoped);

        // Scoped services share one TradingDbContext per scope, so what one service tracks,
        // another in the same test scope sees.
        services.AddScoped<ITradingLookupService, TradingLookupService>();
        services.AddScoped<IReceptionTemplateService, ReceptionTemplateService>();
        services.AddScoped<ITradingSettingsService, TradingSettingsService>();
        // The shared setting service is bound to TradingDbContext through its generic argument, so
        // settings the tests write go through the trading context.
        services.AddScoped<ISettingService, Quanobex.Shared.Infrastructure.Services.CachedSettingService<TradingDbContext>>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IShipperService, ShipperService>();
        services.AddScoped<IDriverService, DriverService>();
        services.AddScoped<IPersonBankAccountService, PersonBankAccountService>();
        services.AddScoped<ISystemBankAccountService, SystemBankAccountService>();
        services.AddScoped<IPersonMessengerService, PersonMessengerService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ILegacyPersonSynchronizer, LegacyPersonSynchronizer>();
        services.AddScoped<IPersonService, PersonService>();
        services.AddScoped<ITradingLocationResolver, TradingLocationResolver>();
        services.AddScoped<ICargoReceptionService, CargoReceptionService>();
        services.AddScoped<ICargoInventoryService, CargoInventoryService>();
        services.AddScoped<ICargoGradingService, CargoGradingService>();
        services.AddScoped<IReceptionDashboardService, ReceptionDashboardService>();
        services.AddScoped<ICargoDispatchService, CargoDispatchService>();
        services.AddScoped<IDispatchDashboardService, DispatchDashboardService>();
        services.AddScoped<ILocationTransferService, LocationTransferService>();
        services.AddScoped<IWarehouseInboundService, WarehouseInboundService>();
        services.AddScoped<IWarehouseIssueService, WarehouseIssueService>();
        services.AddScoped<IWarehouseItemService, WarehouseItemService>();
        services.AddScoped<IAdvanceContractService, AdvanceContractService>();
        services.AddScoped<ISalesInvoiceService, SalesInvoiceService>();
        services.AddScoped<IFinancialTransactionService, FinancialTransactionService>();
        services.AddScoped<IBankStatementService, BankStatementService>();
        services.AddScoped<ITradingSyncService, TradingSyncService>();
        services.AddScoped<ILegacyTradingGateway, LegacyTradingGateway>();
        services.AddScoped<ISmsTestService, SmsTestService>();
        // Each handler is transient and is bound to one integration event type.
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.CargoDispatchFinalizedEvent>, Quanobex.Trading.Infrastructure.EventHandlers.SendSmsOnDispatchFinalizedHandler>();
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.WarehouseIssueCreatedEvent>, Quanobex.Trading.Infrastructure.EventHandlers.SendSmsOnWarehouseIssueCreatedHandler>();
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.ManifestGradingCompletedEvent>, Quanobex.Trading.Infrastructure.EventHandlers.SendSmsOnManifestGradingCompletedHandler>();
    }

    /// <summary>
    /// No middleware is needed for these tests.
    /// </summary>
    public void Configure(IApplicationBuilder app) { }
}
