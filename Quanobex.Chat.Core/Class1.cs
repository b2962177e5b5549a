/*
 * Declares an empty public class with no members, state or behavior.
 */
namespace Quanobex.Chat.Core;

public class Class1
{
}
