/*
 * One grading row per cargo item and shipper. Score and note stay null until set, and
 * SelectedValues starts empty.
 */
namespace Quanobex.Trading.Application.DTOs.Grading;

public class GradingShipperRowDto
{
    public int CargoItemId { get; set; }
    public int ShipperId { get; set; }
    public string ShipperName { get; set; } = string.Empty;
    public string ShipperMobile { get; set; } = string.Empty;
    public decimal? Score { get; set; }
    public string? Note { get; set; }
    // مقادیر انتخاب شده برای هر پارامتر: ParameterId -> GradeValue
    public Dictionary<int, decimal> SelectedValues { get; set; } = new();
}
