/*
 * Declares an empty class with no members in the module namespace.
 */
namespace Quanobex.Identity.Module
{
    public class ModuleStub
    {
    }
}
