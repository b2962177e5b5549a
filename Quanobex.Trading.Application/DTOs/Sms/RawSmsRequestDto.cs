/*
 * Carries a mobile number, an optional Message or PatternCode, and a Parameters dictionary that
 * starts empty.
 */
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Sms;

public class RawSmsRequestDto
{
    public string Mobile { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string? PatternCode { get; set; }
    public Dictionary<string, string>? Parameters { get; set; } = new();
}
