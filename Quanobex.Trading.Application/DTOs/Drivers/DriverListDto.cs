/*
 * List row for a driver, with identity, contact, plate, an incompleteness flag, traffic direction
 * and freight payment flags.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class DriverListDto
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public int PersonId { get; set; }
    public string? NationalCode { get; set; }
    public string Mobile { get; set; } = string.Empty;
    public int LegacyId { get; set; }
    public string? PlateNumber { get; set; }
    public bool IsIncomplete { get; set; }
    
    // ✅ فیلدهای جدید
    public bool IsIncoming { get; set; }
    public bool IsOutgoing { get; set; }
    /// <summary>
    /// These are plain bools with no initializer, unlike CreateUpdateDriverDto, so a row that never
    /// sets them reads false.
    /// </summary>
    public bool AllowFreightPayment { get; set; }
}
