/*
 * Declares an empty public class with no members in this namespace.
 */
namespace Quanobex.Storage.Infrastructure;

public class Class1;
