namespace Quanobex.Chat.Application.DTOs;

public abstract class BaseReportResultDto
{
    public int Id { get; set; }
    /// <summary>
    /// Row number from the older numbering, kept next to Id, which is the current key.
    /// </summary>
    public int LegacyId { get; set; } // شماره ردیف قدیمی (basnum)
    public string? FollowUpDate { get; set; } // تاریخ پیگیری
    public string? FollowUpDescription { get; set; } // توضیح پیگیری
    /// <summary>
    /// Starts as an empty list, so callers can enumerate Tags without a null check.
    /// </summary>
    public List<TagDto> Tags { get; set; } = new();
}
