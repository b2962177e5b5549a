namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// An SMS/messenger text template looked up by Key; a pattern template is sent by PatternCode with PatternParams.
/// </summary>
public class AppSmsTemplate : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? Template { get; set; }
    public bool IsPattern { get; set; }
    public string? PatternCode { get; set; }
    public string? PatternParams { get; set; }
    public bool IsActive { get; set; }
}
