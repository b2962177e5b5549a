namespace Quanobex.Trading.Core.Enums;

public enum FreightPaymentRequestStatus
{
    New = 1, // شروع
    Submitted = 2, // ارائه درخواست پرداخت
    /// <summary>
    /// Approved closes the payment, while ApprovedWithoutPayment (6) leaves it open.
    /// </summary>
    Approved = 3, // تایید با پرداخت (پرداخت بسته شود)
    Paid = 4, // پرداخت شده
    Canceled = 5, //انصراف
    ApprovedWithoutPayment = 6 //تایید بدون پرداخت (پرداخت بسته نشود)
}
