/*
 * Models an SMS thread with an optional title, a thread type and an archive flag. Through its
 * collections it holds the contacts who are members and the SMS messages in the thread.
 */
using Quanobex.Chat.Core.Enums;
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class SmsThread : BaseEntity
{
    public string? Title { get; set; }
    public SmsThreadType Type { get; set; }
    public bool IsArchived { get; set; }
    
    public ICollection<SmsThreadMember> Members { get; set; } = new List<SmsThreadMember>();
    public ICollection<SmsMessage> Messages { get; set; } = new List<SmsMessage>();
}
