/*
 * Full invoice view that inherits every create or update field. It adds identity, location, code,
 * customer name, amount totals, timestamps, and settlement and deductions flags.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class SalesInvoiceDetailDto : CreateUpdateSalesInvoiceDto
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string? InvoiceCode { get; set; }
    public string? CustomerName { get; set; }
    
    public bool IsSystemInvoice { get; set; }
    /// <summary>
    /// Separate total and final amounts, followed by cash, POS and credit breakdowns.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal FinalAmount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal PosAmount { get; set; }
    public decimal CreditAmount { get; set; }

    // Timestamps
    public DateTime CreatedAt { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public DateTime? FinalizedAt { get; set; }
    
    // Settlement tracking
    public bool HasSettledItems { get; set; }
    
    // Deductions invoice flag
    public bool IsDeductionsInvoice { get; set; }
}
