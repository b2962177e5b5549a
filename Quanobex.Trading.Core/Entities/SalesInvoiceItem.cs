/*
 * One weighed line of a sales invoice: product, optional cargo item, quantity and weights, price
 * and line total, scale details, and an optional link to another invoice.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// ردیف فاکتور فروش (توزین)
/// </summary>
public class SalesInvoiceItem : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;

    /// <summary>
    /// Nullable, unlike ProductId, so a line can exist without a cargo item.
    /// </summary>
    public int? CargoItemId { get; set; }
    public CargoItem? CargoItem { get; set; }

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    // کمیت و وزن
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// This flag is stored alongside both NetWeight and GrossWeight.
    /// </summary>
    public bool IsNetWeight { get; set; }
    public decimal NetWeight { get; set; }
    public decimal GrossWeight { get; set; }

    public decimal Price { get; set; }
    public decimal LineTotal { get; set; }

    public string? Comment { get; set; }
    public string? TrackingLog { get; set; }
    public string? PriceTrackingLog { get; set; }

    // باسکول
    public string? ScaleId { get; set; }
    public string? ScaleNumber { get; set; }
    public DateTime? WeighingTime { get; set; }

    public int? LegacyMizanId { get; set; } // Mizan.Id

    // فاکتور اصلی
    public int? OriginalInvoiceId { get; set; }
    /// <summary>
    /// Second reference to SalesInvoice besides SalesInvoiceId, pointing at the same entity type.
    /// </summary>
    public SalesInvoice? OriginalInvoice { get; set; }
}
