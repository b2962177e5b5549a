/*
 * Fixed text values for legacy fax types, profit balance types, person keywords and fax-detail
 * comments; because they are const fields, each value is compiled into every caller that uses it.
 */
namespace Quanobex.Shared.Application.Constants;

/// <summary>
/// ثوابت و نام‌های رزرو شده و سینگلتون‌های قطعی دیتابیس لگسی (x2000)
/// بدون هیچگونه جستجوی پویا در جداول برای جلوگیری از تغییرات غیرمنتظره در دیتابیس کاربر نهایی
/// </summary>
public static class LegacyConstants
{
    #region Fax TypesName

    public const string ChequeReceipt = "دريافت چك";
    public const string ChequePayment = "پرداخت چك";
    public const string EndorsedCheque = "خرج چك";
    public const string Passed = "شده";
    /// <summary>
    /// Alias that holds exactly the same text as Passed.
    /// </summary>
    public const string PassedCheque = Passed;
    public const string NotPassed = "نشده";
    public const string Returned = "برگشت";

    public const string CashReceipt = "دريافت نقد";
    public const string CashPayment = "پرداخت نقد";
    public const string TransferReceipt = "دريافت حواله";
    public const string TransferPayment = "پرداخت حواله";
    public const string CashAtScale = "نقدي پاي باسكول";
    public const string Miscellaneous = "متفرقه";
    public const string InternalTransferWithdrawal = "برداشت انتقال حساب ها";
    public const string InternalTransferDeposit = "پرداخت انتقال حساب ها";

    #endregion

    #region ProfitBalanceType Types

    public const string Purchase = "خريداري";
    public const string Partnership = "شراكت";
    public const string Consignment = "اماني";

    #endregion

    #region Special Keywords In CheckPerson

    public const string InternalTransferPersonName = "واريز و برداشت";
    public const string NormalFax = "معمولي";
    public const string UnknownPerson = "نامشخص";

    #endregion

    #region Special Keywords In FaxDetail's Comment

    /// <summary>
    /// The stretching characters between the letters belong to the value, so the same word typed
    /// without them will not compare equal.
    /// </summary>
    public const string DiscountComment = "تـخـفـيـف";
    public const string LaborComment = "کارگري";
    public const string TipComment = "دشت بار";
    public const string UnloadComment = "تخليه";
    public const string LoaderComment = "بارچين";
    /// <summary>
    /// CashFreightComment and TransferFreightComment begin with this same text, so a prefix or
    /// contains test on FreightComment matches them too; test the longer values first when telling
    /// them apart.
    /// </summary>
    public const string FreightComment = "كرايه";
    public const string CashFreightComment = "كرايه نقدی";
    public const string TransferFreightComment = "كرايه حواله";

    #endregion

    #region FaxDetail's Comment (Bascul-Related)

    /// <summary>
    /// The trailing opening parenthesis here and the trailing space in ToMachinePrefix are part of
    /// the prefixes, so whatever follows starts right after them.
    /// </summary>
    public const string FromBoothPrefix = "از حجره(";
    public const string ToMachinePrefix = "به ماشين ";

    #endregion
}
