/*
 * Driver search criteria. Every property is nullable, so any can be left unset, and TrafficTypes
 * accepts several direction names at once.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Drivers;

public class DriverFilterDto : BaseFilterDto
{
    public string? Term { get; set; }
    public string? Mobile { get; set; }
    public string? NationalCode { get; set; }
    public string? PlateNumber { get; set; }
    public int? LegacyId { get; set; }
    public bool? IsIncompleteOnly { get; set; }
    
    // ✅ فیلتر چند گزینه‌ای جدید
    public List<string>? TrafficTypes { get; set; } // "Incoming" ,"Outgoing"
    /// <summary>
    /// Nullable, so it can stay unset rather than reading false.
    /// </summary>
    public bool? AllowFreightPayment { get; set; }
}
