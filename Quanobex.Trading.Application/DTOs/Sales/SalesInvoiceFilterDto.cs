using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// A null field means no filter on that field.
/// </summary>
public class SalesInvoiceFilterDto : BaseFilterDto
{
    public string? InvoiceCode { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerTerm { get; set; }

    /// <summary>
    /// Holds SalesInvoiceStatus values as plain integers; null or empty means every status.
    /// </summary>
    public List<int>? Statuses { get; set; }

    /// <summary>
    /// When true, returns only invoices that have a credit payment (cr_amount > 0) or invoices with zero payments.
    /// When false, returns only invoices that have no credit payment (cr_amount == 0).
    /// When null, returns all.
    /// </summary>
    public bool? IsCreditOnly { get; set; }

    // Date Range Filter (CreatedAt)
    public DateTime? DateFrom { get; set; }
    /// <summary>
    /// Applies to CreatedAt only; FinalizedAtFrom and FinalizedAtTo filter the finalization time.
    /// </summary>
    public DateTime? DateTo { get; set; }

    // Finalized Date Range Filter
    public DateTime? FinalizedAtFrom { get; set; }
    public DateTime? FinalizedAtTo { get; set; }

    // --- Advanced Filters ---
    
    public string? Note { get; set; }
    
    // FinalAmount > From
    // FinalAmount < To
    public decimal? FinalAmountFrom { get; set; }
    /// <summary>
    /// Per the comment above, both bounds are strict, so an amount equal to a bound is left out.
    /// </summary>
    public decimal? FinalAmountTo { get; set; }
}
