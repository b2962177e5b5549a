/*
 * Cargo inventory search criteria. Every property is nullable, so each can stay unset. Dates and
 * line totals come as From/To ranges, and contract types and statuses come as int lists. The
 * exclude and Has flags are nullable bools, so each can mean yes, no or unset.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Inventory;

public class CargoInventoryFilterDto : BaseFilterDto
{
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public DateTime? CargoDateFrom { get; set; }
    public DateTime? CargoDateTo { get; set; }
    public int? ProductId { get; set; }
    public int? ShipperId { get; set; }
    public string? ShipperNameTerm { get; set; }
    public string? Title { get; set; }
    public List<int>? ContractTypes { get; set; }
    public List<int>? Statuses { get; set; }
    public bool? ExcludeTransfers { get; set; }
    public bool? HasPrice { get; set; }
    public bool? HasPurchasePrice { get; set; }
    public decimal? LineTotalFrom { get; set; }
    public decimal? LineTotalTo { get; set; }
    public string? PrintSessionCode { get; set; }
}
