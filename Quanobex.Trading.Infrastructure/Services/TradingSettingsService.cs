/*
 * Reads the trading module's settings from a shared key-value setting service and groups them into
 * one DTO per feature area, such as products, warehouse, cargo reception, sales invoices,
 * dispatch, finance and advance contracts. Every getter asks the injected ISettingService for each
 * DTO property by a dotted key of the form "Area.Name", passing a typed default value and the
 * caller's cancellation token. Inside a getter the lookups are awaited one at a time in the order
 * the initializers are written, so no two reads overlap within a call. The class holds no state
 * besides that service and caches nothing, so every call reads the settings again and returns a
 * new DTO, and the getters can be called in any order.
 */
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// سرویس دریافت تنظیمات ماژول معاملات.
/// هر گروه تنظیمات از ISettingService با کلید و مقدار پیش‌فرض واکشی می‌شود.
/// </summary>
public class TradingSettingsService : ITradingSettingsService
{
    /// <summary>
    /// The only dependency and the only state of the class. It is set once in the constructor,
    /// never reassigned, and every getter reads through it.
    /// </summary>
    private readonly ISettingService _settingService;

    /// <summary>
    /// Receives the setting service by constructor injection and reads no settings here. Any
    /// failure while reading a setting therefore appears only when a getter is awaited, not when
    /// the object is built.
    /// </summary>
    public TradingSettingsService(ISettingService settingService)
    {
        _settingService = settingService;
    }
    /// <summary>
    /// Product settings carry a single flag, read from the key
    /// Products.ShowSingleSaleDefaultProduct with false as its default.
    /// </summary>
    public async Task<ProductSettingsDto> GetProductSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new ProductSettingsDto
        {
            ShowSingleSaleDefaultProduct = await _settingService.GetValueAsync<bool>("Products.ShowSingleSaleDefaultProduct", false, cancellationToken)
        };
    }

    /// <summary>
    /// The WarehouseInbound keys are separate from the WarehouseIssue keys, so the two CodeDigits
    /// values are configured independently even though both default to 2. EnableLegacySync defaults
    /// to true.
    /// </summary>
    public async Task<WarehouseInboundSettingsDto> GetWarehouseInboundSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new WarehouseInboundSettingsDto
        {
            CodeDigits = await _settingService.GetValueAsync<int>("WarehouseInbound.CodeDigits", 2, cancellationToken),
            EnableLegacySync = await _settingService.GetValueAsync<bool>("WarehouseInbound.EnableLegacySync", true, cancellationToken)
        };
    }



    /// <summary>
    /// Gathers the broad system-wide group: pricing and number formatting, the POS service
    /// endpoint, scale hardware and connection, load thresholds, print layout and several feature
    /// switches. Each property costs one GetValueAsync call, and the calls run one after another. A
    /// caller that needs only one of these values still waits for all of them.
    /// </summary>
    public async Task<SystemSettingsDto> GetSystemSettingsAsync(CancellationToken cancellationToken = default)
    {
        // The property GridEnterBehavior is read from the key System.GridEnterKeyBehavior, so here
        // the key and the property name differ. Renaming the key to match the property changes
        // which stored value is read. PricingMode is read as an enum with Category as its default.
        // AmountRoundingStep defaults to the decimal 1000, and both decimal-place counts default
        // to 0. The COM port list and the empty ScaleColors dictionary are created anew on each
        // call. A caller that changes the returned default therefore cannot affect the default
        // handed to the service on the next call.
        return new SystemSettingsDto
        {
            PricingMode = await _settingService.GetValueAsync<PricingMode>("System.PricingMode", PricingMode.Category, cancellationToken),
            WeightDecimalPlaces = await _settingService.GetValueAsync<int>("System.WeightDecimalPlaces", 0, cancellationToken),
            QuantityDecimalPlaces = await _settingService.GetValueAsync<int>("System.QuantityDecimalPlaces", 0, cancellationToken),
            AmountRoundingStep = await _settingService.GetValueAsync<decimal>("System.AmountRoundingStep", 1000m, cancellationToken),
            GridEnterBehavior = await _settingService.GetValueAsync<string>("System.GridEnterKeyBehavior", "NextField", cancellationToken),
            PricingMultiplierExponent = await _settingService.GetValueAsync<int>("System.PricingMultiplierExponent", 0, cancellationToken),
            DefaultDateFilterToToday = await _settingService.GetValueAsync<bool>("System.DefaultDateFilterToToday", true, cancellationToken),
            PosServiceIp = await _settingService.GetValueAsync<string>("System.PosServiceIp", "localhost", cancellationToken),
            PosServicePort = await _settingService.GetValueAsync<int>("System.PosServicePort", 8080, cancellationToken),
            PosServiceHubName = await _settingService.GetValueAsync<string>("System.PosServiceHubName", "SSP1126HUB", cancellationToken),
            DefaultPosId = await _settingService.GetValueAsync<int>("System.DefaultPosId", 8, cancellationToken),
            ScaleComPorts = await _settingService.GetValueAsync<List<string>>("System.ScaleComPorts", new List<string> { "COM7", "COM8" }, cancellationToken),
            ScaleBaudRate = await _settingService.GetValueAsync<int>("System.ScaleBaudRate", 9600, cancellationToken),
            ScaleStableSeconds = await _settingService.GetValueAsync<int>("System.ScaleStableSeconds", 1, cancellationToken),
            ScaleWsIp = await _settingService.GetValueAsync<string>("System.ScaleWsIp", "localhost", cancellationToken),
            ScaleWsPort = await _settingService.GetValueAsync<int>("System.ScaleWsPort", 9090, cancellationToken),
            ConfirmGridRowDeletion = await _settingService.GetValueAsync<bool>("System.ConfirmGridRowDeletion", true, cancellationToken),
            MaximumLoadStorage = await _settingService.GetValueAsync<decimal>("System.MaximumLoadStorage", 2200m, cancellationToken),
            DangerPercent = await _settingService.GetValueAsync<decimal>("System.DangerPercent", 110m, cancellationToken),
            WarningPercent = await _settingService.GetValueAsync<decimal>("System.WarningPercent", 80m, cancellationToken),
            DefaultDays = await _settingService.GetValueAsync<int>("System.DefaultDays", 80, cancellationToken),
            PrintFooterText = await _settingService.GetValueAsync<string>("System.PrintFooterText", "نشانی: شهر نمونه - خیابان نمونه - پلاک ۱\nتلفن: ۰۰۰۰۰۰۰۰۰۰۰", cancellationToken),
            PrintHeaderTitle = await _settingService.GetValueAsync<string>("System.PrintHeaderTitle", "محصولات گلخانه‌ای نمونه", cancellationToken),
            ThermalPrinterWidth = await _settingService.GetValueAsync<int>("System.ThermalPrinterWidth", 72, cancellationToken),
            EnableMultiLocationUi = await _settingService.GetValueAsync<bool>("System.EnableMultiLocationUi", false, cancellationToken),
            ScaleColors = await _settingService.GetValueAsync<Dictionary<string, string>>("System.ScaleColors", new Dictionary<string, string>(), cancellationToken),
            EnableMessengerIntegration = await _settingService.GetValueAsync<bool>("System.EnableMessengerIntegration", false, cancellationToken),
            EnableLocalScaleUsbConnection = await _settingService.GetValueAsync<bool>("System.EnableLocalScaleUsbConnection", false, cancellationToken),
            PrintSessionValidityHours = await _settingService.GetValueAsync<int>("System.PrintSessionValidityHours", 48, cancellationToken),
            EnableAdvanceContract = await _settingService.GetValueAsync<bool>("System.EnableAdvanceContract", false, cancellationToken),
            EnableFreightPayment = await _settingService.GetValueAsync<bool>("System.EnableFreightPayment", false, cancellationToken)
        };
    }

    /// <summary>
    /// Reads the cargo reception screen options: intake modes, the default contract type, person
    /// search, column visibility, grading, freight strategy, weight tolerance, code length, SMS on
    /// grading, and automatic invoicing or base fixing on close. EnabledModes defaults to the plain
    /// integer list 1, 2, 3 rather than to enum values. DefaultContractType is an enum with
    /// Consignment as its default.
    /// </summary>
    public async Task<CargoReceptionSettingsDto> GetCargoReceptionSettingsAsync(CancellationToken cancellationToken = default)
    {
        // FreightAccountingStrategy comes back as a plain string with SimpleShipperFreight as its
        // default. A stored value is not checked against any set of names in this method. Numeric
        // defaults use digit separators and the m suffix: 10_000m is the decimal 10000 and 1_000m
        // is 1000. The WeightTolerancePercentage here is read from its own CargoReception key. It
        // stays separate from the SalesInvoice and CargoDispatch tolerances, which also default to
        // 5.0.
        return new CargoReceptionSettingsDto
        {
            EnabledModes = await _settingService.GetValueAsync<List<int>>("CargoReception.EnabledModes", new List<int> { 1, 2, 3 }, cancellationToken),
            DefaultContractType = await _settingService.GetValueAsync<ContractType>("CargoReception.DefaultContractType", ContractType.Consignment, cancellationToken),
            DefaultSearchAllPersons = await _settingService.GetValueAsync<bool>("CargoReception.DefaultSearchAllPersons", false, cancellationToken),
            ShowSearchAllPersonsToggle = await _settingService.GetValueAsync<bool>("CargoReception.ShowSearchAllPersonsToggle", true, cancellationToken),
            ShowPurchasePrice = await _settingService.GetValueAsync<bool>("CargoReception.ShowPurchasePrice", true, cancellationToken),
            ShowPackaging = await _settingService.GetValueAsync<bool>("CargoReception.ShowPackaging", true, cancellationToken),
            ShowTitleColumnItemized = await _settingService.GetValueAsync<bool>("CargoReception.ShowTitleColumnItemized", false, cancellationToken),
            ShowDriverArrivalPrintButton = await _settingService.GetValueAsync<bool>("CargoReception.ShowDriverArrivalPrintButton", true, cancellationToken),
            UseModalForProductSelection = await _settingService.GetValueAsync<bool>("CargoReception.UseModalForProductSelection", true, cancellationToken),
            ShowCloseColumn = await _settingService.GetValueAsync<bool>("CargoReception.ShowCloseColumn", true, cancellationToken),
            AllowTemporaryShipper = await _settingService.GetValueAsync<bool>("CargoReception.AllowTemporaryShipper", true, cancellationToken),
            ShowTypeInConsumptionHistory = await _settingService.GetValueAsync<bool>("CargoReception.ShowTypeInConsumptionHistory", false, cancellationToken),
            InventoryWarningThreshold = await _settingService.GetValueAsync<int>("CargoReception.InventoryWarningThreshold", 5, cancellationToken),
            ShowGradingColumn = await _settingService.GetValueAsync<bool>("CargoReception.ShowGradingColumn", false, cancellationToken),
            FreightAccountingStrategy = await _settingService.GetValueAsync<string>("CargoReception.FreightAccountingStrategy", "SimpleShipperFreight", cancellationToken),
            ShowCargoDate = await _settingService.GetValueAsync<bool>("CargoReception.ShowCargoDate", false, cancellationToken),
            DefaultCargoDateOffset = await _settingService.GetValueAsync<int>("CargoReception.DefaultCargoDateOffset", 0, cancellationToken),
            WeightTolerancePercentage = await _settingService.GetValueAsync<decimal>("CargoReception.WeightTolerancePercentage", 5.0m, cancellationToken),
            MinVehiclesForPrediction = await _settingService.GetValueAsync<int>("CargoReception.MinVehiclesForPrediction", 5, cancellationToken),
            CodeDigits = await _settingService.GetValueAsync<int>("CargoReception.CodeDigits", 2, cancellationToken),
            GradingPriceCoefficient = await _settingService.GetValueAsync<decimal>("CargoReception.GradingPriceCoefficient", 10_000m, cancellationToken),
            SendSmsOnGradingCompleted = await _settingService.GetValueAsync<bool>("CargoReception.SendSmsOnGradingCompleted", true, cancellationToken),
            DriverRepeatWarningHours = await _settingService.GetValueAsync<int>("CargoReception.DriverRepeatWarningHours", 12, cancellationToken),
            AutoInvoiceOnClose = await _settingService.GetValueAsync<bool>("CargoReception.AutoInvoiceOnClose", false, cancellationToken),
            AutoInvoiceDefaultPrice = await _settingService.GetValueAsync<decimal>("CargoReception.AutoInvoiceDefaultPrice", 1_000m, cancellationToken),
            MaxPricingPrintRows = await _settingService.GetValueAsync<int>("CargoReception.MaxPricingPrintRows", 500, cancellationToken),
            AutoFixBaseValuesOnClose = await _settingService.GetValueAsync<bool>("CargoReception.AutoFixBaseValuesOnClose", false, cancellationToken)
        };
    }

    /// <summary>
    /// Reads the sales invoice screen options: person search, scale selection, column visibility,
    /// card layout, inventory rules, draft lifetime, POS payment, walk-in limits and print content.
    /// DefaultLayoutMode and ScalesListPosition are strings defaulting to card and top, and
    /// InvoiceItemInputMode is a plain int defaulting to 1. None of these values is validated here.
    /// </summary>
    public async Task<SalesInvoiceSettingsDto> GetSalesInvoiceSettingsAsync(CancellationToken cancellationToken = default)
    {
        // CodeDigits defaults to 4 here, against 2 in every other group that reads a CodeDigits
        // key. AllowNegativeInventory defaults to true while EnableRealTimeInventoryReservation
        // defaults to false. MaxItemsForWalkInCustomer defaults to 1, and
        // DraftInvoiceValidityHours defaults to 12.
        return new SalesInvoiceSettingsDto
        {
            DefaultSearchAllPersons = await _settingService.GetValueAsync<bool>("SalesInvoice.DefaultSearchAllPersons", false, cancellationToken),
            ShowSearchAllPersonsToggle = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowSearchAllPersonsToggle", true, cancellationToken),
            ShowDefaultScaleSelect = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowDefaultScaleSelect", true, cancellationToken),
            ShowNetWeightColumn = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowNetWeightColumn", true, cancellationToken),
            InvoiceItemInputMode = await _settingService.GetValueAsync<int>("SalesInvoice.InvoiceItemInputMode", 1, cancellationToken),
            DefaultLayoutMode = await _settingService.GetValueAsync<string>("SalesInvoice.DefaultLayoutMode", "card", cancellationToken),
            MaxCardsPerRow = await _settingService.GetValueAsync<int>("SalesInvoice.MaxCardsPerRow", 2, cancellationToken),
            ScalesListPosition = await _settingService.GetValueAsync<string>("SalesInvoice.ScalesListPosition", "top", cancellationToken),
            AllowNegativeInventory = await _settingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, cancellationToken),
            UseModalForInventorySelection = await _settingService.GetValueAsync<bool>("SalesInvoice.UseModalForInventorySelection", false, cancellationToken),
            UseModalForProductSelection = await _settingService.GetValueAsync<bool>("SalesInvoice.UseModalForProductSelection", false, cancellationToken),
            SeparateGrossWeightColumn = await _settingService.GetValueAsync<bool>("SalesInvoice.SeparateGrossWeightColumn", true, cancellationToken),
            ShowGrossWeight = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowGrossWeight", true, cancellationToken),
            EnableRealTimeInventoryReservation = await _settingService.GetValueAsync<bool>("SalesInvoice.EnableRealTimeInventoryReservation", false, cancellationToken),
            DraftInvoiceValidityHours = await _settingService.GetValueAsync<int>("SalesInvoice.DraftInvoiceValidityHours", 12, cancellationToken),
            ShowRowNumberColumn = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowRowNumberColumn", true, cancellationToken),
            ShowCommentColumn = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowCommentColumn", true, cancellationToken),
            WeightTolerancePercentage = await _settingService.GetValueAsync<decimal>("SalesInvoice.WeightTolerancePercentage", 5.0m, cancellationToken),
            DirectPosPayment = await _settingService.GetValueAsync<bool>("SalesInvoice.DirectPosPayment", false, cancellationToken),
            MaxItemsForWalkInCustomer = await _settingService.GetValueAsync<int>("SalesInvoice.MaxItemsForWalkInCustomer", 1, cancellationToken),
            CodeDigits = await _settingService.GetValueAsync<int>("SalesInvoice.CodeDigits", 4, cancellationToken),
            ShowCustomerBalanceInPrint = await _settingService.GetValueAsync<bool>("SalesInvoice.ShowCustomerBalanceInPrint", true, cancellationToken),
            AllowDuplicateCargoInSingleSale = await _settingService.GetValueAsync<bool>("SalesInvoice.AllowDuplicateCargoInSingleSale", false, cancellationToken),
            EnableDeductionsHandling = await _settingService.GetValueAsync<bool>("SalesInvoice.EnableDeductionsHandling", false, cancellationToken)
        };
    }

    /// <summary>
    /// The key prefix here is ShippersList, which names the list screen rather than the DTO. The
    /// customer and driver getters likewise use CustomersList and DriversList keys for flags with
    /// the same property name.
    /// </summary>
    public async Task<ShipperSettingsDto> GetShipperSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new ShipperSettingsDto
        {
            ShowSourcesColumn = await _settingService.GetValueAsync<bool>("ShippersList.ShowSourcesColumn", true, cancellationToken)
        };
    }

    /// <summary>
    /// Has the same shape as the shipper settings but reads its own CustomersList key, so the two
    /// ShowSourcesColumn flags are stored and changed independently. Both default to true.
    /// </summary>
    public async Task<CustomerSettingsDto> GetCustomerSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new CustomerSettingsDto
        {
            ShowSourcesColumn = await _settingService.GetValueAsync<bool>("CustomersList.ShowSourcesColumn", true, cancellationToken)
        };
    }

    /// <summary>
    /// ShowTrafficTypeColumn defaults to false and ShowSourcesColumn defaults to true. Both are
    /// read under the DriversList prefix.
    /// </summary>
    public async Task<DriverSettingsDto> GetDriverSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new DriverSettingsDto
        {
            ShowTrafficTypeColumn = await _settingService.GetValueAsync<bool>("DriversList.ShowTrafficTypeColumn", false, cancellationToken),
            ShowSourcesColumn = await _settingService.GetValueAsync<bool>("DriversList.ShowSourcesColumn", true, cancellationToken)
        };
    }

    /// <summary>
    /// Reads the dispatch options from CargoDispatch keys only. The temporary list lifetime
    /// defaults to 6 hours and the empty pallet weight to the decimal 15.0. The weight tolerance
    /// defaults to 5.0, and SMS on finalization is on by default.
    /// </summary>
    public async Task<CargoDispatchSettingsDto> GetCargoDispatchSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new CargoDispatchSettingsDto
        {
            WeightTolerancePercentage = await _settingService.GetValueAsync<decimal>("CargoDispatch.WeightTolerancePercentage", 5.0m, cancellationToken),
            TemporaryListValidityHours = await _settingService.GetValueAsync<int>("CargoDispatch.TemporaryListValidityHours", 6, cancellationToken),
            ShowTitleAndDateInDispatchItems = await _settingService.GetValueAsync<bool>("CargoDispatch.ShowTitleAndDateInDispatchItems", true, cancellationToken),
            EmptyPalletWeight = await _settingService.GetValueAsync<decimal>("CargoDispatch.EmptyPalletWeight", 15.0m, cancellationToken),
            CodeDigits = await _settingService.GetValueAsync<int>("CargoDispatch.CodeDigits", 2, cancellationToken),
            SendSmsOnFinalized = await _settingService.GetValueAsync<bool>("CargoDispatch.SendSmsOnFinalized", true, cancellationToken)
        };
    }

    /// <summary>
    /// The warehouse issue group defaults CodeDigits to 2 and SendSmsOnCreated to true. Its keys
    /// are independent of the WarehouseInbound ones.
    /// </summary>
    public async Task<WarehouseIssueSettingsDto> GetWarehouseIssueSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new WarehouseIssueSettingsDto
        {
            CodeDigits = await _settingService.GetValueAsync<int>("WarehouseIssue.CodeDigits", 2, cancellationToken),
            SendSmsOnCreated = await _settingService.GetValueAsync<bool>("WarehouseIssue.SendSmsOnCreated", true, cancellationToken)
        };
    }

    /// <summary>
    /// DefaultVehicleTypeId is read as a nullable int with null as its default. When no vehicle
    /// type is configured, the DTO therefore receives null rather than 0, and callers must handle
    /// that case. TemporaryListValidityHours uses its own LocationTransfer key, apart from the
    /// dispatch key that shares its name and default.
    /// </summary>
    public async Task<LocationTransferSettingsDto> GetLocationTransferSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new LocationTransferSettingsDto
        {
            CodeDigits = await _settingService.GetValueAsync<int>("LocationTransfer.CodeDigits", 2, cancellationToken),
            DefaultVehicleTypeId = await _settingService.GetValueAsync<int?>("LocationTransfer.DefaultVehicleTypeId", null, cancellationToken),
            TemporaryListValidityHours = await _settingService.GetValueAsync<int>("LocationTransfer.TemporaryListValidityHours", 6, cancellationToken)
        };
    }

    /// <summary>
    /// Reads the finance date options. DefaultTransactionDateOffset is an int defaulting to 0.
    /// UseBusinessDaysForDateOffset, DefaultTransactionDateToOffset and
    /// DefaultSettlementDateToOffset are booleans that default to false.
    /// </summary>
    public async Task<FinanceSettingsDto> GetFinanceSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new FinanceSettingsDto
        {
            CodeDigits = await _settingService.GetValueAsync<int>("Finance.CodeDigits", 2, cancellationToken),
            DefaultTransactionDateOffset = await _settingService.GetValueAsync<int>("Finance.DefaultTransactionDateOffset", 0, cancellationToken),
            UseBusinessDaysForDateOffset = await _settingService.GetValueAsync<bool>("Finance.UseBusinessDaysForDateOffset", false, cancellationToken),
            DefaultTransactionDateToOffset = await _settingService.GetValueAsync<bool>("Finance.DefaultTransactionDateToOffset", false, cancellationToken),
            DefaultSettlementDateToOffset = await _settingService.GetValueAsync<bool>("Finance.DefaultSettlementDateToOffset", false, cancellationToken),
        };
    }

    /// <summary>
    /// Reads the defaults used for advance contracts. The vendor name and national code are plain
    /// strings returned as the service gives them, with no format check here.
    /// DefaultCommissionPercentage defaults to the decimal 10, DefaultDurationMonths to 6, and
    /// CodeDigits to 2.
    /// </summary>
    public async Task<AdvanceContractSettingsDto> GetAdvanceContractSettingsAsync(CancellationToken cancellationToken = default)
    {
        return new AdvanceContractSettingsDto
        {
            DefaultVendorName = await _settingService.GetValueAsync<string>("AdvanceContract.DefaultVendorName", "فروشنده نمونه", cancellationToken),
            DefaultVendorNationalCode = await _settingService.GetValueAsync<string>("AdvanceContract.DefaultVendorNationalCode", "0000000000", cancellationToken),
            DefaultCommissionPercentage = await _settingService.GetValueAsync<decimal>("AdvanceContract.DefaultCommissionPercentage", 10m, cancellationToken),
            DefaultDurationMonths = await _settingService.GetValueAsync<int>("AdvanceContract.DefaultDurationMonths", 6, cancellationToken),
            CodeDigits = await _settingService.GetValueAsync<int>("AdvanceContract.CodeDigits", 2, cancellationToken)
        };
    }
}
