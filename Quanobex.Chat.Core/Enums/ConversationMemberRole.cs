/*
 * Gives member roles fixed values: Member 0, Admin 1, Owner 2. ConversationMember uses Member as
 * its default.
 */
namespace Quanobex.Chat.Core.Enums;

public enum ConversationMemberRole
{
    Member = 0,
    Admin = 1,
    Owner = 2
}
