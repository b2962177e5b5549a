namespace Quanobex.Trading.Application.DTOs.Inventory;

/// <summary>
/// Values start at 1, so a default (zero) value matches no mode and must be treated as unset.
/// </summary>
public enum PriceApplyMode
{
    NewInvoicesOnly = 1,          // فقط فاکتورهای جدید
    /// <summary>
    /// Overwrites the price on every invoice, including ones that already have a price.
    /// </summary>
    AllInvoices = 2,              // بازنویسی روی همه (حتی قیمت‌گذاری‌شده)
    ExistingWithoutPriceAndNew = 3 // فقط فاکتورهای بدون قیمت + جدید
}
