namespace Quanobex.Trading.Core.Enums;

public enum CustomerType
{
    /// <summary>
    /// Values are stored as numbers; WalkIn is kept for old records.
    /// </summary>
    Field = 1,           // منسوب به مزرعه
    InPerson = 2,        // کارخانه/حضوری
    County = 3,          // شهرستان
    WalkIn = 4           // خرده (قدیمی)
}
