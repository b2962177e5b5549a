/*
 * Score and optional note to record for one cargo item.
 */
namespace Quanobex.Trading.Application.DTOs.Grading;
public class CargoItemGradingDto
{
    public int CargoItemId { get; set; }
    public decimal Score { get; set; }
    public string? Note { get; set; }
}
