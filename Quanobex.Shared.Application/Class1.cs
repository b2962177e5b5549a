/*
 * Declares an empty public class with no members or behavior.
 */
namespace Quanobex.Shared.Application;

public class Class1
{

}
