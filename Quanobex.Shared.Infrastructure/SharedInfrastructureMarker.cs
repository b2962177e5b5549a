/*
 * Declares an empty public class that has no members or behaviour.
 */
namespace Quanobex.Shared.Infrastructure;
public class SharedInfrastructureMarker { }
