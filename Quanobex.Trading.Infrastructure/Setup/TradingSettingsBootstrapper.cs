using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Application.DTOs.Settings;


using Microsoft.EntityFrameworkCore;
namespace Quanobex.Trading.Infrastructure.Setup;

public class TradingSettingsBootstrapper : IHostedService
{
    private readonly IServiceProvider _serviceProvider;

    public TradingSettingsBootstrapper(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var dbContext = scope.ServiceProvider.GetRequiredService<TradingDbContext>();

        var defaultScaleColors = new Dictionary<string, string>
        {
            { "COM71", "#9c9c9c" },
            { "COM72", "#fb0000" },
            { "COM73", "#0d8528" },
            { "COM81", "#ed7807" },
            { "COM82", "#070000" },
            { "COM83", "#0e4ac8" }
        };

        var defaultProductReviewItems = @"1:کم رنگ بودن خیار(سبز پر رنگ نیست).
2:مات بودن خیار(براق نیست).
3:بی حال بودن و ترد نبودن.
4:گرد سفید رنگ روی خیار داشت.
5:ته کارتن سر کج داشت.
6:بار درجه 2 خراب ته کارتن بود.
7:سورت نبون خیار ها و درشت داشت بین خیار ها(یک دست نبود).
8:نوک سوزنی بودن خیار ها.
9:مشکل تریپس داشتن خیار.
10:خیارها کلا درشت بود یه سایز.
11:کارتن خوب چسب نخورده دور تا دور.
12:کارتن ها سرش خوب چسب نخوره از سر کارتن هوا میره داخل.";

        await settingService.InitializeSettingAsync<string>("Shippers.ProductReviewItems", defaultProductReviewItems, "موارد بازدید کیفیت", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("System.MaximumLoadStorage", 2200m, "حداکثر حجم نیسان", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("System.DangerPercent", 110m, "حد بحرانی قرمز رنگ", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("System.WarningPercent", 80m, "حد اخطار نارنجی رنگ", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.DefaultDays", 80, "تعداد مانده روز پیش فرض", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.DefaultPosId", 8, "کد کارتخوان فعال", cancellationToken);
        await settingService.InitializeSettingAsync<PricingMode>("System.PricingMode", PricingMode.FormulaUnitAndTotalAmount, "مود قیمت‌گذاری کل سیستم", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.WeightDecimalPlaces", 2, "تعداد ارقام اعشار مجاز برای وزن", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.QuantityDecimalPlaces", 1, "تعداد ارقام اعشار مجاز برای تعداد", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("System.AmountRoundingStep", 1000m, "گرد کردن مبالغ در محاسبات (مثلاً 1000 ریال)", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.GridEnterKeyBehavior", "NextField", "رفتار کلید اینتر در جداول", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.PosServiceIp", "127.0.0.1", "آی‌پی پیش‌فرض سرویس کارتخوان", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.PosServicePort", 8080, "پورت پیش‌فرض سرویس کارتخوان", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.PosServiceHubName", "SSP1126HUB", "نام هاب پیش‌فرض سرویس کارتخوان", cancellationToken);
        await settingService.InitializeSettingAsync<List<string>>("System.ScaleComPorts", new List<string> { "COM7", "COM8" }, "آرایه‌ای از پورت‌های کام باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.ScaleBaudRate", 9600, "Baud Rate اتصال سریال باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.ScaleStableSeconds", 1, "زمان پایداری وزن باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.ScaleWsIp", "localhost", "آی‌پی وب‌سوکت کلاینت باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.ScaleWsPort", 9090, "پورت وب‌سوکت کلاینت باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.NightlySyncHour", 1, "ساعت اجرای همگام‌سازی شبانه", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("System.ConfirmGridRowDeletion", true, "تایید حذف سطرهای پر در گریدها", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.PricingMultiplierExponent", 4, "توان ضریب قیمت‌گذاری (مثلاً 6 برای تبدیل 1 به یک میلیون)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("System.DefaultDateFilterToToday", true, "فیلتر پیش‌فرض رکوردهای امروز در تمام لیست‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.PrintFooterText", "نشانی: شهر نمونه - بازار نمونه - غرفه ۱\nتلفن: ۰۹۰۰۰۰۰۰۰۰۰ - ۰۹۰۰۰۰۰۰۰۰۱", "متن زیرنویس پرینت‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<string>("System.PrintHeaderTitle", "محصولات گلخانه‌ای سبزدشت", "عنوان سربرگ پرینت‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.ThermalPrinterWidth", 72, "عرض کاغذ پرینتر حرارتی صندوق (میلی‌متر)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("System.EnableMultiLocationUi", false, "نمایش امکانات چندمکانی در رابط کاربری", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("System.EnableMessengerIntegration", false, "فعال‌سازی یکپارچگی با پیام‌رسان‌ها (نمایش دکمه‌های مدیریت ربات و ارسال اسناد)", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.DocumentEditGraceHours", 24, "مهلت زمانی مجاز (ساعت) برای ویرایش فاکتورها و تراکنش‌ها توسط کاربران عادی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("System.EnableLocalScaleUsbConnection", false, "نمایش دکمه اتصال مستقیم به بورد محلی (USB/RS232) برای باسکول", cancellationToken);
        await settingService.InitializeSettingAsync<Dictionary<string, string>>("System.ScaleColors", defaultScaleColors, "رنگ‌های اختصاصی شناسه‌های باسکول", cancellationToken);

        await settingService.InitializeSettingAsync<int>("System.BackupRetentionDays", 14, "تعداد روزهای نگهداری بکاپ‌های دیتابیس ماژول تریدینگ", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.BackupCooldownHours", 12, "وقفه زمانی (ساعت) برای جلوگیری از بکاپ تکراری ماژول تریدینگ", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.PrintSessionValidityHours", 48, "مدت زمان اعتبار کدهای فراخوانی چاپ (ساعت)", cancellationToken);

        // Advance Contract Settings
        await settingService.InitializeSettingAsync<bool>("System.EnableAdvanceContract", false, "فعال‌سازی ماژول و امکانات قرارداد مساعده", cancellationToken);

        // فعال‌سازی ماژول پرداخت کرایه درخواستی
        await settingService.InitializeSettingAsync<bool>("System.EnableFreightPayment", false, "فعال‌سازی ماژول پرداخت کرایه درخواستی (رانندگان)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("Driver.SendSmsOnFreightPaymentApproved", true, "ارسال پیامک تایید/تهاتر درخواست کرایه", cancellationToken);

        // Warehouse Inbound Settings
        await settingService.InitializeSettingAsync<int>("WarehouseInbound.CodeDigits", 2, "تعداد ارقام سریال رسید (ورودی) انبار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("WarehouseInbound.EnableLegacySync", true, "فعال بودن سینک ورودی انبار با لگسی", cancellationToken);

        // Warehouse Issue Settings
        await settingService.InitializeSettingAsync<int>("WarehouseIssue.CodeDigits", 2, "تعداد ارقام سریال حواله خروج انبار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("WarehouseIssue.EnableLegacySync", true, "فعال بودن سینک خروجی انبار با لگسی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("WarehouseIssue.SendSmsOnCreated", true, "ارسال پیامک خروج انبار به صاحب بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("WarehouseIssue.PrintTwoCopies", false, "چاپ حواله خروج انبار در دو نسخه", cancellationToken);

        // Location Transfer Settings
        await settingService.InitializeSettingAsync<int>("LocationTransfer.CodeDigits", 2, "تعداد ارقام سریال حواله جابجایی", cancellationToken);
        await settingService.InitializeSettingAsync<int?>("LocationTransfer.DefaultVehicleTypeId", null, "نوع ماشین پیش‌فرض حواله جابجایی", cancellationToken);
        await settingService.InitializeSettingAsync<int>("LocationTransfer.TemporaryListValidityHours", 6, "مدت اعتبار پیش‌نویس جابجایی بار (ساعت)", cancellationToken);

        // Finance Settings
        await settingService.InitializeSettingAsync<int>("Finance.CodeDigits", 2, "تعداد ارقام سریال رسید/پرداخت مالی", cancellationToken);
        await settingService.InitializeSettingAsync<int>("Finance.DefaultTransactionDateOffset", 0, "اختلاف روز پیش‌فرض برای تاریخ تراکنش/وصول (صفر=امروز، منفی یک=دیروز)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("Finance.UseBusinessDaysForDateOffset", false, "محاسبه اختلاف تاریخ تراکنش بر اساس روزهای کاری (نادیده گرفتن جمعه‌ها)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("Finance.DefaultTransactionDateToOffset", false, "مقداردهی اولیه خودکار تاریخ ثبت با توجه به آفست", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("Finance.DefaultSettlementDateToOffset", false, "مقداردهی اولیه خودکار تاریخ وصول/تسویه با توجه به آفست", cancellationToken);

        // Driver Settings
        await settingService.InitializeSettingAsync<int>("Driver.FreightPaymentCodeDigits", 2, "تعداد ارقام سریال درخواست پرداخت کرایه", cancellationToken);
        await settingService.InitializeSettingAsync<int>("Driver.FreightPaymentDraftValidityHours", 6, "مدت اعتبار پیش‌نویس پرداخت کرایه (ساعت)", cancellationToken);
        await settingService.InitializeSettingAsync<int>("System.FreightPaymentDayOfWeek", 4, "روز واریز کرایه‌ها (0=یکشنبه، 4=پنجشنبه، 5=جمعه)", cancellationToken);

        // Advance Contract Defaults
        await settingService.InitializeSettingAsync<string>("AdvanceContract.DefaultVendorName", "رضا سبزدشت", "نام پیش‌فرض فروشنده در قرارداد مساعده", cancellationToken);
        await settingService.InitializeSettingAsync<string>("AdvanceContract.DefaultVendorNationalCode", "0000000000", "کد ملی پیش‌فرض فروشنده در قرارداد مساعده", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("AdvanceContract.DefaultCommissionPercentage", 10m, "درصد حق‌العمل پیش‌فرض در قرارداد مساعده", cancellationToken);
        await settingService.InitializeSettingAsync<int>("AdvanceContract.DefaultDurationMonths", 6, "مدت پیش‌فرض قرارداد (ماه)", cancellationToken);
        await settingService.InitializeSettingAsync<int>("AdvanceContract.CodeDigits", 2, "تعداد ارقام سریال سند مساعده", cancellationToken);

        // Cargo Reception Settings
        await settingService.InitializeSettingAsync<List<int>>("CargoReception.EnabledModes", new List<int> { 1, 2, 3 }, "مدل‌های فعال پذیرش بار (1: تجمیعی، 2: تفکیکی، 3: بارنامه واحد)", cancellationToken);
        await settingService.InitializeSettingAsync<ContractType>("CargoReception.DefaultContractType", ContractType.Consignment, "نوع قرارداد پیش‌فرض", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.DefaultSearchAllPersons", true, "تاگل جستجوی همه اشخاص در پذیرش بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowSearchAllPersonsToggle", false, "نمایش تاگل جستجوی همه اشخاص", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowPurchasePrice", true, "نمایش ستون فی خرید در اقلام", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowPackaging", true, "نمایش ستون‌های بسته‌بندی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowTitleColumnItemized", false, "نمایش ستون عنوان دلخواه در تفکیکی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowDriverArrivalPrintButton", true, "نمایش دکمه چاپ فرم ورود بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.UseModalForProductSelection", true, "انتخاب محصول در پذیرش بار از طریق مودال", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowCloseColumn", true, "نمایش ستون وضعیت (باز/بسته) در لیست پذیرش", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.AllowTemporaryShipper", true, "مجاز بودن ثبت صاحب بار موقت", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.EnableLegacySync", true, "فعال بودن سینک سردفتر با لگسی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowTypeInConsumptionHistory", false, "نمایش نوع عملیات در مودال تاریخچه ریز مصرف کالاها", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.InventoryWarningThreshold", 5, "درصد آستانه هشدار موجودی رو به اتمام", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.TemporaryListValidityHours", 6, "مدت اعتبار لیست صاحبان بار راننده", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowGradingColumn", false, "نمایش ستون کیفیت (گریدینگ) در لیست‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<string>("CargoReception.FreightAccountingStrategy", "SimpleShipperFreight", "استراتژی ثبت حسابداری کرایه بار (SimpleShipperFreight یا DetailedOperationalFreight یا DetailedTransferFreight)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.ShowCargoDate", false, "نمایش ستون تاریخ بار در لیست‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.DefaultCargoDateOffset", 0, "اختلاف روز پیش‌فرض برای تاریخ بار (صفر=امروز، منفی یک=دیروز)", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("CargoReception.WeightTolerancePercentage", 5.0m, "درصد خطای مجاز میانگین وزن در پذیرش بار", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.MinVehiclesForPrediction", 5, "حداقل تعداد ماشین ورودی جهت فعال‌سازی سیستم هوشمند پیش‌بینی بارهای نرسیده", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.CodeDigits", 2, "تعداد ارقام سریال پذیرش بار", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("CargoReception.GradingPriceCoefficient", 10000m, "ضریب ریالی ارزیابی کیفی (برای کسر از قیمت مبنا)", cancellationToken);

        // Sms flags
        await settingService.InitializeSettingAsync<bool>("CargoReception.SendSmsOnGradingCompleted", true, "ارسال پیامک اعلام کیفیت بار به صاحبان بار", cancellationToken);

        await settingService.InitializeSettingAsync<int>("CargoReception.DriverRepeatWarningHours", 12, "تعداد ساعات هشدار تکرار ماشین (راننده) در پذیرش بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.AutoInvoiceOnClose", false, "صدور فاکتور خودکار برای مانده بار هنگام بستن", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("CargoReception.AutoInvoiceDefaultPrice", 1000m, "فی پیش‌فرض فاکتور خودکار تکمیل شد", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoReception.MaxPricingPrintRows", 500, "حداکثر تعداد ردیف مجاز برای ساخت اسنپ‌شات و چاپ لیست قیمت‌گذاری", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoReception.AutoFixBaseValuesOnClose", false, "تثبیت و ثبت خودکار وزن/تعداد پایه هنگام بسته شدن سردفتر (برای بارهای فاقد وزن/تعداد اولیه)", cancellationToken);

        // Sales Invoice Settings
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowSearchAllPersonsToggle", true, "نمایش تاگل جستجوی همه در صندوق", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.DefaultSearchAllPersons", false, "پیش‌فرض جستجوی همه در صندوق", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowDefaultScaleSelect", true, "نمایش انتخاب باسکول پیش‌فرض", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowNetWeightColumn", true, "نمایش ستون وزن خالص فاکتور", cancellationToken);
        await settingService.InitializeSettingAsync<int>("SalesInvoice.InvoiceItemInputMode", 1, "نحوه ورود اقلام فاکتور", cancellationToken);
        await settingService.InitializeSettingAsync<string>("SalesInvoice.DefaultLayoutMode", "card", "نمایش پیش‌فرض فاکتورها", cancellationToken);
        await settingService.InitializeSettingAsync<int>("SalesInvoice.MaxCardsPerRow", 2, "حداکثر فاکتور در هر سطر", cancellationToken);
        await settingService.InitializeSettingAsync<string>("SalesInvoice.ScalesListPosition", "top", "موقعیت لیست باسکول‌ها", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.AllowNegativeInventory", true, "اجازه فروش بیشتر از موجودی بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.UseModalForInventorySelection", false, "انتخاب موجودی در صندوق از طریق مودال (حالت لیست)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.UseModalForProductSelection", false, "انتخاب محصول (کالا) در صندوق از طریق مودال", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.SeparateGrossWeightColumn", true, "نمایش وزن ناخالص در ستون مجزا هنگام پرینت", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowGrossWeight", true, "نمایش وزن ناخالص در ستون وزن هنگام پرینت", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.EnableLegacySync", true, "فعال بودن سینک فاکتور فروش با لگسی", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.EnableRealTimeInventoryReservation", true, "کسر لحظه‌ای موجودی هنگام تایپ در صندوق", cancellationToken);
        await settingService.InitializeSettingAsync<int>("SalesInvoice.DraftInvoiceValidityHours", 12, "اعتبار فاکتور پیش‌نویس به ساعت (-1 یعنی نامحدود)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowRowNumberColumn", true, "نمایش ستون ردیف در گرید فاکتور فروش", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowCommentColumn", true, "نمایش ستون توضیحات ردیف در گرید فاکتور فروش", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("SalesInvoice.WeightTolerancePercentage", 5.0m, "درصد مجاز اختلاف وزن در فروش", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.DirectPosPayment", false, "واریز مستقیم مبلغ کارتخوان به حساب بانکی", cancellationToken);
        await settingService.InitializeSettingAsync<int>("SalesInvoice.MaxItemsForWalkInCustomer", 1, "حداکثر تعداد اقلام مجاز فاکتور برای مشتری متفرقه (صفر به معنای نامحدود)", cancellationToken);
        await settingService.InitializeSettingAsync<int>("SalesInvoice.CodeDigits", 4, "تعداد ارقام سریال فاکتور فروش", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.ShowCustomerBalanceInPrint", true, "نمایش مانده حساب مشتری در چاپ فاکتور", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.WalkinToDailySalesPerson", false, "ثبت فروش مشتری متفرقه به حساب فروش روزانه (به جای فروش نقدی)", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.AllowDuplicateCargoInSingleSale", false, "اجازه ثبت تکراری یک بار در فاکتور تک محصول", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("SalesInvoice.EnableDeductionsHandling", false, "فعال‌سازی انتقال به کسورات در صورت ابطال قلم کالا", cancellationToken);


        // Cargo Dispatch Settings
        await settingService.InitializeSettingAsync<decimal>("CargoDispatch.WeightTolerancePercentage", 5.0m, "خطای مجاز وزن در ارسال بار", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoDispatch.TemporaryListValidityHours", 6, "مدت اعتبار سفارش ارسال بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoDispatch.ShowTitleAndDateInDispatchItems", false, "نمایش عنوان و تاریخ در جداول ارسال بار", cancellationToken);
        await settingService.InitializeSettingAsync<decimal>("CargoDispatch.EmptyPalletWeight", 15.0m, "وزن پیش‌فرض پالت خالی در بارگیری", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoDispatch.EnableLegacySync", true, "فعال بودن سینک ارسال بار با لگسی", cancellationToken);
        await settingService.InitializeSettingAsync<int>("CargoDispatch.CodeDigits", 2, "تعداد ارقام سریال ارسال بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CargoDispatch.SendSmsOnFinalized", true, "ارسال پیامک لینک بارنامه به مشتری هنگام نهایی‌سازی", cancellationToken);

        // Finance & Treasury Settings
        await settingService.InitializeSettingAsync<bool>("Finance.EnableLegacySync", true, "فعال بودن سینک دریافت/پرداخت مستقل با لگسی", cancellationToken);

        // Profile Requirements
        await settingService.InitializeSettingAsync<ProfileRequirementSettings>("Customer.ProfileRequirements", new ProfileRequirementSettings { RequireMobile = true, RequireNationalCode = false, RequireBankAccount = false }, "نیازمندی‌های مشتریان", cancellationToken);
        await settingService.InitializeSettingAsync<ProfileRequirementSettings>("Shipper.ProfileRequirements", new ProfileRequirementSettings { RequireMobile = true, RequireNationalCode = true, RequireBankAccount = false }, "نیازمندی‌های صاحبان بار", cancellationToken);
        await settingService.InitializeSettingAsync<ProfileRequirementSettings>("Driver.ProfileRequirements", new ProfileRequirementSettings { RequireMobile = true, RequireNationalCode = false, RequireBankAccount = false, RequireVehicle = false }, "نیازمندی‌های رانندگان", cancellationToken);

        // Multi-Sources Integrations Settings
        await settingService.InitializeSettingAsync<bool>("ShippersList.ShowSourcesColumn", false, "نمایش ستون گلخانه‌ها در صاحبان بار", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("CustomersList.ShowSourcesColumn", false, "نمایش ستون گلخانه‌ها در مشتریان", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("DriversList.ShowTrafficTypeColumn", false, "نمایش ستون وضعیت تردد در لیست رانندگان", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("DriversList.ShowSourcesColumn", false, "نمایش ستون منابع مرتبط در لیست رانندگان", cancellationToken);
        await settingService.InitializeSettingAsync<bool>("Products.ShowSingleSaleDefaultProduct", false, "نمایش امکان تعیین کالای پیش‌فرض برای فروش تک‌محصول", cancellationToken);

        if (!await dbContext.PackagingTypes.AnyAsync(cancellationToken))
        {
            var defaultPackagings = new List<PackagingType>
            {
                new PackagingType { Title = "سبد", DefaultWeight = 0m, IsActive = true },
                new PackagingType { Title = "کارتن", DefaultWeight = 0m, IsActive = true },
                new PackagingType { Title = "پلاستیک", DefaultWeight = 0m, IsActive = true },
                new PackagingType { Title = "توری", DefaultWeight = 0m, IsActive = true },
                new PackagingType { Title = "کیسه", DefaultWeight = 0m, IsActive = true }
            };
            dbContext.PackagingTypes.AddRange(defaultPackagings);
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        if (!await dbContext.VehicleTypes.AnyAsync(cancellationToken))
        {

            var vehicleTypes = new List<VehicleType>
            {
                new VehicleType { Title = "نیسان", Capacity = 2.2m, SortOrder = 1 },
                new VehicleType { Title = "سه تنی", Capacity = 3m, SortOrder = 2 },
                new VehicleType { Title = "خاور", Capacity = 4.5m, SortOrder = 3 },
                new VehicleType { Title = "۹۱۱", Capacity = 5m, SortOrder = 4 },
                new VehicleType { Title = "بنز تک", Capacity = 10.5m, SortOrder = 5 },
                new VehicleType { Title = "بنز جفت", Capacity = 14.5m, SortOrder = 6 },
                new VehicleType { Title = "تریلی", Capacity = 24m, SortOrder = 7 }
            };
            dbContext.VehicleTypes.AddRange(vehicleTypes);
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        else
        {
            var existingVehicles = await dbContext.VehicleTypes.ToListAsync(cancellationToken);
            foreach (var v in existingVehicles)
            {
                if (v.Title == "نیسان" && v.Capacity == 0m) v.Capacity = 2.2m;
                if (v.Title == "سه تنی" && v.Capacity == 0m) v.Capacity = 3m;
                if (v.Title == "خاور" && v.Capacity == 0m) v.Capacity = 4.5m;
                if (v.Title == "۹۱۱" && v.Capacity == 0m) v.Capacity = 5m;
                if (v.Title == "بنز تک" && v.Capacity == 0m) v.Capacity = 10.5m;
                if (v.Title == "بنز جفت" && v.Capacity == 0m) v.Capacity = 14.5m;
                if (v.Title == "تریلی" && v.Capacity == 0m) v.Capacity = 24m;
            }
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        if (!await dbContext.TransactionTypes.AnyAsync(cancellationToken))
        {
            var ttC2C = new Core.Entities.TransactionType { Title = "کارت به کارت (شتابی)", BaseMethod = Core.Enums.PaymentMethod.Transfer, IsActive = true };
            var ttPaya = new Core.Entities.TransactionType { Title = "حواله پایا", BaseMethod = Core.Enums.PaymentMethod.Transfer, IsActive = true };
            var ttSatna = new Core.Entities.TransactionType { Title = "حواله ساتنا", BaseMethod = Core.Enums.PaymentMethod.Transfer, IsActive = true };
            var ttPol = new Core.Entities.TransactionType { Title = "حواله آنی (پل)", BaseMethod = Core.Enums.PaymentMethod.Transfer, IsActive = true };
            var ttInternal= new Core.Entities.TransactionType { Title = "حساب به حساب (داخلی)", BaseMethod = Core.Enums.PaymentMethod.Transfer, IsActive = true };
            var ttPos = new Core.Entities.TransactionType { Title = "کارتخوان فروشگاهی", BaseMethod = Core.Enums.PaymentMethod.Pos, IsActive = true };

            dbContext.TransactionTypes.AddRange(new[] { ttC2C, ttPaya, ttSatna, ttPol, ttInternal, ttPos,
                new Core.Entities.TransactionType { Title = "چک صیادی", BaseMethod = Core.Enums.PaymentMethod.Cheque, IsActive = true },
                new Core.Entities.TransactionType { Title = "چک عادی", BaseMethod = Core.Enums.PaymentMethod.Cheque, IsActive = true } });
            await dbContext.SaveChangesAsync(cancellationToken);

            // Default fee rules
            dbContext.BankTransactionFeeRules.AddRange(new[]
            {
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttC2C.Id, FixedAmount = 6000m, StepAmount = 10000000m, StepFee = 2400m },
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttPaya.Id, Percentage = 0.0001m, MinAmount = 2400m, MaxAmount = 30000m },
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttSatna.Id, Percentage = 0.0002m, MaxAmount = 250000m },
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttPol.Id, Percentage = 0.0002m, MinAmount = 1200m, MaxAmount = 100000m },
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttInternal.Id, FixedAmount = 0m, Percentage = 0m }, 
                new Core.Entities.BankTransactionFeeRule { TransactionTypeId = ttPos.Id, Percentage = 0.0001m, MinAmount = 1200m, MaxAmount = 40000m }
            });
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        if (!await dbContext.CustomerCategories.AnyAsync(cancellationToken))
        {
            dbContext.CustomerCategories.AddRange(new List<CustomerCategory>
            {
                new CustomerCategory { Title = "همکاران", SortOrder = 1, ColorHex = "#198754" },
                new CustomerCategory { Title = "شهرستان", SortOrder = 2, ColorHex = "#0dcaf0" },
                new CustomerCategory { Title = "گروه یک", SortOrder = 3, ColorHex = "#6c757d" },
                new CustomerCategory { Title = "گروه دو", SortOrder = 4, ColorHex = "#dc3545" }
            });
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        if (!await dbContext.WarehouseItems.AnyAsync(cancellationToken))
        {
            dbContext.WarehouseItems.AddRange(new List<WarehouseItem>
            {
                new WarehouseItem { Title = "کارتن", UnitName = "عدد", IsActive = true },
                new WarehouseItem { Title = "چسب", UnitName = "حلقه", IsActive = true },
                new WarehouseItem { Title = "پلاستیک", UnitName = "کیلوگرم", IsActive = true },
                new WarehouseItem { Title = "سم یونیفرم", UnitName = "لیتر", IsActive = true }
            });
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // محصولات پیش‌فرض
        var p1 = await dbContext.Products.FirstOrDefaultAsync(p => p.Id == 1 || p.LegacyId == 1, cancellationToken);

        int p1Id = 1;
        if (p1 == null)
        {
            await dbContext.Database.ExecuteSqlRawAsync(
                "SET IDENTITY_INSERT [Trading].[Products] ON; INSERT INTO [Trading].[Products] (Id, LegacyId, Name, SortOrder, IsPosDefault, IsSingleSaleDefault, ControlMethod, IsDeleted, CreatedAt, CreatedBy) VALUES (1, 1, N'خیار', -2, 1, 0, 1, 0, GETDATE(), 'System'); SET IDENTITY_INSERT [Trading].[Products] OFF;");
        }
        else
        {
            p1.IsPosDefault = true;
            p1Id = p1.Id;
        }

        var p2 = await dbContext.Products.FirstOrDefaultAsync(p => p.Id == 2 || p.LegacyId == 2, cancellationToken);

        int p2Id = 2;
        if (p2 == null)
        {
            await dbContext.Database.ExecuteSqlRawAsync(
                "SET IDENTITY_INSERT [Trading].[Products] ON; INSERT INTO [Trading].[Products] (Id, LegacyId, Name, SortOrder, IsPosDefault, IsSingleSaleDefault, ControlMethod, IsDeleted, CreatedAt, CreatedBy) VALUES (2, 2, N'خیار درجه 2', -1, 0, 1, 1, 0, GETDATE(), 'System'); SET IDENTITY_INSERT [Trading].[Products] OFF;");
        }
        else
        {
            p2.IsSingleSaleDefault = true;
            p2Id = p2.Id;
        }

        await dbContext.SaveChangesAsync(cancellationToken);

        // قالب پیش‌فرض پذیرش خیار
        if (!await dbContext.ReceptionTemplates.AnyAsync(t => t.Mode == Core.Enums.ReceptionMode.Itemized && t.IsDefault, cancellationToken))
        {
            dbContext.ReceptionTemplates.Add(new ReceptionTemplate
            {
                Title = "قالب پیش‌فرض (خیار / خیار درجه ۲)",
                Mode = Core.Enums.ReceptionMode.Itemized,
                IsDefault = true,
                Items = new List<ReceptionTemplateItem>
                {
                    new ReceptionTemplateItem { ProductId = p1Id, ContractType = Core.Enums.ContractType.Consignment },
                    new ReceptionTemplateItem { ProductId = p2Id, ContractType = Core.Enums.ContractType.Consignment }
                }
            });
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // آنالیز گریدینگ پیش‌فرض برای خیار
        if (!await dbContext.Set<ProductGradingParameter>().AnyAsync(p => p.ProductId == p1Id, cancellationToken))
        {
            var analysis = new[]
            {
                "گرد سفید", "تپل و سر گرد", "نوک سوزنی", "درشت قالب",
                "کثیف و گل‌مال", "قد بلند", "مرض (تریپس)", "سر کج بودن",
                "یکدست نبودن", "صابونی"
            };

            int sortOrder = 1;
            foreach (var title in analysis)
            {
                var gradingParameter = new ProductGradingParameter
                {
                    ProductId = p1Id,
                    Title = title,
                    SortOrder = sortOrder++
                };

                gradingParameter.Options.Add(new ProductGradingOption { Value = -2m });
                gradingParameter.Options.Add(new ProductGradingOption { Value = -4m });
                gradingParameter.Options.Add(new ProductGradingOption { Value = -8m });

                dbContext.Set<ProductGradingParameter>().Add(gradingParameter);
            }
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // ── Seed SMS Templates ──
        await SeedSmsTemplatesAsync(dbContext, cancellationToken);
    }

    // پیام‌های پیش‌فرض سیستم تریدینگ (Seed فارسی)
    private async Task SeedSmsTemplatesAsync(TradingDbContext dbContext, CancellationToken ct)
    {
        var templates = new List<AppSmsTemplate>
        {
            new() { Title = "رمز یکبار مصرف (OTP)", Key = "OtpMessage",
                IsPattern = true, IsActive = true, PatternCode = "OTP_PATTERN_CODE", PatternParams = "code" },
            new() { Title = "گزارش روزانه", Key = "dailyReport",
                IsPattern = false, IsActive = false,
                Template = @"جناب #shipper_fullname#
درخواست عضویت حساب شما تایید شد جهت ثبت درخواست صافی به سامانه مراجعه کنید. 
جهت کسب هر گونه اطلاعات بیشتر با پشتیبانی(#SupportNumber#) تماس حاصل فرمایید.
سبزدشت" },
            new() { Title = "بار جدید", Key = "tomorrowLoad",
                IsPattern = false, IsActive = true,
                Template = @"سلام آقای #nameFamily#
فردا محصول #productType# که قبلا خرید کرده بودید رو موجود داریم میتونی به شماره #SupportNumber# پیام بدی یا از طریق لینک زیر ثبت سفارش کنی
سبزدشت
#orderLink#" },
            new() { Title = "تبلیغات", Key = "advertise",
                IsPattern = false, IsActive = true,
                Template = @"سلام آقای #nameFamily#
فرا رسیدن نوروز باستانی را به شما تبریک عرض می کنیم.
گلخانه سبزدشت" },
            new() { Title = "فاکتور کلی", Key = "dailyRecipet",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #nameFamily#
فاکتور خرید شما در تاریخ#date# به شرح زیر است:
@#row#-#productType#  تعداد #quantity# وزن#weight#فی #fee#@ 
برکت و روزی فراوان را برای کسبتان آرزومندیم." },
            new() { Title = "رسید بارنامه", Key = "loadBill",
                IsPattern = false, IsActive = true,
                Template = @"سلام احترام جناب #nameFamily# خدا قوت
در تاریخ #date# @تعداد #quantity# کارتن #productType#@  از شما دریافت و ثبت گردید.
برکت و روزی فراوان از خداوند برای شما ارزومندیم.
سبزدشت" },
            new() { Title = "پیام ویژه", Key = "vipMessage",
                IsPattern = false, IsActive = true,
                Template = @"جناب#nameFamily# شب بخیر
برای فردا محصول  #productType# موجود داریم و میتونید همینجا از طریق لینک زیر سفارشتون رو برای ما بفرستید که ما صبح زود در اولین فرصت برای شما کنار بزاریم.
گلخانه سبزدشت
#orderLink#" },
            new() { Title = "ثبت سفارش", Key = "submitOrder",
                IsPattern = false, IsActive = true,
                Template = @"جناب #nameFamily#
سفارش #productType# #orderWeight#  کیلوگرم  از شما دریافت شد .
سبزدشت" },
            new() { Title = "اطلاع رسانی سفارش", Key = "notifyOrder",
                IsPattern = false, IsActive = true,
                Template = @"آقای #nameFamily# سفارش #productType# به وزن #orderWeight# ثبت کرده است." },
            new() { Title = "اطلاع رسانی کلی سفارش ها", Key = "notifyOrdersToAdmin",
                IsPattern = false, IsActive = true,
                Template = @"سفارشات زیر ثبت شده اند
@ #row#- #nameFamily# #productType# به وزن #orderWeight# @" },
            new() { Title = "ثبت اولیه درخواست", Key = "reviewRequest",
                IsPattern = true, IsActive = true, PatternCode = "REVIEW_REQUEST_PATTERN_CODE",
                PatternParams = "shipper_fullname",
                Template = @"جناب #shipper_fullname#
 درخواست اولیه انجام صافی شما با موفقیت ثبت شد. 
وضعیت درخواست : در حال بررسی
 سبزدشت" },
            new() { Title = "تایید درخواست", Key = "approvedRequest",
                IsPattern = true, IsActive = true, PatternCode = "APPROVED_REQUEST_PATTERN_CODE",
                PatternParams = "shipper_fullname",
                Template = @"جناب #shipper_fullname#
درخواست انجام صافی شما مورد تایید قرار گرفت و ما در حال انجام صافی شما هستیم.
وضعیت درخواست : تایید شده و در حال انجام
 سبزدشت" },
            new() { Title = "رد درخواست", Key = "rejectedRequest",
                IsPattern = true, IsActive = true, PatternCode = "REJECTED_REQUEST_PATTERN_CODE",
                PatternParams = "shipper_fullname,shipper_request_reject_reason",
                Template = @"جناب #shipper_fullname#
درخواست انجام صافی شما مورد تایید قرار نگرفت.
وضعیت درخواست : رد شده
دلیل : #shipper_request_reject_reason#
برای اطلاعات بیشتر با پشتیبانی(#SupportNumber#) تماس حاصل نمایید. 
سبزدشت" },
            new() { Title = "تکمیل درخواست", Key = "completedRequest",
                IsPattern = true, IsActive = true, PatternCode = "COMPLETED_REQUEST_PATTERN_CODE",
                PatternParams = "shipper_fullname",
                Template = @"جناب #shipper_fullname#
درخواست پرینت حساب شما با موفقیت انجام شد و در سامانه بارگذاری شد. 
وضعیت درخواست : تکمیل شده
لطفا در صورت تمایل جهت چاپ رایگان صورتحساب خود به کافی نت مشخص شده مراجعه کنید و یا جهت نمایش صافی به پنل کاربری خود مراجعه نمایید. 
جهت کسب هر گونه اطلاعات بیشتر با پشتیبانی(#SupportNumber#) تماس حاصل فرمایید.
سبزدشت" },
            new() { Title = "تکمیل درخواست با وجه", Key = "paidRequest",
                IsPattern = true, IsActive = true, PatternCode = "PAID_REQUEST_PATTERN_CODE",
                PatternParams = "shipper_fullname",
                Template = @"جناب #shipper_fullname#
درخواست پرینت حساب شما با موفقیت انجام شد و در سامانه بارگذاری شد. 
چک و پول شما طی نهایت 48 ساعت آینده تحویل راننده می شود. 
وضعیت درخواست : تکمیل و پرداخت شده
لطفا در صورت تمایل جهت چاپ رایگان صورتحساب خود به کافی نت مشخص شده مراجعه کنید و یا جهت نمایش صافی به پنل کاربری خود مراجعه نمایید. 
جهت کسب هر گونه اطلاعات بیشتر با پشتیبانی(#SupportNumber#) تماس حاصل فرمایید.
سبزدشت" },
            new() { Title = "عضویت", Key = "shipperRegister",
                IsPattern = false, IsActive = true,
                Template = @"جناب #shipper_fullname#
درخواست عضویت حساب شما تایید شد جهت ثبت درخواست صافی به سامانه مراجعه کنید. 
جهت کسب هر گونه اطلاعات بیشتر با پشتیبانی(#SupportNumber#) تماس حاصل فرمایید.
سبزدشت
sabzdasht.example" },
            new() { Title = "اعلام درجه", Key = "degreeMessage",
                IsPattern = false, IsActive = true,
                Template = @"سلام آقای #name#
محصولت رو امروز دیدم مشکل هاش اینا بود.
#problems#
#comment#
#video_link#
سبزدشت" },
            new() { Title = "ارسال بار (ریز اقلام)", Key = "CargoDispatch_FullDetails",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #customerName#
بارگیری تاریخ #date# به شرح زیر می باشد:
#items#
جمع کارتن: #totalQuantity#
جمع وزن: #totalWeight#
اطلاعات راننده:
نام: #driverName##driverMobileLine##vehiclePlateLine##freightLine##noteLine#
پشتیبانی: #SupportNumber#" },
            new() { Title = "ارسال بار (لینک مشاهده)", Key = "CargoDispatch_Link",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #customerName#
بارگیری تاریخ #date# در لینک زیر قابل رویت می باشد:
#link#
اطلاعات راننده:
نام: #driverName##driverMobileLine##vehiclePlateLine##freightLine##noteLine#
پشتیبانی: #SupportNumber#" },
            // WarehouseIssue
            new() { Title = "حواله خروج انبار", Key = "WarehouseIssue_Created",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #shipperName#
حواله خروج انبار به شماره #issueCode# ثبت شد.
کالا: #itemTitle#
مقدار: #amount# #unitName#
تحویل گیرنده: #receiverName#
سبزدشت" },
            // MessengerHub Integration
            new() { Title = "ارسال فاکتور در پیام‌رسان", Key = "Messenger_SalesInvoice_Share",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #customerName# عزیز
فاکتور فروش شما از مجموعه «#printHeader#» صادر گردید.

جهت مشاهده و دانلود فاکتور خود روی لینک زیر کلیک کنید:
#link#

با تشکر از خرید شما." },
            // ارزیابی کیفی بار (گریدینگ)
            new() { Title = "اعلام درجه و کیفیت", Key = "ManifestGradingCompleted",
                IsPattern = false, IsActive = true,
                Template = @"سلام جناب #name#
ارزیابی کیفی بار امروز شما انجام شد. موارد زیر مشاهده گردید:
#problems#
سبزدشت" },
            // درخواست کرایه
            new() { Title = "ثبت درخواست کرایه", Key = "FreightPayment_Submitted",
                IsPattern = false, IsActive = true,
                Template = "جناب #driverName#\nدرخواست کرایه شما با موفقیت در سیستم ثبت شد و در انتظار تایید مدیریت می‌باشد.\nکد رهگیری: #code#" },
            new() { Title = "تایید درخواست کرایه", Key = "FreightPayment_Approved",
                IsPattern = false, IsActive = true,
                Template = "جناب #driverName#\nدرخواست کرایه شما تایید شد. مبلغ #amount# ریال در تاریخ #date# به حساب شما واریز خواهد شد.\nجزئیات: #link#" },
            new() { Title = "تایید کرایه بدون پرداخت", Key = "FreightPayment_ApprovedWithoutPayment",
                IsPattern = false, IsActive = true,
                Template = "جناب #driverName#\nدرخواست کرایه شما تایید و مبلغ #amount# ریال در حساب شما منظور گردید.\nجزئیات: #link#" }
        };

        foreach (var t in templates)
        {
            var existing = await dbContext.SmsTemplates
                .FirstOrDefaultAsync(x => x.Key == t.Key, ct);
            if (existing == null)
            {
                dbContext.SmsTemplates.Add(t);
            }
            else
            {
                existing.Title = t.Title;
                existing.Template = t.Template;
                existing.IsPattern = t.IsPattern;
                existing.PatternCode = t.PatternCode;
                existing.PatternParams = t.PatternParams;
                existing.IsActive = t.IsActive;
            }
        }

        await dbContext.SaveChangesAsync(ct);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
