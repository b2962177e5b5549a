/*
 * One SMS message of a thread, with an optional sender and the delivery rows that ChatDbContext
 * ties to it through SmsMessageId.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class SmsMessage : BaseEntity
{
    public int SmsThreadId { get; set; }
    public SmsThread Thread { get; set; } = null!;
    public string Content { get; set; } = string.Empty;
    public string? SenderUserId { get; set; }
    public ChatUser? Sender { get; set; }
    public ICollection<SmsMessageDelivery> Deliveries { get; set; } = new List<SmsMessageDelivery>();
}
