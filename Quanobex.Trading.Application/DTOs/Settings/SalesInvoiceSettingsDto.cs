namespace Quanobex.Trading.Application.DTOs.Settings;

/// <summary>
/// تنظیمات و رفتار عمومی فاکتور فروش و قاعده توزین انبار تخلیه
/// </summary>
public class SalesInvoiceSettingsDto
{
    // --- دیفالت‌ها و چینش ---
    public bool DefaultSearchAllPersons { get; set; } = false;
    public bool ShowSearchAllPersonsToggle { get; set; } = true;
    public bool ShowDefaultScaleSelect { get; set; } = true;
    public bool ShowNetWeightColumn { get; set; } = true;
    public bool SeparateGrossWeightColumn { get; set; } = true;
    public bool ShowGrossWeight { get; set; } = true;

    // --- منطق عملکرد گلخانه ---
    public bool UseModalForInventorySelection { get; set; } = false;
    public bool UseModalForProductSelection { get; set; } = false;
    public bool EnableRealTimeInventoryReservation { get; set; } = false;

    // --- پرداخت و POS ---
    public bool DirectPosPayment { get; set; } = false;
    /// <summary>
    /// Input mode is a numeric code; 1 is the default.
    /// </summary>
    public int InvoiceItemInputMode { get; set; } = 1;

    // --- ظاهر و ساختار پیش‌نمایش ---
    public string DefaultLayoutMode { get; set; } = "card";
    public int MaxCardsPerRow { get; set; } = 2;
    public string ScalesListPosition { get; set; } = "top";

    // --- موجودی و قوانین تخلیه ---
    public bool AllowNegativeInventory { get; set; } = true;
    public bool AllowDuplicateCargoInSingleSale { get; set; } = false;
    public int DraftInvoiceValidityHours { get; set; } = 12;
    public bool ShowRowNumberColumn { get; set; } = true;
    public bool ShowCommentColumn { get; set; } = true;
    public decimal WeightTolerancePercentage { get; set; } = 5.0m;

    /// <summary>
    /// حداکثر تعداد قلم کالا، برای فاکتورهای با مشتری ناشناس (پیش‌فرض: ۱)
    /// </summary>
    public int MaxItemsForWalkInCustomer { get; set; } = 1;
    /// <summary>
    /// Sales invoices use 4 code digits where other modules use 2.
    /// </summary>
    public int CodeDigits { get; set; } = 4;

    /// <summary>
    /// نمایش موجودی مشتری در پیش‌نمایش چاپ
    /// </summary>
    public bool ShowCustomerBalanceInPrint { get; set; } = true;

    public bool EnableDeductionsHandling { get; set; } = false;
}
