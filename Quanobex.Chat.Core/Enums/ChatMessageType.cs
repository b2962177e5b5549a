namespace Quanobex.Chat.Core.Enums;

public enum ChatMessageType
{
    /// <summary>Normal human-typed text message.</summary>
    Text     = 0,
    /// <summary>Automated system status update.</summary>
    System   = 1,
    /// <summary>Point-in-time data snapshot posted by a module command.</summary>
    Snapshot = 2,
    /// <summary>Human-to-human action notification (tag/follow-up added/removed).</summary>
    Action   = 3
}
