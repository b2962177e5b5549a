/*
 * Declares an empty public class that has no members or behavior.
 */
namespace Quanobex.Identity.Infrastructure;
public class Class1 { }
