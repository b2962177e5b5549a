/*
 * Plain data for one messenger link of a person, with default and active flags.
 */
namespace Quanobex.Trading.Application.DTOs.Messengers;

/// <summary>
/// A person's messenger link (Telegram, Eitaa, Bale).
/// </summary>
public class PersonMessengerDto
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    /// <summary>
    /// MessengerService matches provider names without regard to case.
    /// </summary>
    public string Provider { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? FirstName { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
}
