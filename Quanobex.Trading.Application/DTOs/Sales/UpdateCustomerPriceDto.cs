namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// DocumentType decides what Id points to, so the same Id can name different records.
/// </summary>
public class UpdateCustomerPriceDto
{
    public string DocumentType { get; set; } = string.Empty; // SalesInvoice, Deductions, InventoryProfile
    public int Id { get; set; } // The SalesInvoiceItem.Id (or CargoItemId for InventoryProfile)
    
    /// <summary>
    /// Defaults to true, so a request that only changes the comment must turn this off.
    /// </summary>
    public bool UpdatePrice { get; set; } = true;
    public decimal NewPrice { get; set; }
    
    public string? NewComment { get; set; }
    /// <summary>
    /// Defaults to false, so NewComment is ignored unless this is set.
    /// </summary>
    public bool UpdateComment { get; set; }
}
