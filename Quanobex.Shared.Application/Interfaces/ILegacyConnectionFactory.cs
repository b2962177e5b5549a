namespace Quanobex.Shared.Application.Interfaces;

/// <summary>
/// فاکتوری برای ساخت پویای رشته اتصال دیتابیس سال مالی سیستم لگسی (الگوی x2000)
/// </summary>
public interface ILegacyConnectionFactory
{
    /// <summary>
    /// کشف خودکار و برگشت رشته اتصال آخرین دیتابیس مالی (Meydan_X)
    /// </summary>
    string GetLatestDatabaseConnection();

    /// <summary>
    /// برگشت رشته اتصال پایه بدون نام دیتابیس مالی
    /// </summary>
    string GetBaseConnection();
}
