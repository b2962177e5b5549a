namespace Quanobex.Shared.Application.Interfaces;

/// <summary>
/// How prominently a client shows a notification.
/// </summary>
public enum NotificationSeverity
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
