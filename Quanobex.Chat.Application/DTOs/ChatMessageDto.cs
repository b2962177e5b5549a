/*
 * Carries one chat message to the client: sender names, content, an optional reply target and
 * attachment, the message type, a linked entity id, and read state with the list of viewers.
 */
using System;
using System.Collections.Generic;

namespace Quanobex.Chat.Application.DTOs
{
    public class ChatMessageDto
    {
    public int Id { get; set; }
    public int ConversationId { get; set; }
    
    public string SenderDisplayName { get; set; } = string.Empty;
    public string SenderUsername { get; set; } = string.Empty;
    
    public string Content { get; set; } = string.Empty;
    public int? ReplyToId { get; set; }
    
    public DateTime CreatedAt { get; set; } 

    public bool IsMe { get; set; } 
    
    public Chat.Core.Enums.ChatMessageType Type { get; set; }
    public string? AttachmentUrl { get; set; }
    public string EntityId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a new message counts as sent unless this is set to false.
    /// </summary>
    public bool IsSent { get; set; } = true;
    public bool IsReadByAnyone { get; set; }
    public List<ChatMessageViewerDto> ReadBy { get; set; } = new();
}
}
