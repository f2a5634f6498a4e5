namespace Pelbenia.Core.Game;

/// <summary>
/// The placed parts of a dialog screen; absent parts are <c>null</c>.
/// </summary>
public sealed record ConversationFrame(ScreenRect TopBar, ScreenRect BottomBar, ScreenRect? Message,
    ScreenRect? TopLine, ScreenRect? Replies);
