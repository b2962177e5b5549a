/*
 * Joins one SmsThread to one ChatContact through their integer ids, with one row for each
 * membership.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class SmsThreadMember : BaseEntity
{
    public int SmsThreadId { get; set; }
    public SmsThread Thread { get; set; } = null!;
    
    public int ChatContactId { get; set; }
    public ChatContact Contact { get; set; } = null!;
}
