using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// پیش‌فاکتور/سند خروج از انبار (PishFactor140x نسل قدیم)
/// نسخه Standalone: SalesCustomerNationalCode که City = "-2" (امزاج/کالا تحویل خوب)
/// </summary>
public class WarehouseIssue : BaseDocumentEntity
{
    /// <summary>
    /// Issue code; empty until assigned.
    /// </summary>
    public string IssueCode { get; set; } = string.Empty;  // BarcodePishF

    // نسل قدیم: PishFactor140x.Id
    public int? LegacyPardarId { get; set; }

    // FK کالای پاییزه مورد استفاده نسل قدیم FexMojudiAshkyasTitle
    public int SourceId { get; set; }
    /// <summary>
    /// SourceId is not nullable, but the navigation can be null when it is not loaded.
    /// </summary>
    public ShipperSource? Source { get; set; }

    // اطلاعات گیرنده 
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverMobile { get; set; } = string.Empty;
    public string? ReceiverNationalCode { get; set; } // جایگزینی: در نسل قدیم فیلد با نام SalesCustomerNationalCode 
    /// <summary>
    /// Defaults to the current Tehran time when the entity is created, not when it is saved.
    /// </summary>
    public DateTime PreInvoiceDate {get;set;} = TrueAppTime.TehranTime;

    // کتابچه قرارداد پیشین تحویل 
    public int? AdvanceContractId { get; set; }

    // آیا چاپ رسید شده؟
    public int PrintCount { get; set; } = 0;

    public ICollection<WarehouseIssueItem> Items { get; set; } = new List<WarehouseIssueItem>();

    // مسیر فایل‌های اسکن شده
    public List<string> DocumentUrls { get; set; } = new();
}
