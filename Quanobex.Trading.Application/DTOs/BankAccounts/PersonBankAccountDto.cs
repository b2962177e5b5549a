using Quanobex.Shared.Application.DTOs;


namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// مدل فیلترینگ اختصاصی حساب‌های بانکی اشخاص که از BaseFilterDto ارث‌بری می‌کند
/// </summary>
public class PersonBankAccountFilterDto : BaseFilterDto
{
    /// <summary>
    /// Non-nullable, so every search must target a specific person.
    /// </summary>
    public int PersonId { get; set; }
    public string? Term { get; set; } // جستجو در عنوان، شماره حساب، کارت یا شبا
}

public class PersonBankAccountDto : BankAccountDto
{
    public bool IsDefault { get; set; }
}
