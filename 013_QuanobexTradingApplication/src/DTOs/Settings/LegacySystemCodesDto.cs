namespace Quanobex.Trading.Application.DTOs.Settings;

/// <summary>
/// مدل عمومی اشخاص، کالاها و انبارهای قدیمی
/// </summary>
public class LegacySystemCodeItemDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// مجموعه کدهای قدیمی حساب‌های سیستمی
/// </summary>
public class LegacySystemCodesDto
{
    /// <summary>
    /// CashSales and DailySales share Id 12, so that code cannot tell these two apart.
    /// </summary>
    public LegacySystemCodeItemDto CashSales { get; set; } = new() { Id = 12, Title = "مشتریان متفرقه" };
    public LegacySystemCodeItemDto DailySales { get; set; } = new() { Id = 12, Title = "فروش روزانه" };
    public LegacySystemCodeItemDto DeductionsAccount { get; set; } = new() { Id = 13, Title = "کسورات و اضافات صندوق" };
    public LegacySystemCodeItemDto CashAccount { get; set; } = new() { Id = 5, Title = "صندوق" };
    public LegacySystemCodeItemDto StoreAccount { get; set; } = new() { Id = 8, Title = "حساب فروشگاه" };
    public LegacySystemCodeItemDto TransferPerson { get; set; } = new() { Id = 11, Title = "واریز و برداشت" };
    public LegacySystemCodeItemDto WorkerAccount { get; set; } = new() { Id = 14, Title = "کارگري" };
    public LegacySystemCodeItemDto DiscountAccount { get; set; } = new() { Id = 2, Title = "تخفیفات" };
    public LegacySystemCodeItemDto UnloadingAccount { get; set; } = new() { Id = 31, Title = "تخليه بار" };
    /// <summary>
    /// Negative id kept as is for the old system's freight account.
    /// </summary>
    public LegacySystemCodeItemDto DriverAccount { get; set; } = new() { Id = -5, Title = "كرايه و هزينه بار" };
    public LegacySystemCodeItemDto CompletedPerson { get; set; } = new() { Id = 91, Title = "تکميل شد" };
}
