/*
 * Holds cargo reception options as plain properties, and each initializer gives the value a new
 * instance starts with. Booleans switch columns, buttons and automatic actions on close. Numeric
 * fields hold thresholds, tolerances, counts and code widths, and DefaultContractType uses the
 * ContractType enum.
 */
using Quanobex.Trading.Core.Enums;
using System.Collections.Generic;


namespace Quanobex.Trading.Application.DTOs.Settings;

public class CargoReceptionSettingsDto
{
    public bool DefaultSearchAllPersons { get; set; } = false;
    public bool ShowSearchAllPersonsToggle { get; set; } = true;

    public bool ShowTitleColumnItemized { get; set; } = false;
    public bool ShowTypeInConsumptionHistory { get; set; } = false;
    public bool ShowCargoDate { get; set; } = false;
    public bool ShowPurchasePrice { get; set; } = true;

    public int DefaultCargoDateOffset { get; set; } = 0;

    /// <summary>
    /// Each new instance gets its own list holding 1, 2 and 3, so changing one instance's list
    /// leaves the others untouched.
    /// </summary>
    public List<int> EnabledModes { get; set; } = new() { 1, 2, 3 };
    public bool AutoInvoiceOnClose { get; set; } = false;
    public bool AutoFixBaseValuesOnClose { get; set; } = false;
    public bool ShowPackaging { get; set; } = true;
    public bool ShowCloseColumn { get; set; } = true;
    /// <summary>
    /// The same enum is nullable on the shipper DTOs, but here it always has a value, which is
    /// Consignment by default.
    /// </summary>
    public ContractType DefaultContractType { get; set; } = ContractType.Consignment;
    public bool AllowTemporaryShipper { get; set; } = true;
    public bool ShowDriverArrivalPrintButton { get; set; } = true;
    public bool UseModalForProductSelection { get; set; } = true;
    public int InventoryWarningThreshold { get; set; } = 5;

    public bool ShowGradingColumn { get; set; } = true;

    public string FreightAccountingStrategy { get; set; } = "SimpleShipperFreight";

    public decimal WeightTolerancePercentage { get; set; } = 5.0m;
    public int MinVehiclesForPrediction { get; set; } = 5;
    public int CodeDigits { get; set; } = 2;
    /// <summary>
    /// It is held as decimal, so the default 10000 and any arithmetic done with it avoid binary
    /// floating-point rounding.
    /// </summary>
    public decimal GradingPriceCoefficient { get; set; } = 10000m;

    public bool SendSmsOnGradingCompleted { get; set; } = true;

    public int DriverRepeatWarningHours { get; set; } = 12;
    public decimal AutoInvoiceDefaultPrice { get; set; } = 1000m;

    /// <summary>
    /// حداکثر تعداد ردیف‌های مجاز برای چاپ قیمت‌گذاری و تسویه - پیش‌فرض: ۵۰۰
    /// </summary>
    public int MaxPricingPrintRows { get; set; } = 500;
}
