using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Templates;

/// <summary>
/// One product line of a reception template.
/// </summary>
public class ReceptionTemplateItemDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public ContractType? ContractType { get; set; }
}
