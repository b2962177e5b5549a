namespace Quanobex.Shared.Kernel.Exceptions;

/// <summary>
/// A business rule refused the request (400).
/// </summary>
public class BusinessRuleException(string message) : Exception(message)
{
}
