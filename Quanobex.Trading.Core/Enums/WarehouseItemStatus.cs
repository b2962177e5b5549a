namespace Quanobex.Trading.Core.Enums;

public enum WarehouseItemStatus
{
    /// <summary>
    /// Shows whether the item is in the warehouse or has been handed to a contractor.
    /// </summary>
    InWarehouse = 1,     // داخل انبار
    WithVendor = 2,      // داده شده به پیمانکار
    Unknown = 0          // نامشخص (مقدار ثبت نشده)
}
