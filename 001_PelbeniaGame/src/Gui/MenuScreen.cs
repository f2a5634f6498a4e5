using Pelbenia.Core.Formats.Gui;
using Godot;
using Pelbenia.Game.Ui;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A game menu screen. The single menu scene (<see cref="GameMenu"/>) hides every control
/// node except the one matching the visible screen, so each scene's authored layout lives
/// in exactly one place (the .tscn). A screen owns that scene's behaviour: navigation,
/// option flows, and for the level selects it builds the button grid at runtime and keeps
/// its focus, save-state, and thumbnails in sync with the data.
/// </summary>
public abstract class MenuScreen
{
    /// <summary>Refreshes the screen's dynamic contents (e.g. save state). Called each time
    /// the menu is (re)shown.</summary>
    public abstract void Refresh(GuiView view);

    /// <summary>Builds the screen's runtime controls into <paramref name="menu"/>. Called
    /// when the screen becomes visible, before <see cref="Refresh"/>; screens whose
    /// controls are scene-authored need not override it.</summary>
    public virtual void Build(GuiView view, GameMenu menu) { }

    /// <summary>Gamepad B / Esc. Returns true if the screen consumed it.</summary>
    public virtual bool Back() => false;

    /// <summary>Called when the screen is hidden, so it can release its controls and timers.</summary>
    public virtual void Hidden() { }

    /// <summary>A key press while this screen is visible. Returns true if it was handled;
    /// <paramref name="isAction"/> maps the event to an input action name.</summary>
    public virtual bool HandleKey(InputEventKey key, System.Func<string, bool> isAction) => false;

    /// <summary>The settled view for the button-prompt footer — live state a screen has that
    /// the saved values don't yet show, e.g. settings sliders dragged since the last apply.</summary>
    public virtual GuiView PadView(GuiView view) => view;

    /// <summary>The <c>ButtonBackground</c> tag of the selected control, for the footer glyph.</summary>
    public virtual string PadSelected => null;

    /// <summary>Button-hint text for <paramref name="command"/> in this screen, or null so
    /// the shared map applies.</summary>
    public virtual string PadHint(UiNavCommand command) => null;

    /// <summary>String asset that replaces the row hint in skins whose prompt art doesn't
    /// cover this screen — e.g. the settings B adjusts the row, the skin's B goes back.</summary>
    public virtual int PadHintStrRef(UiNavCommand command) => -1;

    /// <summary>Hint suppressed while <paramref name="view"/> holds. Private button maps
    /// replace the shared A/B hints and are the only conflicts.</summary>
    public virtual GuiView PadHintView(GuiView view) => PadView(view);

    /// <summary>Re-publish the footer hints after a stored value changed off-screen.</summary>
    public virtual void PadUpdate() { }

    /// <summary>Hides the controls that <paramref name="view"/> finds for the given tags.</summary>
    protected static void Hide(GuiView view, params string[] tags)
    {
        // Tags that find no control are skipped, so a skin lacking one of them hides the rest
        // without failing. An empty tag list does nothing.
        foreach (var tag in tags)
            if (view.Find(tag) is { } node) node.Visible = false;
    }

    /// <summary>Sets (or clears) the text of a scene-authored control.</summary>
    protected static void SetText(GuiView view, string tag, string text)
    {
        // A null text is passed straight to the control. A missing tag leaves the screen unchanged
        // rather than throwing.
        if (view.Find(tag) is { } node) node.Text = text;
    }
}
