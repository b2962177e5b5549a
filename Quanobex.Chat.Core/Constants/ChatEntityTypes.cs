/*
 * Holds a string constant naming an entity type, whose value equals its own name.
 */
namespace Quanobex.Chat.Core.Constants;

public static class ChatEntityTypes
{
    public const string AccountBalanceReport = "AccountBalanceReport";
}
