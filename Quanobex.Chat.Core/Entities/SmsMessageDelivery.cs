/*
 * Records one attempt to deliver an SMS message to one contact. It stores the mobile number that
 * was targeted, whether the send succeeded, and an optional error text.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class SmsMessageDelivery : BaseEntity
{
    public int SmsMessageId { get; set; }
    public SmsMessage Message { get; set; } = null!;

    public int ChatContactId { get; set; }
    public ChatContact Contact { get; set; } = null!;

    public string TargetMobileNumber { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
