/*
 * Binds the conversation id and the member id from route segments named conversationId and
 * memberId, which together pick one group member.
 */
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class GroupMemberActionDto
    {
        [FromRoute(Name = "conversationId")]
        public int ConversationId { get; set; }
        [FromRoute(Name = "memberId")]
        public string MemberId { get; set; }
    }
}
