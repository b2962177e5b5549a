/*
 * Declares an empty public class with no members in this namespace.
 */
namespace Quanobex.Trading.Module;

public class Class1
{
}
