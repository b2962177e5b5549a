namespace Quanobex.Shared.Application.Constants;

/// <summary>
/// رخدادهای ارتباط همزمان SignalR بین سرور اصلی و کلاینت‌ها
/// </summary>
public static class SignalREvents
{
    /// <summary>رخداد به‌روزرسانی لوکال‌کَش اطلاعات مرجع (مانند کالا، مشتری و حجره)</summary>
    public const string LookupDataChanged = "LookupDataChanged";

    /// <summary>رخداد به‌روزرسانی موجودی انبار و حجرات</summary>
    public const string InventoryUpdated = "InventoryUpdated";

    /// <summary>رخداد ارسال اعلان سیستمی وضعیت</summary>
    public const string SystemEvent = "SystemEvent";

    /// <summary>خوانش لحظه‌ای وزن دریافتی از ترازوی اتصالی Pi</summary>
    public const string ScaleWeightReceived = "ScaleWeightReceived";

    /// <summary>شروع روند همگام‌سازی تقویم مالی از سرور لگسی</summary>
    public const string TradingSyncStarted = "TradingSyncStarted";

    /// <summary>پایان موفق روند همگام‌سازی تقویم مالی</summary>
    public const string TradingSyncCompleted = "TradingSyncCompleted";

    /// <summary>بروز خطا در روند همگام‌سازی تقویم مالی</summary>
    public const string TradingSyncError = "TradingSyncError";

    // رخدادهای ارتباطی پیامک ناظر
    public const string MessengerConnected = "MessengerConnected";
    /// <summary>
    /// Renaming any of these breaks clients listening for the old name.
    /// </summary>
    public const string ReceiveMessage = "ReceiveMessage";
    public const string MessageNotification = "MessageNotification";
    public const string MessagesRead = "MessagesRead";
    public const string AddedToGroup = "AddedToGroup";
    public const string MemberJoined = "MemberJoined";
    public const string RemovedFromGroup = "RemovedFromGroup";
    public const string MemberLeft = "MemberLeft";
    public const string SyncFinished = "SyncFinished";

    public const string SmsThreadUpdated = "SmsThreadUpdated";
    public const string SmsMessageReceived = "SmsMessageReceived";
    public const string SmsMessageStatusUpdated = "SmsMessageStatusUpdated";
    public const string SmsThreadDeleted = "SmsThreadDeleted";
    public const string SmsMessageDeleted = "SmsMessageDeleted";

    // رخدادهای حجره‌دار مجازی (InvoiceViewing)
    public const string InvoiceViewing = "InvoiceViewing";
    public const string InvoiceViewingReply = "InvoiceViewingReply";
}
