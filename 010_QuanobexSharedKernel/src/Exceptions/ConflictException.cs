namespace Quanobex.Shared.Kernel.Exceptions;

/// <summary>
/// The request conflicts with the stored state (409).
/// </summary>
public class ConflictException(string title, string message) : Exception(message)
{
    public string Title { get; } = title;
}
