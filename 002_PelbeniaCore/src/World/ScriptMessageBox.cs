using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// One engine message-box request, carrying the text already resolved: a stock
/// strref goes through the TLK and gains the token substitution, a literal string
/// goes through the substitution alone.
/// </summary>
public sealed record ScriptMessageRequest(int StrRef, string Text, string Icon);

/// <summary>
/// The script message-box coordinator, minus the widget.
///
/// While a box is up the world is paused under its own MessageBox source; the host
/// presents the request and reports back when the player dismisses it. A host with
/// no window up yet just prints the line and carries on.
/// </summary>
public sealed class ScriptMessageBox
{
    private readonly GameWorld _world;

    public ScriptMessageBox(GameWorld world) => _world = world;

    public event Action<ScriptMessageRequest>? Requested;

    public ScriptMessageRequest? Current { get; private set; }

    public bool IsOpen => Current != null;

    /// <summary>
    /// `DisplayMessageBox` ships a game-string reference; it is read from the TLK as an
    /// unsigned strref and the substitution tokens are applied. The icon is a texture
    /// name handed straight to the window.
    /// </summary>
    public void Show(int strRef, string icon)
    {
        // The cast reads negative strrefs as large unsigned values rather than rejecting them.
        ShowText(strRef, _world.SubstituteTokens(_world.Data.Tlk.GetString((uint)strRef)), icon);
    }

    /// <summary>
    /// Presents already-resolved text: records it as the current request, pauses the
    /// world and raises <see cref="Requested"/>. Without a listener the line is only
    /// logged.
    /// </summary>
    public void ShowText(int strRef, string text, string icon)
    {
        var request = new ScriptMessageRequest(strRef, text, icon);
        // With no listener nothing is recorded and the world is not paused, so IsOpen stays false.
        if (Requested == null)
        {
            _world.Log($"message box (no window): {strRef} \"{text}\"{(icon.Length > 0 ? " icon " + icon : "")}");
            return;
        }

        // Current is set before pausing and raising the event so a listener that reads it, or
        // closes straight away, sees this request.
        Current = request;
        // The pause is tagged with the MessageBox source so that Closed can lift it by source.
        _world.Pause(PauseSource.MessageBox, GameWorld.PausedStrRef);
        if (_world.Trace)
        {
            _world.Log($"[trace] {_world.Time:0.00}s DisplayMessageBox {strRef}{(icon.Length > 0 ? " icon " + icon : "")}: paused");
        }
        Requested(request);
    }

    /// <summary>
    /// Dismissal - clears the current request and lifts the pause.
    /// </summary>
    public void Closed()
    {
        // Closing with no box up does nothing, so a repeated dismissal does not unpause the world.
        if (Current == null)
        {
            return;
        }

        Current = null;
        // Dismissal also lifts the Player and AutoPause sources, so any pause of those kinds taken
        // while the box was up ends here too.
        _world.Unpause(PauseSource.Player | PauseSource.AutoPause | PauseSource.MessageBox);
    }
}

/// <summary><c>DisplayMessageBox</c>.</summary>
public static class ScriptMessageBoxFunctions
{
    public static EngineFunctionRegistry RegisterMessageBox(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("DisplayMessageBox", call =>
        {
            // The icon argument is optional; without it the empty string means no icon, and the
            // log lines omit the icon part.
            w.MessageBox.Show(call.GetInt(0), call.PassedArguments > 1 ? call.GetString(1) : "");
            return EngineResult.Void;
        });
        return r;
    }
}
