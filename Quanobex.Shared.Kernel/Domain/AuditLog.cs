namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// Named by the Trading context only as a table; no member is read or written anywhere.
/// </summary>
public class AuditLog : BaseEntity
{
}
