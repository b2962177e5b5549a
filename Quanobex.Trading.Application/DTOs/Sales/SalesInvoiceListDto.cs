using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// The row shape for the invoice list, kept small on purpose.
/// </summary>
public class SalesInvoiceListDto
{
    // --- Basic Display ---
    public int Id { get; set; }
    public string InvoiceCode { get; set; } = string.Empty; 
    public string CustomerName { get; set; } = string.Empty;
    
    /// <summary>
    /// Participant's LegacyId. Use a parameterless POST lookup to fetch full details.
    /// </summary>
    public int CustomerLegacyId { get; set; }
    /// <summary>
    /// Can be null even though CustomerLegacyId always has a value.
    /// </summary>
    public int? CustomerPersonId { get; set; }
    
    /// <summary>
    /// Mobile numbers of the customer (pipe-delimited in parsed view)
    /// </summary>
    public string? CustomerMobile { get; set; }
    
    public bool IsSystemInvoice { get; set; }
    public SalesInvoiceStatus Status { get; set; }
    public decimal FinalAmount { get; set; }
    /// <summary>
    /// Needed so the list can show the credit part without loading the payments.
    /// </summary>
    public decimal CreditAmount { get; set; }
    
    public DateTime CreatedAt { get; set; }

    public string? Note { get; set; }

    // Settlement status
    public bool HasSettledItems { get; set; }

    public bool IsSingleSale { get; set; }
}
