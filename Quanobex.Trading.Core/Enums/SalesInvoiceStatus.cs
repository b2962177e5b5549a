namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم PishF.FactorStatus (کدهای 0-6) با اضافه NoWeight
/// </summary>
public enum SalesInvoiceStatus
{
    /// <summary>
    /// Draft and Saved both map to legacy status 0; Saved keeps the weights but the invoice is not
    /// yet permanent.
    /// </summary>
    Draft = 1,         // پیش‌نویس وزن - status 0
    Saved = 2,         // ثبت موقت وزن - status 0 (وزن‌ها save شدن ولی فاکتور دائمی نشده)
    Credit = 3,        // چسبیده - status 1
    PartiallyPaid = 4, // پرداخت ناقص - status 2
    Settled = 5,       // تسویه شده - status 3
    Canceled = 6,      // باطل شده - status 4
    NeedsReview = 7,   // نیاز به کنترل - status 5 (پس از ذخیره و خروج)
    NoPrice = 8,       // مظنه نخورده - status 6
    /// <summary>
    /// Overpaid maps to legacy status 8; legacy status 7 has no matching value.
    /// </summary>
    Overpaid = 9,      // مازاد - status 8
    /// <summary>
    /// A new status with no legacy code.
    /// </summary>
    NoWeight = 10      // فاکتور بدون وزن - مخصوص بانکی (public-only)
}
