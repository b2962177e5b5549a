/*
 * Brings the Identity database to a starting state: InitializeAsync applies pending migrations
 * when the provider is SQL Server, then SeedDataAsync inserts default settings, permissions,
 * roles, role-permission links and an admin account. Each insert is preceded by an existence check
 * against the database, so a later run adds only what is missing and leaves existing rows and
 * setting values as they are. All work goes through the one injected IdentityDbContext.
 * SaveChangesAsync is called at several points so that generated Ids of roles and the admin user
 * exist before rows that reference them are built. Any failure is logged as critical and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Identity.Core.Entities;
using System.Text.Encodings.Web;
using Quanobex.Shared.Application.DTOs;
using System.Text.Json;

namespace Quanobex.Identity.Infrastructure.Data;

/// <summary>
/// Every query and save in this class goes through the single context it is given, whose change
/// tracker holds each entity added here until the next SaveChangesAsync.
/// </summary>
public class DbInitializer
{
    /// <summary>
    /// Shared by all methods below; pending adds made in one method are flushed by whichever
    /// SaveChangesAsync runs next.
    /// </summary>
    private readonly IdentityDbContext _context;
    private readonly ILogger<DbInitializer> _logger;

    public DbInitializer(IdentityDbContext context, ILogger<DbInitializer> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Entry point for a seeding run: migration first, so that the tables SeedDataAsync queries
    /// exist, then seeding.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            _logger.LogInformation("شروع مقداردهی اولیه (Seeding) دیتابیس Identity...");

            // اعمال خودکار مایگریشن‌های دیتابیس
            if (_context.Database.IsSqlServer())
            {
                // With any provider other than SQL Server, no migration runs and seeding queries
                // whatever schema already exists.
                await _context.Database.MigrateAsync();
                _logger.LogInformation("مایگریشن‌های دیتابیس Identity اعمال شدند.");
            }

            // درج داده‌های اولیه (User ها، Role ها و Permission ها)
            await SeedDataAsync();

            _logger.LogInformation("مقداردهی اولیه دیتابیس Identity با موفقیت به پایان رسید.");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "خطای بحرانی در زمان اجرای مقداردهی اولیه (Seeding) دیتابیس Identity.");
            // Rethrowing with a bare throw keeps the original stack trace, so the caller sees the
            // failure instead of starting with a half-seeded database.
            throw;
        }
    }

    /// <summary>
    /// Order matters: settings, then permissions, then roles that need permission Ids, then role
    /// links, then the admin user that needs the SuperAdmin role Id, then the JSON settings.
    /// </summary>
    private async Task SeedDataAsync()
    {
        // ==========================================
        // 0. درج تنظیمات عمومی و داینامیک اصلی سیستم (System Configs)
        // ==========================================
        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "System.NightlySyncHour"))
        {
            // Each setting is keyed by a string and added only when no row with that key exists,
            // so a value changed later in the database is never reset here.
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "System.NightlySyncHour",
                Value = "2", // پیش‌فرض ساعت 2 بامداد
                Description = "ساعت اجرای ورکر شبانه سیستم"
            });
        }

        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "System.BackupRetentionDays"))
        {
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "System.BackupRetentionDays",
                Value = "14",
                Description = "تعداد روزهای نگهداری فایل‌های بکاپ در سرور"
            });
        }

        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "System.BackupCooldownHours"))
        {
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "System.BackupCooldownHours",
                Value = "12",
                Description = "زمان وقفه (به ساعت) جهت جلوگیری از بکاپ‌گیری مجدد در همان روز"
            });
        }

        // One save covers up to three new settings. AnyAsync checks the database, not entities
        // still pending in the tracker, so this works only because the three keys differ.
        await _context.SaveChangesAsync();

        _logger.LogInformation("در حال درج (Seed) دسترسی‌های سیستم در دیتابیس...");

        // 1. تعریف دسترسی‌های پروژه Identity
        var identityPermissions = new Dictionary<string, string>
        {
            { "Identity:Register", "ثبت نام کاربر جدید" },
            { "Identity:Locations:Manage", "مدیریت مکان‌ها و شعب" },
            { "Identity:UserLocations:Assign", "تخصیص شعبه به کاربران" }
        };

        // Collects new permissions from all four dictionaries for a single batch insert. Each
        // check looks only at the database, not at this list, so a key must appear in only one
        // dictionary or it would be added twice.
        var permissionsToAdd = new List<AppPermission>();

        // افزودن دسترسی‌های پروژه شناسایی
        foreach (var perm in identityPermissions)
        {
            // One database query per key. A permission is matched by ClaimValue alone, so an
            // existing row keeps its stored GroupName and Description even if the text here
            // changes.
            if (!await _context.AppPermissions.AnyAsync(p => p.ClaimValue == perm.Key))
            {
                // GroupName is fixed per dictionary, which groups the permissions by module.
                permissionsToAdd.Add(new AppPermission
                {
                    ClaimValue = perm.Key,
                    GroupName = "مدیریت کاربران",
                    Description = perm.Value
                });
            }
        }

        // ==========================================
        // 1.1 تعریف دسترسی‌های تنظیمات سیستم
        // ==========================================
        var systemPermissions = new Dictionary<string, string>
        {
            { "System:ClientLogs:Manage", "مدیریت و دانلود لاگ‌های سمت کلاینت" }
        };

        // These keys are not handed to any module admin role below; they reach SuperAdmin only
        // through the all-permissions assignment.
        foreach (var perm in systemPermissions)
        {
            if (!await _context.AppPermissions.AnyAsync(p => p.ClaimValue == perm.Key))
            {
                permissionsToAdd.Add(new AppPermission
                {
                    ClaimValue = perm.Key,
                    GroupName = "تنظیمات سیستم",
                    Description = perm.Value
                });
            }
        }

        // 2. تعریف دسترسی‌های پروژه چت
        var chatPermissions = new Dictionary<string, string>
        {
            { "Chat:AccountBalance:View", "مشاهده منوی گزارش مانده حساب" },
            { "Chat:EntityHistory:View", "مشاهده منوی تاریخچه عملیات سیستم" },
            { "Chat:Archive", "بایگانی گفتگوهای پس‌زمینه" },
            { "Chat:Sms:View", "مشاهده پنل ارسال و تاریخچه پیامک‌ها" },
            { "Chat:Sms:Send", "دسترسی ایجاد و ارسال پیامک جدید" }
        };

        foreach (var perm in chatPermissions)
        {
            // Same pattern as the other dictionaries: skip keys already stored and queue the rest
            // under the chat group name.
            if (!await _context.AppPermissions.AnyAsync(p => p.ClaimValue == perm.Key))
            {
                permissionsToAdd.Add(new AppPermission
                {
                    ClaimValue = perm.Key,
                    GroupName = "ماژول چت",
                    Description = perm.Value
                });
            }
        }

        // ==========================================
        // 3. مجوزهای ماژول تریدینگ و (انبار/بار/فروش/حسابداری)
        // ==========================================
        var tradingPermissions = new Dictionary<string, string>
        {
            { "Trading:CargoReceptions:View", "مشاهده منوی پذیرش بار" },
            { "Trading:CargoInventory:View", "مشاهده منوی موجودی بار" },
            { "Trading:CargoPricing:View", "مشاهده منوی قیمت‌گذاری انبار" },
            { "Trading:Pos:View", "مشاهده منوی صندوق فروش" },
            { "Trading:Pos:Balance:View", "مشاهده مانده حساب در صندوق فروشگاهی" },
            { "Trading:SingleSale:View", "مشاهده منوی فروش تک‌محصول" },
            { "Trading:SalesInvoices:View", "مشاهده منوی لیست فاکتورها" },
            { "Trading:SalePricing:View", "مشاهده منوی قیمت‌گذاری فروش" },
            { "Trading:CargoDispatches:View", "مشاهده منوی ارسال بار" },
            { "Trading:DispatchDashboard:View", "مشاهده داشبورد ارسال بار" },
            { "Trading:ReceptionDashboard:View", "مشاهده داشبورد موجودی بار" },
            { "Trading:WarehouseItems:View", "مشاهده منوی کالاهای انبار" },
            { "Trading:WarehouseInbounds:View", "مشاهده منوی ورودی انبار" },
            { "Trading:WarehouseIssues:View", "مشاهده منوی خروج انبار (مصرف)" },
            { "Trading:Finance:View", "مشاهده منوی خزانه" },
            { "Trading:Finance:Reconcile", "عملیات تراز بانکی (بستن حساب/تیک‌زدن تراکنش)" },
            { "Trading:Customers:View", "مشاهده منوی مشتریان" },
            { "Trading:Shippers:View", "مشاهده منوی صاحبان بار" },
            { "Trading:Drivers:View", "مشاهده منوی رانندگان" },
            { "Trading:Persons:Delete", "حذف اشخاص (مشتری، صاحب بار، راننده)" },
            { "Trading:Products:View", "مشاهده منوی محصولات" },
            { "Trading:BankAccounts:View", "مشاهده منوی حساب‌های بانکی" },
            { "Trading:Sync:View", "مشاهده منوی همگام‌سازی" },
            { "Trading:FreightPayments:View", "مشاهده منوی پرداخت کرایه" },
            { "Trading:FreightPayments:Edit", "ثبت و ویرایش درخواست کرایه" },
            { "Trading:FreightPayments:Status:Edit", "تغییر وضعیت درخواست کرایه (تایید/رد)" },
            { "Trading:FinanceDailyReport:View", "مشاهده منوی دخل روزانه" },
            { "Trading:Cheques:View", "مشاهده منوی مدیریت چک‌ها" },
            { "Trading:Cheques:Status:Edit", "تغییر وضعیت چک‌ها" },
            { "Trading:CargoGrading:View", "مشاهده منوی ارزیابی کیفی" },
            { "Trading:CargoGrading:Edit", "ثبت و ویرایش ارزیابی کیفی بار" },
            { "Trading:Finance:Finalized:Edit", "ویرایش تراکنش مالی نهایی شده" },
            { "Trading:Finance:Finalized:Delete", "حذف تراکنش مالی نهایی شده" },
            { "Trading:SalesInvoices:Finalized:Edit", "ویرایش فاکتور فروش نهایی شده" },
            { "Trading:SalesInvoices:Finalized:Delete", "لغو (حذف) فاکتور فروش نهایی شده" },
            { "Trading:ScaleCalibration:View", "کالیبراسیون و لاگر بورد توزین" },
            { "Trading:ManifestFreight:Create", "ثبت و ویرایش کرایه در پذیرش بار" },
            { "Trading:ManifestFreight:CreateAmountsOnly", "ثبت مبالغ کرایه در پذیرش بار (بدون حق پرداخت)" },
            { "Trading:CargoReceptions:Edit", "ویرایش پذیرش بار (سردفتر)" },
            { "Trading:CargoReceptions:Delete", "حذف پذیرش بار (سردفتر)" },
            { "Trading:CargoDispatches:Draft:Edit", "ویرایش پیش‌نویس ارسال بار" },
            { "Trading:CargoDispatches:Draft:Delete", "لغو (حذف) پیش‌نویس ارسال بار" },
            { "Trading:CargoDispatches:Finalized:Edit", "ویرایش بارنامه ارسال بار نهایی شده" },
            { "Trading:CargoDispatches:Finalized:Delete", "لغو (حذف) بارنامه ارسال بار نهایی شده" },
            { "Trading:WarehouseItems:Delete", "حذف کالای انبار" },
            { "Trading:WarehouseInbounds:Edit", "ویرایش رسید ورودی انبار" },
            { "Trading:WarehouseInbounds:Delete", "حذف رسید ورودی انبار" },
            { "Trading:WarehouseIssues:Edit", "ویرایش حواله خروج انبار" },
            { "Trading:WarehouseIssues:Delete", "حذف حواله خروج انبار" },
            { "Trading:WarehouseIssues:Documents:Edit", "مدیریت مستندات حواله خروج انبار" },
            { "Trading:LocationTransfers:View", "مشاهده منوی جابجایی بین شعب" },
            { "Trading:LocationTransfers:Send", "ارسال بار به شعبه دیگر" },
            { "Trading:LocationTransfers:Receive", "دریافت بار از شعبه دیگر" },
            { "Trading:LocationTransfers:Finalized:Edit", "ویرایش و بازگردانی جابجایی نهایی شده" },
            { "Trading:LocationSources:Manage", "مدیریت منابع مرتبط با شعب" },
            { "Trading:AdvanceContracts:View", "مشاهده منوی قراردادهای مساعده" },
            { "Trading:AdvanceContracts:Edit", "ثبت و ویرایش قرارداد مساعده" },
            { "Trading:AdvanceContracts:Delete", "حذف قرارداد مساعده" }
        };

        // This is the largest set; all its keys are later given to TradingAdmin as well as
        // SuperAdmin.
        foreach (var perm in tradingPermissions)
        {
            if (!await _context.AppPermissions.AnyAsync(p => p.ClaimValue == perm.Key))
            {
                permissionsToAdd.Add(new AppPermission
                {
                    ClaimValue = perm.Key,
                    GroupName = "ماژول تریدینگ",
                    Description = perm.Value
                });
            }
        }

        // Nothing is saved or logged when every key already exists, for example on a second run.
        if (permissionsToAdd.Any())
        {
            await _context.AppPermissions.AddRangeAsync(permissionsToAdd);
            await _context.SaveChangesAsync();
            _logger.LogInformation("تعداد {Count} دسترسی (Permission) جدید به دیتابیس افزوده شد.", permissionsToAdd.Count);
        }

        // 3. واکشی دسترسی‌ها و ایجاد نقش‌ها
        var allPermissions = await _context.AppPermissions.ToListAsync();
        // Maps each ClaimValue to its Id, for example "Chat:Archive" to that row's Id.
        // ToDictionary throws if two stored rows share a ClaimValue, so the column must hold
        // unique values.
        var permDict = allPermissions.ToDictionary(p => p.ClaimValue, p => p.Id);

        // Roles are fetched or created one by one. Each new role is saved inside
        // GetOrCreateRoleAsync, so its Id is usable right away.
        var superAdminRole = await GetOrCreateRoleAsync("SuperAdmin", "مدیر کل سیستم");
        
        // ایجاد نقش‌های اختصاصی برای پروژه‌های مختلف
        var identityAdminRole = await GetOrCreateRoleAsync("IdentityAdmin", "مدیر ماژول احراز هویت");
        var chatAdminRole = await GetOrCreateRoleAsync("ChatAdmin", "مدیر ماژول چت");
        // The admin roles are created before any assignment, because AssignPermissionsToRoleAsync
        // needs their Ids.
        var tradingAdminRole = await GetOrCreateRoleAsync("TradingAdmin", "مدیر ماژول تریدینگ");
        // The default role AuthService and UserService give new users; it carries no permissions.
        await GetOrCreateRoleAsync("User", "کاربر عادی");

        // تخصیص دسترسی‌ها به نقش‌ها
        await AssignPermissionsToRoleAsync(superAdminRole.Id, allPermissions.Select(p => p.Id)); // SuperAdmin همه دسترسی‌ها را دارد

        // Where(permDict.ContainsKey) drops any key that has no stored row instead of throwing on
        // the indexer. The query is lazy and runs only when AssignPermissionsToRoleAsync
        // enumerates it.
        var identityPermIds = identityPermissions.Keys.Where(permDict.ContainsKey).Select(p => permDict[p]);
        await AssignPermissionsToRoleAsync(identityAdminRole.Id, identityPermIds);

        // Chat admins get only the chat keys. Role links are only ever added here, so a permission
        // removed from a dictionary stays linked to the role.
        var chatPermIds = chatPermissions.Keys.Where(permDict.ContainsKey).Select(p => permDict[p]);
        await AssignPermissionsToRoleAsync(chatAdminRole.Id, chatPermIds);

        // The same filtering as above, applied to the trading keys.
        var tradingPermIds = tradingPermissions.Keys.Where(permDict.ContainsKey).Select(p => permDict[p]);
        await AssignPermissionsToRoleAsync(tradingAdminRole.Id, tradingPermIds);

        // 4. ایجاد کاربر پیش‌فرض Admin
        var adminUser = await _context.AppUsers.FirstOrDefaultAsync(u => u.Username == "admin");

        // The admin is created, and linked to SuperAdmin, only when no user named admin exists. An
        // existing admin keeps its password and roles, and its role link is not rechecked.
        if (adminUser == null)
        {
            // BCrypt.HashPassword salts the value, so only the hash is stored and the stored text
            // differs from run to run.
            adminUser = new AppUser
            {
                Username = "admin",
                DisplayName = "مدیر سیستم",
                PasswordHash = BCrypt.Net.BCrypt.HashPassword("CHANGE_ME_ADMIN_PASSWORD"),
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };

            _context.AppUsers.Add(adminUser);
            // The user is saved before the link is built, so adminUser.Id holds the key assigned
            // by this save.
            await _context.SaveChangesAsync();

            _context.AppUserRoles.Add(new AppUserRole
            {
                UserId = adminUser.Id,
                RoleId = superAdminRole.Id
            });
            // A second save is used for the link row alone.
            await _context.SaveChangesAsync();

            _logger.LogInformation("کاربر سیستمی Admin اولیه ایجاد شد.");
        }

        // ==========================================
        // 5. درج تنظیمات عمومی و داینامیک اصلی سیستم (System Configs)
        // ==========================================
        var jsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // 5.1. تنظیمات پیش‌فرض نگاشت کدهای عمومی سیستم قدیمی دلفی
        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "Legacy.SystemCodes"))
        {
            // Anonymous object whose property names become JSON keys unchanged, since no naming
            // policy is set. For example, the first entry serializes as
            // "SaleBac":{"Code":-5,"Title":…}.
            var codesDict = new
            {
                SaleBac = new { Code = -5, Title = "كرايه و هزينه بار" },
                Takhfifat = new { Code = 2, Title = "تخفيفات و سوز بازار" },
                SandoghHojreh = new { Code = 5, Title = "صندوق حجره" },
                HesabHojreh = new { Code = 8, Title = "حساب حجره" },
                VaradBardasht = new { Code = 11, Title = "واريز و برداشت" },
                ForoshNaghdi = new { Code = 12, Title = "فروش نقدي" },
                KosourSandogh = new { Code = 13, Title = "کسورات و اضافات صندوق" },
                Kargari = new { Code = 14, Title = "کارگري" },
                TakhlieBar = new { Code = 31, Title = "تخليه بار" },
                FroushRoozaneh = new { Code = 34, Title = "فروش روزانه" },
                Takmil = new { Code = 91, Title = "تکميل شد" }
            };

            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "Legacy.SystemCodes",
                Value = JsonSerializer.Serialize(codesDict, jsonOptions),
                Description = "کدها و عناوین پایه‌ای مرتبط با سیستم قدیمی دلفی"
            });
            // Each JSON setting block saves on its own, so a failure in a later block leaves the
            // earlier settings stored.
            await _context.SaveChangesAsync();
        }

        // 5.2. تنظیمات مسیریاب دامنه سراسری سیستم (Global Shortcut Domain)
        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "Global.SystemDomain"))
        {
            // Stored as a plain string, not JSON, unlike the neighbouring settings.
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "Global.SystemDomain",
                Value = "https://chat.example",
                Description = "دامنه اصلی سامانه جهت تولید لینک‌های پیامکی و دانلود"
            });
            await _context.SaveChangesAsync();
        }

        // 5.3. تنظیمات جامع و داینامیک سامانه پیامکی (SMS Provider Settings)
        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "Global.SmsSettings"))
        {
            // The whole SMS configuration is stored as one JSON value under a single key. Changing
            // one field later means rewriting that JSON; rerunning the seeder does not touch it
            // once the key exists.
            var smsSettings = new SmsGlobalSettingsDto
            {
                IsActive = true,
                BaseUrl = "https://edge.ippanel.com/v1/api/",
                SendEndpoint = "send",
                PatternEndpoint = "send",
                AuthHeaderName = "Authorization",
                AuthHeaderPrefix = "",
                ApiKey = "YOUR_SMS_API_KEY",
                SenderNumber = "+980000000000",
                SupportNumber = "09000000001",
                AdminNotificationMobiles = new List<string> { "09000000002", "09000000001" }
            };

            // Serialized with the same relaxed encoder as the other JSON settings.
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "Global.SmsSettings",
                Value = JsonSerializer.Serialize(smsSettings, jsonOptions),
                Description = "تنظیمات زیرساختی و داینامیک پنل پیامک"
            });
            await _context.SaveChangesAsync();
        }

        // 5.4. تنظیمات کانال‌های پیام‌رسان (Messenger APIs)
        if (!await _context.GlobalSettings.AnyAsync(x => x.Key == "Global.MessengerSettings"))
        {
            // Three channels share the MessengerConfigDto shape. Texts in braces such as {token},
            // {botUsername} and {payload} are stored literally inside the URL templates.
            var messengerSettings = new MessengerGlobalSettingsDto
            {
                Bale = new MessengerConfigDto
                {
                    IsActive = true,
                    BotUsername = "SampleErpBot",
                    Token = "YOUR_BALE_BOT_TOKEN",
                    ApiUrl = "https://tapi.bale.ai/bot{token}/sendMessage",
                    BotStartLinkTemplate = "https://ble.ir/{botUsername}?start={payload}"
                },
                Eitaa = new MessengerConfigDto
                {
                    IsActive = true,
                    BotUsername = "sample_erp_app",
                    Token = "YOUR_EITAA_BOT_TOKEN",
                    ApiUrl = "https://eitaayar.ir/api/bot{token}/sendMessage",
                    BotStartLinkTemplate = "https://eitaa.com/{botUsername}?start={payload}"
                },
                Rubika = new MessengerConfigDto
                {
                    IsActive = true,
                    BotUsername = "SampleErpBot",
                    Token = "YOUR_RUBIKA_BOT_TOKEN",
                    ApiUrl = "https://botapi.rubika.ir/v3/{token}/sendMessage",
                    BotStartLinkTemplate = "https://rubika.ir/{botUsername}?start={payload}"
                }
            };

            // Stored under one key, so the three channels are seeded together or not at all.
            _context.GlobalSettings.Add(new Quanobex.Shared.Kernel.Domain.AppSetting
            {
                Key = "Global.MessengerSettings",
                Value = JsonSerializer.Serialize(messengerSettings, jsonOptions),
                Description = "تنظیمات زیرساختی و داینامیک پیام‌رسان‌های ایرانی"
            });
            await _context.SaveChangesAsync();
            // Logged only when the messenger setting is newly inserted.
            _logger.LogInformation("تنظیمات یکپارچه پیام‌رسان‌ها در دیتابیس ثبت شدند.");
        }
    }

    /// <summary>
    /// متد کمکی برای دریافت یا ایجاد یک نقش (Role) در دیتابیس
    /// </summary>
    private async Task<AppRole> GetOrCreateRoleAsync(string roleName, string description)
    {
        // A role is matched by Name. An existing role is returned unchanged, so a different
        // description passed here is ignored.
        var role = await _context.AppRoles.FirstOrDefaultAsync(r => r.Name == roleName);
        if (role == null)
        {
            role = new AppRole
            {
                Name = roleName,
                Description = description
            };
            // The new role is saved at once rather than batched, so callers can read role.Id
            // immediately.
            _context.AppRoles.Add(role);
            await _context.SaveChangesAsync();
            _logger.LogDebug("نقش {RoleName} به سیستم افزوده شد.", roleName);
        }
        return role;
    }

    /// <summary>
    /// متد کمکی برای تخصیص دسترسی‌ها به نقش‌ها
    /// </summary>
    private async Task AssignPermissionsToRoleAsync(int roleId, IEnumerable<int> permissionIds)
    {
        // Tracks whether any link was queued, so an all-existing set causes no save and no log
        // entry.
        var hasChanges = false;
        foreach (var permId in permissionIds)
        {
            // Queries the database, not links still pending in the tracker, so permissionIds must
            // be distinct. That holds for the callers: Ids from one table, and keys from one
            // dictionary.
            var exists = await _context.AppRolePermissions.AnyAsync(rp => rp.RoleId == roleId && rp.PermissionId == permId);
            if (!exists)
            {
                _context.AppRolePermissions.Add(new AppRolePermission
                {
                    RoleId = roleId,
                    PermissionId = permId
                });
                hasChanges = true;
            }
        }

        if (hasChanges)
        {
            // All new links for the role are written in one save after the loop.
            await _context.SaveChangesAsync();
            _logger.LogDebug("دسترسی‌ها برای نقش با شناسه {RoleId} بروزرسانی شدند.", roleId);
        }
    }
}
