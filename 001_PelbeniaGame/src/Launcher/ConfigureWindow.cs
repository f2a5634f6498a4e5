using System.Linq;
using Pelbenia.Core;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Godot;

namespace Pelbenia.Game.Launcher;

/// Configure one mod: its submods, as switches — or as radios, for a mod whose submods pick one of. The first install shows Continue; editing an install shows Save.
public sealed partial class ConfigureWindow : ActionModal
{
    private readonly Func<Control, string, Control> _name;
    private readonly VBoxContainer _rows;
    private readonly Button _continue;
    private readonly Button _save;
    private readonly HBoxContainer _multipleBox;
    private readonly CheckButton _multipleToggle;
    private readonly TooltipIcon _multipleWarning;
    private readonly Label _replacing;
    private bool _pickOne;
    private bool _multiple;   // a pick-one mod's allow-multiple toggle
    private Mod? _mod;
    private System.Action<IReadOnlyList<string>, bool>? _onDone;   // ...and allow multiple
    private System.Action? _onCancel;

    public ConfigureWindow(Func<Control, string, Control> name, Button close)
        : base("ModsConfigure", width: 520, icon: "settings", close)
    {
        _name = name;
        // Allow multiple — only a pick-one mod shows it; off, its submods work as radios below.
        _multipleBox = new HBoxContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _multipleBox.AddThemeConstantOverride("separation", 8);
        _multipleWarning = (TooltipIcon)name(new TooltipIcon
        {
            Texture = LauncherAssets.Icon("warning", 16),
            Modulate = LauncherTheme.Warn,
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            CustomMinimumSize = new Vector2(16, 20),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = AllowMultipleWarning,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Help,
            Visible = false,
        }, "Configure.MultipleWarning");
        _multipleBox.AddChild(_multipleWarning);
        var multipleText = LauncherTheme.Label(AllowMultiple, 14, LauncherTheme.Muted, wrap: false);
        multipleText.VerticalAlignment = VerticalAlignment.Center;
        _multipleBox.AddChild(multipleText);
        _multipleToggle = (CheckButton)name(new ModToggle
        {
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        }, "Configure.Multiple");
        _multipleToggle.Toggled += SetMultiple;
        _multipleBox.AddChild(_multipleToggle);
        // The allow-multiple row goes in the header, to the left of the ×.
        if (Header is { } header)
        {
            header.AddChild(_multipleBox);
            header.MoveChild(_multipleBox, close.GetIndex());
        }
        _rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 6);
        Content.AddChild(_rows);
        _replacing = LauncherTheme.Label("", 13, LauncherTheme.Warn, wrap: false);
        _replacing.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _replacing.Visible = false;
        Content.AddChild(name(_replacing, "Configure.Replacing"));
        name(AddAction(Strings.T("launcher.common.cancel"), Cancel), "Configure.Cancel");
        _continue = (Button)name(AddAction(Strings.T("launcher.common.continue"), Done, primary: true), "Configure.Continue");
        _save = (Button)name(AddAction(Strings.T("launcher.configure.save"), Done, primary: true), "Configure.Save");
    }

    /// The mod shown, while the window is open.
    public Mod? ShownMod => Visible ? _mod : null;

    public static string AllowMultiple => Strings.T("launcher.configure.allow_multiple");
    public static string AllowMultipleWarning => Strings.T("launcher.configure.allow_multiple_warning");

    /// The submods to install, in place order.
    public IReadOnlyList<string> Chosen => _chosen;

    /// Show a mod to configure; `chosen` is the mod's current install. `first` — the install asking is the first: the button is Continue rather than Save. A pick-one `mod`'s submods work as radios — unless it allows multiple, which shows this window's toggle.
    public void Show(Mod mod, IReadOnlyList<string> chosen, bool first, Func<string, string?> unavailable, System.Action<IReadOnlyList<string>, bool> onDone, System.Action onCancel, bool pickOne = false, bool multiple = false)
    {
        _mod = mod;
        _unavailable = unavailable;
        _pickOne = pickOne;
        // A stale multiple flag from a switch mod can't turn a later pick-one mod's radios into
        // switches.
        _multiple = pickOne && multiple;   // the toggle only exists on pick-one mods
        _onDone = onDone;
        _onCancel = onCancel;
        Title.Text = mod.Title;
        _continue.Visible = first;
        _save.Visible = !first;
        _multipleBox.Visible = pickOne;
        // Set without a signal, so reopening doesn't run SetMultiple and rebuild the rows or log a
        // toggle the user never made.
        _multipleToggle.SetPressedNoSignal(_multiple);
        _multipleWarning.Visible = _multiple;
        // Unavailable submods are dropped from the current install before anything shows, so a
        // reopened install never starts with one ticked; the list then goes into place order.
        _chosen = [.. ModSubmods.Ordered(mod, chosen.Where(id => unavailable(id) is null))];
        // As radios only one can stay: with a saved install of three, only the first in place
        // order is kept.
        if (Radios && _chosen.Count > 1) _chosen = [_chosen[0]];
        BuildRows();
        ShowTicks();
        Open();
    }

    /// This mod's submods work as radios rather than switches: it picks one, and doesn't allow multiple.
    private bool Radios => _pickOne && !_multiple;

    private readonly List<(ModSubmod Submod, BaseButton Toggle, string? Reason, string Tooltip)> _shown = [];
    private Func<string, string?> _unavailable = (_) => null;

    /// The chosen submods, in place order.
    private List<string> _chosen = [];

    private void BuildRows()
    {
        if (_mod is not { } mod) return;
        // Removed before QueueFree so the rebuilt rows are the container's only children at once,
        // not after the frame ends.
        foreach (var child in _rows.GetChildren(false))
        {
            _rows.RemoveChild(child);
            child.QueueFree();
        }
        _shown.Clear();
        foreach (var submod in mod.Submods)
        {
            var reason = _unavailable(submod.Id);
            var tooltip = Describe(mod, submod, reason);
            // A radio where they work as radios; a switch where any number can be ticked (and for a mod allowing multiple).
            // The radios are flat, drawn with the launcher's own marks (see Radio).
            BaseButton toggle = Radios ? Radio() : new ModToggle { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            toggle.FocusMode = Control.FocusModeEnum.None;
            toggle.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            // As radios, a submod that needs others can't be picked alone, so it is greyed; as
            // switches it stays open and Toggle brings its needs along.
            toggle.Disabled = reason is not null || (Radios && submod.Needs.Count > 0);
            _name(toggle, "Configure.Toggle." + submod.Id);
            var id = submod.Id;
            // The id is copied into a local so each row's handler ticks its own submod.
            toggle.Toggled += _ => Tick(id, _);
            _rows.AddChild(Row(submod, reason, tooltip, toggle));
            _shown.Add((submod, toggle, reason, tooltip));
        }
    }

    /// A flat radio, with the launcher's marks.
    internal static CheckBox Radio()
    {
        CheckBox radio = new() { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            radio.AddThemeStyleboxOverride(state, new StyleBoxEmpty { ContentMarginTop = 3, ContentMarginBottom = 3 });
        radio.AddThemeIconOverride("checked", LauncherAssets.Mark(radio: true, on: true));
        radio.AddThemeIconOverride("unchecked", LauncherAssets.Mark(radio: true, on: false));
        // A disabled radio always shows the off mark, even if its submod is chosen, so a greyed
        // row never reads as picked.
        radio.AddThemeIconOverride("checked_disabled", LauncherAssets.Mark(radio: true, on: false));
        radio.AddThemeIconOverride("unchecked_disabled", LauncherAssets.Mark(radio: true, on: false));
        return radio;
    }

    /// A submod row: its title, a NEW GAME chip where the submod needs one, its info icon and the mark.
    private Control Row(ModSubmod submod, string? reason, string tooltip, BaseButton toggle)
    {
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 32) };
        row.AddThemeConstantOverride("separation", 8);
        // A row reads faint both when unavailable and when greyed only because it is a radio with
        // needs.
        var off = reason is not null || toggle.Disabled;
        var title = LauncherTheme.Label(submod.Title, 14, off ? LauncherTheme.Faint : LauncherTheme.Text, wrap: false);
        title.VerticalAlignment = VerticalAlignment.Center;   // the words sit mid the controls
        row.AddChild(title);
        if (submod.SaveLevel == ModSaveLevel.NewGame)
            row.AddChild(LauncherScreen.NewGameChip());
        // The description (and the needs/conflict notes) live on a ⓘ tooltip.
        row.AddChild(_name(new TooltipIcon
        {
            Texture = LauncherAssets.Icon("info", 16),
            Modulate = LauncherTheme.Muted,
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            CustomMinimumSize = new Vector2(16, 20),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = tooltip,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Help,
        }, "Configure.Info." + submod.Id));
        row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        row.AddChild(toggle);
        return row;
    }

    /// The wording for a submod's tooltip.
    private static string Describe(Mod mod, ModSubmod submod, string? reason)
    {
        var lines = new List<string> { submod.Title };
        if (submod.Description.Length > 0) lines.Add(submod.Description);
        if (submod.SaveLevel == ModSaveLevel.NewGame) lines.Add(LauncherScreen.NewGameLine);
        if (ModSubmods.NeedsText(mod, submod.Id) is { } needs) lines.Add(needs);
        if (reason is not null) lines.Add("⚠ " + reason);
        return string.Join('\n', lines);
    }

    private void Tick(string id, bool on)
    {
        // Close can fire Toggled with no mod shown; without this guard Tick would touch a null
        // mod.
        if (_mod is null) return;   // a stray toggle-reset from a cancel's close
        // A radio goes straight to that submod; a switch toggles in among the others.
        _chosen = Radios ? [id] : [.. ModSubmods.Toggle(_mod, _chosen, id, on).Where(c => _shown.Any(s => s.Submod.Id == c && s.Reason is null))];
        ShowTicks();
    }

    /// Allow multiple: reads as a radio or a switch. Off, a chosen submod must fit as a radio — extras leave; either way the rows rebuild and the notice settles.
    private void SetMultiple(bool on)
    {
        // Only a pick-one mod has the toggle; a late signal after closing finds no mod and is
        // ignored.
        if (_mod is null || !_pickOne) return;
        _multiple = on;
        _multipleWarning.Visible = on;
        // Turning multiple off keeps the first chosen in place order, matching what Show does for
        // radios.
        if (!on && _chosen.Count > 1) _chosen = [_chosen[0]];
        ConsoleLog.Print($"launcher: mods: configure {_mod.Id}: allow multiple {(on ? "on" : "off")}");
        // The rows rebuild because the button kind changes: radios become switches and back.
        BuildRows();
        ShowTicks();
    }

    private void ShowTicks()
    {
        foreach (var (submod, toggle, _, _) in _shown)
            toggle.SetPressedNoSignal(_chosen.Contains(submod.Id));
        // The replacing notice only applies to a pick-one mod that allows multiple; radios and
        // switch mods always show none.
        var replacing = _mod is not { } mod || !_pickOne || !_multiple ? [] : ModSubmods.Replacing(mod, _chosen);
        var notice = string.Join('\n', replacing);
        // Logged only when the notice text changes, so repeated ShowTicks calls don't repeat
        // lines; the log gets the English wording whatever the shown language.
        if (notice != _replacing.Text && _mod is { } shown)
            foreach (var line in replacing.Count != 0 ? Strings.InEnglish(() => ModSubmods.Replacing(shown, _chosen)) : [])
                ConsoleLog.Print($"launcher: mods: configure {shown.Id}: shows \"{line}\"");
        _replacing.Text = notice;
        _replacing.Visible = replacing.Count > 0;
    }

    /// <summary>
    /// A copy is handed over, so later ticks don't change the list the caller kept.
    /// </summary>
    private void Done() { if (Visible) _onDone?.Invoke([.. _chosen], _multiple); }

    /// Leave without choosing: close, then call back the cancel.
    public void Cancel()
    {
        if (!Visible) return;
        // Callbacks are cleared before Close so anything Close sets off can't call Done or Cancel
        // a second time, and the cancel runs once, after the window is shut.
        var onCancel = _onCancel;
        _onDone = null;
        _onCancel = null;
        Close();
        onCancel?.Invoke();
    }

    /// Close without calling back.
    public void Finish()
    {
        // Used after the caller has already acted on Done, so neither callback runs again.
        _onDone = null;
        _onCancel = null;
        Close();
    }

    /// Lines for the diagnostic log — the configure window and each of the mod's submods on it, by id; tooltips' line breaks as \n.
    public void Describe(List<string> lines)
    {
        if (!Visible || _mod is null)
        {
            lines.Add("configure=closed");
            return;
        }
        lines.Add($"configure=open mod={_mod.Id} button={(_continue.Visible ? "continue" : "save")} chosen={string.Join(',', _chosen)} " +
            $"pickone={(_pickOne ? 1 : 0)} multiple={(_multiple ? 1 : 0)} replacing={_replacing.Text.Replace("\n", "\\n")}");
        foreach (var (submod, toggle, reason, tooltip) in _shown)
        {
            // Unavailable takes precedence over greyed, and greyed over the tick, matching how the
            // row is drawn.
            var state = reason is not null ? "unavailable" : toggle.Disabled ? "greyed" : toggle.ButtonPressed ? "on" : "off";
            lines.Add($"configure.submod.{submod.Id}={state} kind={(toggle is CheckBox ? "radio" : "switch")} newgame={(submod.SaveLevel == ModSaveLevel.NewGame ? 1 : 0)} tooltip={tooltip.Replace("\n", "\\n")}");
        }
    }
}
