/*
 * Links one product to a reception template, optionally limited to a single contract type.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

public class ReceptionTemplateItem : BaseEntity
{
    public int TemplateId { get; set; }
    public ReceptionTemplate Template { get; set; } = null!;

    // null = هر دو نوع قرارداد
    public ContractType? ContractType { get; set; }

    /// <summary>
    /// Required; each item names exactly one product.
    /// </summary>
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

}
