namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// حساب بانکی اختصاصی شرکت و دستگاه‌های کارتخوان (Tafsilyhayeman)
/// </summary>
public class SystemBankAccount : BankAccount
{
    /// <summary>
    /// Marks that this account has a POS terminal.
    /// </summary>
    public bool HasPos { get; set; } // آیا در همین حساب پوز فعال داریم؟

    // در صورت داشتن دستگاه پوز
    public bool IsDefaultPos { get; set; } // پوز پیش‌فرض فروش
    public int? LegacyId { get; set; }

    // اتصال به دستگاه پوز
    public string? PosIp { get; set; }
    /// <summary>
    /// Terminal connection settings are all optional and are used only when a terminal exists.
    /// </summary>
    public int? PosPort { get; set; }
    public string? PosHubName { get; set; }
}
