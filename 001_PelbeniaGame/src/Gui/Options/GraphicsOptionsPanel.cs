/*
 * Builds four option screens on the OptionsPanel base. Each screen finds its named controls in
 * Build, attaches help text and click or slider handlers, and reads the option values back onto
 * the controls in Refresh. The graphics screen writes brightness, shadows and grass straight into
 * the live options and pushes the resolution and advanced screens onto the host. The advanced
 * screen edits a draft that only the OK path commits, and it asks first on Escape when the draft
 * has unapplied changes. The resolution popup keeps a highlighted row index that hover and the
 * arrow keys move, and applies rows through static helpers that switch the window mode, place the
 * window and record the size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The graphics options screen: the brightness slider, the buttons to the
/// resolution and advanced graphics screens, and the shadow and grass rows.
/// </summary>
public sealed class GraphicsOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optgraphics";
    protected override GuiControlNode InitialSelection => Find("SLI_GAMMA");

    private string? _grassLabel;

    protected override void Build()
    {
        var slider = Find("SLI_GAMMA");
        if (slider != null)
        {
            Describe(slider, 42310);   // SLIDERHELP
            // Each slider move writes brightness into the live options at once, with no draft;
            // Refresh later sets the slider back from that value.
            slider.SliderChanged += (_, value) => Options.Graphics.Brightness = value;
        }
        if (Find("LBL_GAMMA") is { } label) label.Clickable = false;
        Describe(Find("BTN_RESOLUTION"), 47967);   // OC_RESOLUTION
        // A new panel is created on every click, so no instance state carries over between visits
        // to these screens.
        OnClick("BTN_RESOLUTION", () => Host.Push(new ResolutionOptionsPanel()));
        OnClick("BTN_ADVANCED", () => Host.Push(new AdvancedGraphicsOptionsPanel()));
        if (Find("CB_SHADOWS") is { } shadows)
        {
            shadows.OptionsCheckBox = true;
            Describe(shadows, 47951);   // OC_SHADOWS
            shadows.Clicked += _ =>
            {
                Options.Graphics.ToggleShadows();
                // The box takes the option's value as read after the toggle, rather than flipping
                // Checked, so it always matches what the graphics options hold.
                shadows.Checked = Options.Graphics.Shadows;
            };
        }
        if (Find("CB_GRASS") is { } grass)
        {
            grass.OptionsCheckBox = true;
            // The control's own caption is captured once, before ShowGrass replaces grass.Text
            // with caption plus level name; a second Build keeps the first capture rather than the
            // composed text.
            _grassLabel ??= grass.Text;
            // The help text is produced lazily through the delegate, and a null description
            // becomes an empty string.
            Describe(grass, () => Fit(() => OptionsSchema.GrassDistance.DisplayDescription ?? ""));
            grass.Clicked += _ =>
            {
                // The level cycles through three values: 0 to 1, 1 to 2, and 2 + 1 = 3, which
                // wraps to 0 by the modulo.
                var level = (OptionsScreenRows.GrassLevel(Options) + 1) % 3;
                OptionsScreenRows.SetGrassLevel(Options, level);
                ShowGrass(grass);
            };
            ShowGrass(grass);
        }
    }

    /// <summary>
    /// The box is checked for any level above 0, and the text joins the caption and the level name
    /// through the localized row template; an empty or missing caption falls back to the game's
    /// grass word.
    /// </summary>
    private void ShowGrass(GuiControlNode grass)
    {
        var level = OptionsScreenRows.GrassLevel(Options);
        grass.Checked = level > 0;
        var label = string.IsNullOrEmpty(_grassLabel)
            ? Fit(() => GameStrings.Get(GameWords.Grass)) : _grassLabel;
        grass.Text = Fit(() => Strings.T("options.common.row_value", label, OptionsScreenRows.GrassLevelName(level)));
    }

    public override void Refresh()
    {
        // The shadow rule is enforced before Shadows is read, so the checkbox shows the state
        // after the rule has been applied.
        Options.Graphics.EnforceShadowRule();
        if (Find("SLI_GAMMA") is { } slider) slider.SliderValue = Options.Graphics.Brightness;
        if (Find("CB_SHADOWS") is { } shadows) shadows.Checked = Options.Graphics.Shadows;
        if (Find("CB_GRASS") is { } grass) ShowGrass(grass);
    }

    /// <summary>
    /// Default resets the live graphics settings directly, because this screen edits no draft.
    /// </summary>
    protected override void Default() => Options.Graphics.SetGraphicsDefaults();
}

/// <summary>
/// The advanced graphics screen: texture quality, anti-aliasing, anisotropy,
/// frame buffer, soft shadows and vertical sync. The rows edit a draft that is
/// committed on OK and dropped on cancel.
/// </summary>
public sealed class AdvancedGraphicsOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optgraphicsadv";
    protected override GuiControlNode InitialSelection => Find("BTN_TEXQUAL")!;

    /// <summary>
    /// Whether the renderer cannot apply anti-aliasing; the row then says so.
    /// </summary>
    private static bool AntiAliasingUnavailable =>
        RenderPath.Unavailable(OptionsSchema.AntiAliasing);

    /// <summary>
    /// Assigned in Build; any use before Build runs would hit null.
    /// </summary>
    private AdvancedGraphicsDraft _draft = null!;
    /// <summary>
    /// The click handler below switches on these exact tag strings, so a new row also needs a
    /// matching case there; otherwise its click only refreshes.
    /// </summary>
    private static readonly (string Tag, int Help)[] Checks = [
        ("CB_FRAMEBUFF", 47957),   // OC_FRAMEBUFFER
        ("CB_SOFTSHADOWS", 47953), // OC_SOFTSHADOWS
        ("CB_VSYNC", 47969),       // OC_VSYNC
    ];

    private ArrowPicker _texture = null!, _antiAliasing = null!, _anisotropy = null!;

    protected override void Build()
    {
        _draft = new AdvancedGraphicsDraft(
            Options.Graphics,
            null,
            true,
            true);
        _texture = new ArrowPicker(View, "BTN_TEXQUAL");
        _antiAliasing = new ArrowPicker(View, "BTN_ANTIALIAS");
        _anisotropy = new ArrowPicker(View, "BTN_ANISOTROPY");
        foreach (var node in _texture.Controls) Describe(node, 47965);     // OC_TEXQUAL
        foreach (var node in _antiAliasing.Controls)
        {
            // Availability is checked once here, so the help text stays fixed for the life of this
            // panel.
            if (AntiAliasingUnavailable)
                Describe(node, () => Fit(() => Strings.T("options.common.unavailable_renderer")));
            else
                Describe(node, 47971);                                      // OC_ANTIALIAS
        }
        foreach (var node in _anisotropy.Controls) Describe(node, 47961);  // OC_ANISOTROPY
        if (_texture.Left is { } textureLeft) textureLeft.Clicked += _ => StepTexture(-1);
        if (_texture.Right is { } textureRight) textureRight.Clicked += _ => StepTexture(1);
        if (_antiAliasing.Left is { } antiLeft) antiLeft.Clicked += _ => StepAntiAliasing(-1);
        if (_antiAliasing.Right is { } antiRight) antiRight.Clicked += _ => StepAntiAliasing(1);
        if (_anisotropy.Left is { } anisoLeft) anisoLeft.Clicked += _ => StepAnisotropy(-1);
        if (_anisotropy.Right is { } anisoRight) anisoRight.Clicked += _ => StepAnisotropy(1);
        foreach (var (tag, help) in Checks)
        {
            if (Find(tag) is not { } node) continue;
            node.OptionsCheckBox = true;
            Describe(node, help);
            // Each handler captures its own loop tag, because foreach gives each iteration a fresh
            // variable.
            node.Clicked += _ =>
            {
                switch (tag)
                {
                    case "CB_FRAMEBUFF":
                        _draft.FrameBuffer = !_draft.FrameBuffer;
                        break;
                    case "CB_SOFTSHADOWS":
                        _draft.SoftShadows = !_draft.SoftShadows;
                        break;
                    case "CB_VSYNC":
                        _draft.VSync = !_draft.VSync;
                        break;
                }
                Refresh();
            };
        }
        OnClick("BTN_CANCEL", Back);
    }

    /// <summary>
    /// Callers reach this only after a value really changed, so no tick sounds when a picker is
    /// already at its end.
    /// </summary>
    private void Stepped() { GuiControlNode.PlaySound(1); Refresh(); }

    private void StepTexture(int delta)
    {
        var next = TextureQualityPicker.Step(_draft.TextureQuality, delta);
        // Step returns the same value at either end, and the method then leaves without a sound or
        // a refresh.
        if (next == _draft.TextureQuality) return;
        _draft.TextureQuality = next;
        Stepped();
    }

    private void StepAntiAliasing(int delta)
    {
        // While the renderer cannot apply anti-aliasing, both the arrows and the left/right keys
        // leave the draft unchanged; Previous and Next return null past the ends.
        if (AntiAliasingUnavailable) return;
        var next = delta < 0 ? AntiAliasingPicker.Previous(_draft.AntiAliasing) : AntiAliasingPicker.Next(_draft.AntiAliasing);
        if (next is null) return;
        _draft.AntiAliasing = next.Value;
        Stepped();
    }

    private void StepAnisotropy(int delta)
    {
        // The bound of 16 is passed both to the check and to the step, so the two always agree on
        // the upper limit.
        if (delta < 0
            ? !AnisotropyPicker.CanStepLeft(_draft.Anisotropy)
            : !AnisotropyPicker.CanStepRight(_draft.Anisotropy, 16))
            return;
        _draft.Anisotropy = delta < 0
            ? AnisotropyPicker.Left(_draft.Anisotropy)
            : AnisotropyPicker.Right(_draft.Anisotropy, 16);
        Stepped();
    }

    /// <summary>
    /// Direction keys go to whichever picker owns the focused node and report that they were
    /// handled; any other node falls back to the base behaviour.
    /// </summary>
    protected override bool LeftRight(GuiControlNode node, int direction)
    {
        if (_texture.Owns(node)) StepTexture(direction);
        else if (_antiAliasing.Owns(node)) StepAntiAliasing(direction);
        else if (_anisotropy.Owns(node)) StepAnisotropy(direction);
        else return base.LeftRight(node, direction);
        return true;
    }

    /// <summary>
    /// Only the draft is reset; the live options change only if OK later commits it.
    /// </summary>
    protected override void Default() => _draft.Default();

    /// <summary>
    /// This is the OK path: commit, log, then call base.Back directly so that this class's Back,
    /// which logs a cancel, is skipped.
    /// </summary>
    protected override void BackButton()
    {
        _draft.Commit();
        ConsoleLog.Print($"options: advanced graphics OK (texture quality {_draft.TextureQuality}, AA {_draft.AntiAliasing}, anisotropy {_draft.Anisotropy}, " +
            $"frame buffer {_draft.FrameBuffer}, soft shadows {_draft.SoftShadows}, v-sync {_draft.VSync})");
        base.Back();
    }
    /// <summary>
    /// The cancel path leaves without committing, so the draft's edits are dropped.
    /// </summary>
    public override void Back()
    {
        ConsoleLog.Print("options: advanced graphics cancelled");
        base.Back();
    }
    public override void Escape()
    {
        // With no unapplied changes, or when Ask returns false, the panel leaves as a cancel; when
        // Ask returns true, the callback later chooses OK (apply) or cancel.
        if (!_draft.HasUnappliedChanges || !UnappliedChanges.Ask(Host.Confirm, apply => { if (apply) BackButton(); else Back(); }, Gui.Data.TextPage))
            Back();
    }
}

/// <summary>
/// The resolution list as a popup box, with the current window size
/// highlighted when it opens. OK or clicking a row applies that row and
/// closes the box. Reached from the graphics screen's RESOLUTION button.
/// </summary>
public sealed class ResolutionOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optresolution";
    protected override bool Popup => true;

    /// <summary>
    /// The rows, built when the panel is built.
    /// </summary>
    private IReadOnlyList<ResolutionRow> _rows = Array.Empty<ResolutionRow>();
    /// <summary>
    /// -1 means no row is highlighted; Apply ignores it.
    /// </summary>
    private int _highlighted = -1;

    /// <summary>
    /// Looked up on every access; it is null when the control is missing or is not a list box.
    /// </summary>
    private GuiListBox? List => Find("LB_RESOLUTIONS") as GuiListBox;

    /// <summary>
    /// Both the plain and the exclusive full-screen modes count as full screen.
    /// </summary>
    private static bool FullScreen =>
        DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;

    protected override void Build()
    {
        _rows = Rows();
        if (List is { } list)
        {
            list.RowHovered += index =>
            {
                // Negative indices and the row already highlighted are ignored, so the tick plays
                // only when the highlight moves.
                if (index >= 0 && index != _highlighted)
                {
                    _highlighted = index;
                    GuiControlNode.PlaySound(1);   // the hover ticks
                    ShowRows();
                }
            };
            list.RowClicked += Apply;
        }
        // With no highlight (-1) the OK button does nothing.
        OnClick("BTN_OK", () => Apply(_highlighted));
        OnClick("BTN_CANCEL", Back);
    }

    /// <summary>The current resolution marked and in view when the list opens.</summary>
    internal override void Opened()
    {
        // The highlight is computed before base.Opened, and the list scrolls to it only when a
        // current row was found.
        _highlighted = CurrentRow(_rows);
        base.Opened();
        if (_highlighted >= 0) List?.EnsureVisible(_highlighted);
    }

    public override void Refresh() => ShowRows();

    private void ShowRows()
    {
        // All rows are rebuilt each time; the text depends on the full-screen state, and only the
        // highlighted index is marked checked.
        List?.SetRows(_rows.Select((row, i) => new GuiRow(
            Fit(() => row.Text(FullScreen)),
            Checked: i == _highlighted)).ToList(), true);
    }

    /// <summary>Applies a row at once and closes, as OK and a row click do.</summary>
    public void Apply(int index)
    {
        // For example, index -1 from an empty highlight, or any index at or past the row count,
        // returns without applying or closing.
        if (index < 0 || index >= _rows.Count) return;
        ApplyRow(Options, _rows[index]);
        GuiControlNode.PlaySound(0);
        Host.Pop(this);
    }

    /// <summary>
    /// The rows, built from the display modes and the size of the screen the
    /// window is on.
    /// </summary>
    internal static IReadOnlyList<ResolutionRow> Rows()
    {
        // The size of the screen the window is currently on is passed as a tuple next to the
        // display modes.
        var screen = DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen());
        return ResolutionList.Build(DisplayModes.List(), (screen.X, screen.Y));
    }

    /// <summary>The row to show highlighted for the running state.</summary>
    internal static int CurrentRow(IReadOnlyList<ResolutionRow> rows)
    {
        var window = DisplayServer.WindowGetSize();
        return ResolutionList.Current(rows, window.X, window.Y);
    }

    internal static bool IsFullScreen => FullScreen;

    /// <summary>
    /// Applies one row: the full-screen toggle flips full screen; a window size
    /// leaves full screen first, sets the window and writes the size.
    /// </summary>
    internal static void ApplyRow(GameOptions options, ResolutionRow row)
    {
        if (row.FullScreenToggle)
        {
            // The toggle row flips whatever the current mode is.
            SetFullScreen(options, !FullScreen);
            return;
        }
        var size = new Vector2I(row.Width, row.Height);
        if (FullScreen)
        {
            // Full screen is left before the window is sized, so the new size applies to a
            // windowed window.
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }
        SetWindow(size);
        Written(options, size, fullScreen: false);
    }

    /// <summary>
    /// Switches full screen on or off. When leaving full screen, or when already
    /// full screen, the recorded window size is used if there is one; otherwise
    /// the current window size. The result is written to the settings.
    /// </summary>
    internal static void SetFullScreen(GameOptions options, bool fullScreen)
    {
        // Entering full screen from a window uses the current window size, e.g. 1280x720. Leaving
        // full screen, or re-entering it, uses the remembered WindowSize, e.g. (1600, 900), when
        // one is set, and otherwise the current size.
        var size = (!fullScreen || FullScreen)
            && options.Graphics.WindowSize is { } remembered
                ? new Vector2I(remembered.Item1, remembered.Item2)
                : DisplayServer.WindowGetSize();
        if (fullScreen)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        else
        {
            // The mode is switched to windowed before the window is placed at the chosen size.
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            SetWindow(size);
        }
        Written(options, size, fullScreen);
    }

    /// <summary>
    /// The size is saved for the window preload whether or not the options write succeeded, and the
    /// log notes which happened.
    /// </summary>
    private static void Written(GameOptions options, Vector2I size, bool fullScreen)
    {
        var wrote = options.Graphics.WriteWindowMode(size.X, size.Y, fullScreen);
        WindowPreload.Save(size);
        ConsoleLog.Print($"options: resolution {size.X}x{size.Y} {(fullScreen ? "full screen" : "windowed")}{(wrote ? ", written" : ", not written")}");
    }

    /// <summary>
    /// Enter applies the highlighted row; up and down move the highlight.
    /// </summary>
    public override bool HandleKey(InputEventKey key)
    {
        // Echo events from a held key are skipped, so holding Enter or an arrow does not repeat.
        if (!key.Echo)
            switch (key.Keycode)
            {
                case Key.Enter or Key.KpEnter:
                    Apply(_highlighted);
                    return true;
                case Key.Up or Key.Down:
                {
                    // The index is clamped to the rows: Down from -1 gives 0, and Up at 0 stays at
                    // 0, though the tick still plays.
                    _highlighted = Math.Clamp(_highlighted + (key.Keycode == Key.Up ? -1 : 1), 0, _rows.Count - 1);
                    GuiControlNode.PlaySound(1);
                    List?.EnsureVisible(_highlighted);
                    ShowRows();
                    return true;
                }
            }
        return base.HandleKey(key);
    }

    /// <summary>
    /// Places the window at the given size.
    /// </summary>
    internal static void SetWindow(Vector2I size) => StartupWindow.Place(size);
}

/// <summary>
/// Audio options.
/// </summary>
public sealed class SoundOptionsPanel : OptionsPanel
{
    protected override string GuiName => "optsound";
    protected override GuiControlNode? InitialSelection => Find("SLI_MUSIC");

    /// <summary>
    /// A shared table of slider tag, caption tag and help id, read on every access.
    /// </summary>
    private static IReadOnlyList<(string Tag, string Label, int Help)> Sliders => OptionsScreenRows.SoundSliders;

    protected override void Build()
    {
        foreach (var (tag, label, help) in Sliders)
        {
            // The caption is made unclickable even when its slider is missing; a missing slider is
            // then skipped.
            if (Find(label) is { } caption) caption.Clickable = false;
            if (Find(tag) is not { } slider) continue;
            Describe(slider, help);
            // Each slider writes the volume keyed by its own captured tag.
            slider.SliderChanged += (_, value) => OptionsScreenRows.SetSoundVolume(Options.Sound, tag, value);
        }
        if (Find("BTN_ADVANCED") is { } advanced) advanced.Visible = false;
    }

    public override void Refresh()
    {
        var sound = Options.Sound;
        // Each slider found is set from the stored volume for its tag.
        foreach (var (tag, _, _) in Sliders)
            if (Find(tag) is { } slider) slider.SliderValue = OptionsScreenRows.SoundVolume(sound, tag);
    }

    protected override void Default() => Options.Sound.SetDefaults();
}
