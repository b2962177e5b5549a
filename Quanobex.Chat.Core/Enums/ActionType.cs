/*
 * Names the add and remove actions for tags and follow-ups, with fixed values 0 to 3.
 */
namespace Quanobex.Chat.Core.Enums;

public enum ActionType
{
    TagAdded = 0,
    TagRemoved = 1,
    FollowUpAdded = 2,
    FollowUpRemoved = 3
}
