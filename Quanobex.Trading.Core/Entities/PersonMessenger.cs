using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// پیام رسان فرد (PersonMessenger / MojudiAshkhasPMessenger)
/// </summary>
public class PersonMessenger : BaseEntity
{
    /// <summary>
    /// Owning person; each person can have several messenger links.
    /// </summary>
    public int PersonId { get; set; }
    public Person Person { get; set; } = null!;

    /// <summary>
    /// Stored as free text, so the spelling of each provider name must match wherever it is
    /// compared.
    /// </summary>
    public string Provider { get; set; } = string.Empty; // Telegram, Eitaa, Bale
    public string ChatId   { get; set; } = string.Empty;
    public string? Username { get; set; } // نام کاربری تلگرامی یا ایتایی
    public string? FirstName { get; set; } // نام تلگرامی یا ایتایی 

    /// <summary>
    /// Like bank accounts, nothing here limits a person to one default messenger.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
