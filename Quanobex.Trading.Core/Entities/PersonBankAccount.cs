namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// حساب بانکی فرد (Mojudi.FexTafsilyBank نسل قدیم)
/// </summary>
public class PersonBankAccount : BankAccount
{
    /// <summary>
    /// Owning person; each person can have several accounts.
    /// </summary>
    public int PersonId { get; set; }
    public Person Person { get; set; } = null!;

    /// <summary>
    /// Nothing in the shown code keeps a person down to a single default account.
    /// </summary>
    public bool IsDefault { get; set; } = false; // برای تسویه پرداخت‌های آتی
}
