/*
 * Holds one record of a cargo item being consumed by a sale or a dispatch: the customer and
 * document it went to, its date, and the quantity, weight, price and amount.
 */
namespace Quanobex.Trading.Application.DTOs.Inventory;

/// <summary>
/// One consumption of a cargo item ("Sales" or "Dispatch").
/// </summary>
public class CargoConsumptionDto
{
    public string Type { get; set; } = string.Empty;
    public int CustomerLegacyId { get; set; }
    public int DocumentId { get; set; }
    public string? DocumentCode { get; set; }
    public DateTime Date { get; set; }
    public string? CustomerName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    public decimal Price { get; set; }
    public decimal Amount { get; set; }
}
