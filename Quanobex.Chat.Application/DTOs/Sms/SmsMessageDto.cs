/*
 * One SMS message of a thread, with its sender's display name and its delivery entries.
 */
namespace Quanobex.Chat.Application.DTOs.Sms;

public class SmsMessageDto
{
    public int Id { get; set; }
    public int ThreadId { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string SenderDisplayName { get; set; } = string.Empty;
    public List<SmsMessageDeliveryDto> Deliveries { get; set; } = new();
}
