/*
 * Maps legacy system account codes to and from JSON. Each of the eleven properties of
 * LegacySystemCodesDto holds a LegacySystemCodeItemDto, and its initializer supplies a default Id
 * and title. Every property carries a JsonPropertyName, so the JSON keys differ from the C# names.
 * A C# property can be renamed without touching JSON written earlier, but editing an attribute
 * string leaves older stored keys unmatched, so those values fall back to their defaults.
 */
using System.Text.Json.Serialization;

namespace Quanobex.Trading.Application.DTOs.Settings;

/// <summary>
/// مدل عمومی اشخاص، کالاها و انبارهای قدیمی
/// </summary>
public class LegacySystemCodeItemDto
{
    /// <summary>
    /// Id is read and written under the JSON key Code, so a payload that uses an Id key leaves this
    /// value at its default.
    /// </summary>
    [JsonPropertyName("Code")]
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// مجموعه کدهای قدیمی حساب‌های سیستمی
/// </summary>
public class LegacySystemCodesDto
{
    /// <summary>
    /// The defaults give CashSales and DailySales the same Id 12; the seeded setting gives DailySales 34.
    /// </summary>
    [JsonPropertyName("ForoshNaghdi")]
    public LegacySystemCodeItemDto CashSales { get; set; } = new() { Id = 12, Title = "مشتریان متفرقه" };
    [JsonPropertyName("FroushRoozaneh")]
    public LegacySystemCodeItemDto DailySales { get; set; } = new() { Id = 12, Title = "فروش روزانه" };
    [JsonPropertyName("KosourSandogh")]
    public LegacySystemCodeItemDto DeductionsAccount { get; set; } = new() { Id = 13, Title = "کسورات و اضافات صندوق" };
    [JsonPropertyName("SandoghHojreh")]
    public LegacySystemCodeItemDto CashAccount { get; set; } = new() { Id = 5, Title = "صندوق" };
    [JsonPropertyName("HesabHojreh")]
    public LegacySystemCodeItemDto StoreAccount { get; set; } = new() { Id = 8, Title = "حساب فروشگاه" };
    [JsonPropertyName("VaradBardasht")]
    public LegacySystemCodeItemDto TransferPerson { get; set; } = new() { Id = 11, Title = "واریز و برداشت" };
    [JsonPropertyName("Kargari")]
    public LegacySystemCodeItemDto WorkerAccount { get; set; } = new() { Id = 14, Title = "کارگري" };
    [JsonPropertyName("Takhfifat")]
    public LegacySystemCodeItemDto DiscountAccount { get; set; } = new() { Id = 2, Title = "تخفیفات" };
    [JsonPropertyName("TakhlieBar")]
    public LegacySystemCodeItemDto UnloadingAccount { get; set; } = new() { Id = 31, Title = "تخليه بار" };
    /// <summary>
    /// The default Id is -5, which is the only negative default among these codes.
    /// </summary>
    [JsonPropertyName("SaleBac")]
    public LegacySystemCodeItemDto DriverAccount { get; set; } = new() { Id = -5, Title = "كرايه و هزينه بار" };
    [JsonPropertyName("Takmil")]
    public LegacySystemCodeItemDto CompletedPerson { get; set; } = new() { Id = 91, Title = "تکميل شد" };
}
