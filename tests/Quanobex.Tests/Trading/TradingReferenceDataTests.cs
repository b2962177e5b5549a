using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Setup;

namespace Quanobex.Tests.Trading;

public class TradingReferenceDataTests : IDisposable
{
    private readonly Quanobex.Tests.Common.ModuleTestHost _host = TradingTestServices.CreateHost();

    public void Dispose() => _host.Dispose();

    private T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Bootstrapper_seeds_settings_products_and_templates()
    {
        await new TradingSettingsBootstrapper(_host.Services).StartAsync(default);

        using var scope = _host.Scope();
        var settings = await Get<ITradingSettingsService>(scope).GetSystemSettingsAsync();
        Assert.Equal(PricingMode.FormulaUnitAndTotalAmount, settings.PricingMode);
        Assert.Equal(2, settings.WeightDecimalPlaces);

        var products = Get<IProductService>(scope);
        Assert.Equal(1, (await products.GetDefaultPosProductAsync())!.Id);
        var templates = await Get<IReceptionTemplateService>(scope).GetTemplatesByModeAsync(ReceptionMode.Itemized);
        Assert.Equal(2, Assert.Single(templates).Items.Count);
    }
}
