/*
 * Holds warehouse issue settings: single-copy printing, CodeDigits of 2, and SMS on creation
 * switched on.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class WarehouseIssueSettingsDto
{
    // --- چاپ رسید ---
    public bool PrintTwoCopies { get; set; } = false;
    public int CodeDigits { get; set; } = 2;
    public bool SendSmsOnCreated { get; set; } = true;
}
