namespace Quanobex.Trading.Application.DTOs;

/// <summary>
/// One record awaiting sync, identified by EntityId together with EntityType, since ids can repeat
/// across types.
/// </summary>
public class PendingSyncRecordDto
{
    public int EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty; // "Receipt", "Invoice", "WarehouseIssue" , "LocationTransfer"
    public string DocumentCode { get; set; } = string.Empty;
    public string CustomerOrShipperName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    // فیلدهای جدید: به صورت Nullable تا اگر هنوز خطایی ثبت نشده، خالی باشند
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stays null, like ErrorMessage, until a sync attempt has failed at least once.
    /// </summary>
    public DateTime? LastErrorTime { get; set; }
}
