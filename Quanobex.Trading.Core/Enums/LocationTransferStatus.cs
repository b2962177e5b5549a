namespace Quanobex.Trading.Core.Enums;

public enum LocationTransferStatus
{
    /// <summary>
    /// A transfer starts as a draft.
    /// </summary>
    Draft = 1,                  // پیش‌نویس
    Sent = 2,                   // ارسال شده (خروج از گنجینه مبدا)
    Received = 3,               // دریافت شده بطور کامل و مطابق تحویل (ورود به گنجینه مقصد)
    /// <summary>
    /// Received and ReceivedWithDiscrepancy both book the goods in at the destination; the second
    /// marks that sent and received amounts differ.
    /// </summary>
    ReceivedWithDiscrepancy = 4,// دریافت شده با مغایرت (ورود به گنجینه مقصد با وضعیت مغایرت)
    Canceled = 5                // لغو و ابطال
}
