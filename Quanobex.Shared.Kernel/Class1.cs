/*
 * Declares an empty public class with no members in this namespace.
 */
namespace Quanobex.Shared.Kernel;

public class Class1
{

}
