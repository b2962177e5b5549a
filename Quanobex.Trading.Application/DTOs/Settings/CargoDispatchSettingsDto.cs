namespace Quanobex.Trading.Application.DTOs.Settings;

/// <summary>
/// Settings for dispatch manifests and their validity window.
/// </summary>
public class CargoDispatchSettingsDto
{
    /// <summary>درصد مجاز اختلاف وزن بارنامه با جمع وزن خالص کالاها (پیش‌فرض: ۵٪)</summary>
    public decimal WeightTolerancePercentage { get; set; } = 5.0m;

    /// <summary>زمان اعتبار بارنامه موقت بر حسب ساعت (پیش‌فرض: ۶ ساعت)</summary>
    public int TemporaryListValidityHours { get; set; } = 6;

    /// <summary>نمایش عنوان و تاریخ یخچال مبدأ در جزئیات بارنامه (پیش‌فرض فعال)</summary>
    public bool ShowTitleAndDateInDispatchItems { get; set; } = true;

    /// <summary>وزن پالت خالی برای محاسبه کسر کارتن و پالت (به کیلوگرم)</summary>
    public decimal EmptyPalletWeight { get; set; } = 15.0m;

    /// <summary>
    /// Number of digits in generated dispatch codes.
    /// </summary>
    public int CodeDigits { get; set; } = 2;


    /// <summary>فعال‌سازی ارسال خودکار پیامک پس از ثبت نهایی بارنامه</summary>
    public bool SendSmsOnFinalized { get; set; } = true;
}
