namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم DattReeshRsh.status
/// </summary>
public enum ReceptionMode
{
    /// <summary>قالب گردان وزنی معمولی (رسید تجمعی) - خرید معدن (روزانه)</summary>
    Aggregated = 1,

    /// <summary>قالب کالای ورودی (کارتکس گردان) - موجودی از معدن</summary>
    Itemized = 2,

    /// <summary>ثبت واحد (رسید تجمعی کنترلی) - هر دو معدن خرید و موجودی</summary>
    UnifiedLegacy = 3
}
