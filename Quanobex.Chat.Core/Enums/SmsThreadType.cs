/*
 * Numbers SMS thread kinds from 1, so a default value of 0 matches none of the named values.
 */
namespace Quanobex.Chat.Core.Enums;

public enum SmsThreadType
{
    Single = 1,
    Group = 2,
    Channel = 3
}
