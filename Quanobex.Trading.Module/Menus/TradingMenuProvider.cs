/*
 * Supplies the Trading module's navigation entries to the shared menu system through the
 * IModuleMenuProvider contract. The provider exposes a module name, a module-level sort key and a
 * configuration-driven switch. GetMenus builds a fixed list of 27 items, each with an id, Persian
 * title, client route, icon name, per-item order and one required permission. The only state is
 * the injected configuration, which the switch reads on every access. The menu content itself is
 * hard-coded and never depends on configuration.
 */
using Microsoft.Extensions.Configuration;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Application.Menus.Models;

namespace Quanobex.Trading.Module.Menus;

/// <summary>
/// Registered as a singleton in TradingModuleDefinition, so one instance and its configuration
/// reference live for the whole application lifetime.
/// </summary>
public class TradingMenuProvider : IModuleMenuProvider
{
    /// <summary>
    /// The only field, used solely by IsEnabled. GetMenus ignores configuration entirely.
    /// </summary>
    private readonly IConfiguration _configuration;

    public TradingMenuProvider(IConfiguration configuration)
    {
        // Stores the reference without reading any values, so a missing configuration section
        // causes no failure at construction.
        _configuration = configuration;
    }

    /// <summary>
    /// Matches both the Name of TradingModuleDefinition and the Modules:Trading configuration
    /// section that IsEnabled reads.
    /// </summary>
    public string ModuleName => "Trading";
    /// <summary>
    /// A sort key for the module as a whole. It is separate from the per-item Order values inside
    /// GetMenus, which only rank entries within this module.
    /// </summary>
    public int Order => 1;
    /// <summary>
    /// The key is read on each access rather than cached at construction, so a reloaded
    /// configuration value takes effect on the next check. A missing key yields true, so menus are
    /// on by default. A value that cannot be converted to bool makes GetValue throw instead of
    /// falling back to the default.
    /// </summary>
    public bool IsEnabled => _configuration.GetValue<bool>("Modules:Trading:EnableMenus", true);

