/*
 * Declares an empty public class that has no members.
 */
namespace Quanobex.Identity.Application;

public class ApplicationRoot
{
}
