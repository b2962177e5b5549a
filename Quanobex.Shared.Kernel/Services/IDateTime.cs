/*
 * Supplies the current time through an injectable interface.
 */
namespace Quanobex.Shared.Kernel.Services;

public interface IDateTime
{
    DateTime Now { get; }
}