    /// <summary>
    /// Builds a new list and new item objects on every call. A caller that sorts, filters or edits
    /// the returned items therefore cannot affect any other caller or a later call.
    /// </summary>
    public List<Quanobex.Shared.Application.Menus.Models.MenuItem> GetMenus()
    {
        // Items are written already in ascending Order, and every route starts with /trading/.
        // Entry 15's route and permission, Trading:AdvanceContracts:View, match the view
        // permission on AdvanceContractsController.
        return new List<Quanobex.Shared.Application.Menus.Models.MenuItem>
        {
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                // Each Id is "Trading" followed by the same number as its Order, running 1 to 27
                // without gaps or duplicates. Each item lists exactly one permission of the form
                // Trading:Area:View. Two permissions are shared between items:
                // Trading:CargoDispatches:View gates entries 10 and 11, and Trading:Finance:View
                // gates entries 17 and 20. Granting either one therefore reveals both of its
                // entries.
                Id = "Trading1",
                Title = "پذیرش بار",
                Route = "/trading/cargo-receptions",
                Icon = "FaTruck",
                Order = 1,
                RequiredPermissions = new List<string> { "Trading:CargoReceptions:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading2",
                Title = "ارزیابی کیفی",
                Route = "/trading/cargo-grading",
                Icon = "FaStarHalfAlt",
                Order = 2,
                RequiredPermissions = new List<string> { "Trading:CargoGrading:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading3",
                Title = "موجودی بار",
                Route = "/trading/cargo-inventory",
                Icon = "FaBoxes",
                Order = 3,
                RequiredPermissions = new List<string> { "Trading:CargoInventory:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading4",
                Title = "قیمت‌گذاری انبار",
                Route = "/trading/cargo-pricing",
                Icon = "FaTags",
                Order = 4,
                RequiredPermissions = new List<string> { "Trading:CargoPricing:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading5",
                Title = "فروش تک‌محصول",
                Route = "/trading/single-sale",
                Icon = "FaShoppingCart",
                Order = 5,
                RequiredPermissions = new List<string> { "Trading:SingleSale:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading6",
                Title = "صندوق فروش",
                Route = "/trading/pos",
                Icon = "FaCashRegister",
                Order = 6,
                RequiredPermissions = new List<string> { "Trading:Pos:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading7",
                Title = "لیست فاکتورها",
                Route = "/trading/sales-invoices",
                Icon = "FaFileInvoice",
                Order = 7,
                RequiredPermissions = new List<string> { "Trading:SalesInvoices:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading8",
                Title = "قیمت‌گذاری فروش",
                Route = "/trading/sale-pricing",
                Icon = "FaMoneyCheckAlt",
                Order = 8,
                RequiredPermissions = new List<string> { "Trading:SalePricing:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading9",
                Title = "داشبورد موجودی بار",
                Route = "/trading/reception-dashboard",
                Icon = "FaTruckLoading",
                Order = 9,
                RequiredPermissions = new List<string> { "Trading:ReceptionDashboard:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading10",
                Title = "داشبورد ارسال بار",
                Route = "/trading/dispatch-dashboard",
                Icon = "FaRoute",
                Order = 10,
                RequiredPermissions = new List<string> { "Trading:CargoDispatches:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading11",
                Title = "ارسال بار",
                Route = "/trading/cargo-dispatches",
                Icon = "FaShippingFast",
                Order = 11,
                RequiredPermissions = new List<string> { "Trading:CargoDispatches:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading12",
                Title = "جابجایی بار",
                Route = "/trading/location-transfers",
                Icon = "FaExchangeAlt",
                Order = 12,
                RequiredPermissions = new List<string> { "Trading:LocationTransfers:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading13",
                Title = "ورود انبار",
                Route = "/trading/warehouse-inbounds",
                Icon = "FaWarehouse",
                Order = 13,
                RequiredPermissions = new List<string> { "Trading:WarehouseInbounds:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading14",
                Title = "خروج انبار",
                Route = "/trading/warehouse-issues",
                Icon = "FaDolly",
                Order = 14,
                RequiredPermissions = new List<string> { "Trading:WarehouseIssues:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading15",
                Title = "مساعده",
                Route = "/trading/advance-contracts",
                Icon = "FaFileSignature",
                Order = 15,
                RequiredPermissions = new List<string> { "Trading:AdvanceContracts:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading16",
                Title = "پرداخت کرایه",
                Route = "/trading/freight-payments",
                Icon = "FaHandHoldingUsd",
                Order = 16,
                RequiredPermissions = new List<string> { "Trading:FreightPayments:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading17",
                Title = "خزانه",
                Route = "/trading/finance",
                Icon = "FaMoneyBillWave",
                Order = 17,
                RequiredPermissions = new List<string> { "Trading:Finance:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading18",
                Title = "مدیریت چک‌ها",
                Route = "/trading/cheques",
                Icon = "FaMoneyCheck",
                Order = 18,
                RequiredPermissions = new List<string> { "Trading:Cheques:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading19",
                Title = "دخل روزانه",
                Route = "/trading/finance-daily-report",
                Icon = "FaCalculator",
                Order = 19,
                RequiredPermissions = new List<string> { "Trading:FinanceDailyReport:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading20",
                Title = "موجودی بانکی",
                Route = "/trading/bank-statements",
                Icon = "FaLandmark",
                Order = 20,
                RequiredPermissions = new List<string> { "Trading:Finance:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading21",
                Title = "مشتریان",
                Route = "/trading/customers",
                Icon = "FaUserTag",
                Order = 21,
                RequiredPermissions = new List<string> { "Trading:Customers:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading22",
                Title = "صاحبان بار",
                Route = "/trading/shippers",
                Icon = "FaUserTie",
                Order = 22,
                RequiredPermissions = new List<string> { "Trading:Shippers:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading23",
                Title = "رانندگان",
                Route = "/trading/drivers",
                Icon = "FaIdCard",
                Order = 23,
                RequiredPermissions = new List<string> { "Trading:Drivers:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading24",
                Title = "محصولات",
                Route = "/trading/products",
                Icon = "FaBoxOpen",
                Order = 24,
                RequiredPermissions = new List<string> { "Trading:Products:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading25",
                Title = "حساب‌های بانکی",
                Route = "/trading/system-bank-accounts",
                Icon = "FaCreditCard",
                Order = 25,
                RequiredPermissions = new List<string> { "Trading:BankAccounts:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading26",
                Title = "کالاهای انبار",
                Route = "/trading/warehouse-items",
                Icon = "FaBox",
                Order = 26,
                RequiredPermissions = new List<string> { "Trading:WarehouseItems:View" }
            },
            new Quanobex.Shared.Application.Menus.Models.MenuItem
            {
                Id = "Trading27",
                Title = "همگام‌سازی",
                Route = "/trading/pending-syncs",
                Icon = "FaServer",
                Order = 27,
                RequiredPermissions = new List<string> { "Trading:Sync:View" }
            }
        };
    }
}
