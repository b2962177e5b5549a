/*
 * Iranian banks and credit institutions with stored numeric codes; each member carries a Display
 * attribute name that UI code reading DataAnnotations metadata can show instead of the identifier.
 */
using System.ComponentModel.DataAnnotations;

namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم ENApp.Base.EnumData.IranianBank
/// </summary>
public enum IranianBank
{
    /// <summary>
    /// Codes are fixed numbers, not positions: the sequence skips 10 and 33, so inserting or
    /// renumbering members would change what stored values mean.
    /// </summary>
    [Display(Name = "اداره معاملات ریالی بانک مرکزی")]
    Markazi = 1,

    [Display(Name = "بانک صنعت و معدن")]
    SanatMadan = 2,

    [Display(Name = "بانک ملت")]
    Mellat = 3,

    [Display(Name = "بانک رفاه کارگران")]
    Refah = 4,

    [Display(Name = "بانک مسکن")]
    Maskan = 5,

    [Display(Name = "بانک سپه")]
    Sepah = 6,

    [Display(Name = "بانک کشاورزی")]
    Keshavarzi = 7,

    [Display(Name = "بانک ملی ایران")]
    Melli = 8,

    [Display(Name = "بانک تجارت")]
    Tejarat = 9,

    /// <summary>
    /// Value 11 follows 9 here; no member uses 10.
    /// </summary>
    [Display(Name = "بانک صادرات ایران")]
    Saderat = 11,

    [Display(Name = "بانک توسعه صادرات ایران")]
    ToseeSaderat = 12,

    [Display(Name = "پست بانک")]
    PostBank = 13,

    [Display(Name = "بانک توسعه تعاون")]
    ToseeTaavon = 14,

    [Display(Name = "موسسه اعتباری توسعه")]
    ToseeEtebari = 15, // در اصل نام پایه: BankTosee

    [Display(Name = "بانک کارآفرین")]
    Karafarin = 16,

    [Display(Name = "بانک پارسیان")]
    Parsian = 17,

    [Display(Name = "بانک اقتصاد نوین")]
    EghtesadNovin = 18,

    [Display(Name = "بانک سامان")]
    Saman = 19,

    [Display(Name = "بانک پاسارگاد")]
    Pasargad = 20,

    [Display(Name = "بانک سرمایه")]
    Sarmayeh = 21,

    [Display(Name = "بانک سینا")]
    Sina = 22,

    [Display(Name = "بانک قرض‌الحسنه مهر ایران")]
    MehrIran = 23,

    [Display(Name = "بانک شهر")]
    Shahr = 24,

    [Display(Name = "بانک آینده")]
    Ayandeh = 25,

    [Display(Name = "بانک انصار")]
    Ansar = 26,

    [Display(Name = "بانک گردشگری")]
    Gardeshgari = 27,

    [Display(Name = "بانک حکمت ایرانیان")]
    Hekmat = 28,

    [Display(Name = "بانک دی")]
    Dey = 29,

    [Display(Name = "بانک ایران زمین")]
    IranZamin = 30,

    [Display(Name = "بانک قرض الحسنه رسالت")]
    Resalat = 31,

    [Display(Name = "بانک خاورمیانه")]
    Khavarmianeh = 32,

    /// <summary>
    /// Value 34 follows 32; no member uses 33.
    /// </summary>
    [Display(Name = "بانک قوامین")]
    Ghavamin = 34,

    [Display(Name = "موسسه مالی و اعتباری کوثر")]
    Kosar = 35,

    [Display(Name = "موسسه مالی واعتباری عسگریه")]
    Askarieh = 36,

    [Display(Name = "بانک ایران ونزوئلا")]
    Venezuela = 37,

    /// <summary>
    /// Highest value is 38; a default zero matches no member.
    /// </summary>
    [Display(Name = "موسسه نور")]
    Noor = 38
}
