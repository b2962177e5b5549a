using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// دیتیل ناوگردانی و ردیابی تحویل/دریافت (LocationTransferDetail)
/// </summary>
public class LocationTransferItem : BaseEntity
{
    // FK به هدر انتقال
    public int TransferId { get; set; }
    /// <summary>
    /// The parent transfer; every item belongs to exactly one transfer header.
    /// </summary>
    public LocationTransfer Transfer { get; set; } = null!;

    // FK به کالای فرستاده شده (کاردکس اصلی)
    public int CargoItemId { get; set; }
    public CargoItem CargoItem { get; set; } = null!;

    // کمیت و وزن تحویل شده
    public decimal SentQuantity { get; set; }
    /// <summary>
    /// Sent quantity and weight are stored separately, so either can be compared with the received
    /// value.
    /// </summary>
    public decimal SentWeight { get; set; }

    // کمیت و وزن دریافت شده (تعهدنامه هوشمند - نال تا لحظه دریافت)
    public decimal? ReceivedQuantity { get; set; }
    /// <summary>
    /// Null means nothing has been received yet; zero means a receipt was recorded with nothing
    /// received.
    /// </summary>
    public decimal? ReceivedWeight { get; set; }

    // FK کالای مقصد وارداتی
    public int? NewCargoItemId { get; set; }
    /// <summary>
    /// Null until the goods are booked in as a cargo item at the destination.
    /// </summary>
    public CargoItem? NewCargoItem { get; set; }

    // ردیابی لاگ بسته بندی
    public string? TrackingLog { get; set; }
}
