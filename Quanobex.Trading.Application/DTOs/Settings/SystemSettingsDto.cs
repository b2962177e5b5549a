/*
 * Holds system-wide options as plain properties whose initializers are their starting values.
 * These cover pricing and rounding, decimal places, grid behaviour, feature switches, the POS
 * service host and port, scale serial and WebSocket settings, load limits, print texts and widths,
 * and validity windows in hours. The collections start empty, not null.
 */
using Quanobex.Trading.Core.Enums;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Settings;

public class SystemSettingsDto
{
    // قیمت گذاری
    public PricingMode PricingMode { get; set; } = PricingMode.Manual;
    public decimal AmountRoundingStep { get; set; } = 1000;
    /// <summary>
    /// This field has no initializer, so it starts at 0 like any int, and QuantityDecimalPlaces
    /// does the same.
    /// </summary>
    public int WeightDecimalPlaces { get; set; }
    public int QuantityDecimalPlaces { get; set; }
    public string GridEnterBehavior { get; set; } = "NextField";

    public bool EnableMultiLocationUi { get; set; } = false;

    public bool EnableMessengerIntegration { get; set; } = false;

    public bool EnableLocalScaleUsbConnection { get; set; } = false;


    // ========================================
    // 🚀 تنظیمات پوز و صندوق
    // ========================================
    public string PosServiceIp { get; set; } = "127.0.0.1";
    public int PosServicePort { get; set; } = 8080;
    public string PosServiceHubName { get; set; } = "SSP1126HUB";
    public int DefaultPosId { get; set; } = 8;

    // ========================================
    // 🚀 تنظیمات تخصصی محک و وزن هویت
    // ========================================
    public List<string> ScaleComPorts { get; set; } = new();
    public int ScaleBaudRate { get; set; } = 9600;
    public int ScaleStableSeconds { get; set; } = 1;

    // پورت WebSocket محک که متصل به میکروسرویس C# هست
    public string ScaleWsIp { get; set; } = "localhost";
    /// <summary>
    /// This defaults to port 9090, which differs from the POS default of 8080, so both defaults can
    /// be used on one host.
    /// </summary>
    public int ScaleWsPort { get; set; } = 9090;

    public int PricingMultiplierExponent { get; set; } = 4;

    public bool ConfirmGridRowDeletion { get; set; } = true;

    public bool DefaultDateFilterToToday { get; set; } = true;

    public decimal MaximumLoadStorage { get; set; } = 2200;
    /// <summary>
    /// DangerPercent starts at 110, above WarningPercent's 80, so the danger level lies past 100
    /// percent.
    /// </summary>
    public decimal DangerPercent { get; set; } = 110;
    public decimal WarningPercent { get; set; } = 80;

    public int DefaultDays { get; set; } = 80;
    public string PrintFooterText { get; set; } = "نشانی: شهر نمونه - خیابان نمونه - پلاک ۱\nتلفن: ۰۲۱۰۰۰۰۰۰۰۰";

    public string PrintHeaderTitle { get; set; } = "محصولات گلخانه‌ای نمونه";

    // 80: 80 میلی‌متر (استاندارد), 72: 72 میلی‌متر (فضای کوچک)
    public int ThermalPrinterWidth { get; set; } = 72;

    public bool EnableAdvanceContract { get; set; } = false;

    /// <summary>
    /// This starts as an empty dictionary, so a new instance needs no null check before lookups.
    /// </summary>
    public Dictionary<string, string> ScaleColors { get; set; } = new();

    public bool EnableFreightPayment { get; set; } = false;

    public int DocumentEditGraceHours { get; set; } = 24;

    public int PrintSessionValidityHours { get; set; } = 48;
}
