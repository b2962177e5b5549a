/*
 * Declares a public class with no members in the module namespace.
 */
namespace Quanobex.Storage.Module;

public class EmptyModuleClass
{

}
