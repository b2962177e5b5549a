namespace Quanobex.Shared.Kernel.Exceptions;

/// <summary>
/// The requested record does not exist (404).
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message) { }

    public NotFoundException(string entityName, object key) : base($"{entityName} ({key}) یافت نشد.") { }
}
