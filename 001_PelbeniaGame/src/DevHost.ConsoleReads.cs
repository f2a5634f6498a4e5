using System.Numerics;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;
using MathF = System.MathF;
using ScreenRect = Pelbenia.Core.Automation.ScreenRect;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

/// <summary>
/// The dev-only instrumentation used to drive the engine from the outside — the
/// console's reads, the HUD marks and the diagnostic dumps.
/// </summary>
internal sealed partial class DevHost
{
    /// <summary>Records one control's report; past <see cref="MaxOverflowLines"/> lines
    /// only the count keeps growing.</summary>
    private static void Report(UiRoot root, Control c, string kind, float by, Rect2 r, List<string> lines,
        ref int count)
    {
        count++;
        // The limit applies to stored lines only. Count still includes every control, so a report
        // can state how many were left unlisted.
        if (lines.Count >= MaxOverflowLines)
        {
            return;
        }

        // Invariant culture keeps the report identical across machine locales, so tests can
        // compare it as text.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        lines.Add(string.Create(inv, $"  {root.Name}/{root.GetPathTo(c, false)} kind={kind} by={by:0} "
            + $"rect={r.Position.X:0},{r.Position.Y:0},{r.Size.X:0},{r.Size.Y:0}"));
    }

    /// <summary>
    /// Binds the console reads that answer from live state, so a command can wait on them.
    /// </summary>
    private void BindWaitables(ConsoleRegistry r)
    {
        // The answer is "1" or "0", or empty when the object has no creature view. Waiting
        // commands can tell "not yet" apart from "no view".
        r.BindRead("creature.view_pose_pending", c => ViewOf(c.Object()) is { } view
            ? (view.Visual.Visual.PosePending ? "1" : "0") : "");
        r.BindRead("creature.view_tilt", c => ViewOf(c.Object()) is { } view
            ? GroundTiltDegrees(view).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "");
        // The view can outlive its Godot visual node. The validity check keeps the read from
        // touching a freed instance, and answers empty instead.
        r.BindRead("creature.view_model", c => ViewOf(c.Object()) is { } view && GodotObject.IsInstanceValid(view.Visual.Visual)
            ? view.Visual.Visual.Model.Name : "");
        // The dangly state's second value is scaled by a thousand for millimetre output, so 0.0125
        // reads as 12.50.
        r.BindRead("creature.view_dangly_mm", c => ViewOf(c.Object()) is { } view
            && GodotObject.IsInstanceValid(view.Visual.Visual)
            ? (view.Visual.Visual.DanglyState().Item2 * 1000f)
                .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : "");
        // On-screen objects against all armatures.
        r.BindRead("view.visobjects", _ =>
        {
            // Without a live culling node there is nothing to count, and the read still answers in
            // the same on-screen/total shape.
            if (_main._roomCulling is not { } cull || !GodotObject.IsInstanceValid(cull))
            {
                return "0/0";
            }

            var (onscreen, armatures) = cull.ObjectCounts();
            return $"{onscreen}/{armatures}";
        });

        r.BindReadKeyed("ui.control", c => ReadGuiControl(c.Args));

        // A single word resolves as [view], two as [view, control].
        r.Bind("ui.control", c =>
        {
            // Exactly one or two words are accepted. Zero words, or a third word, is a usage
            // error.
            if (!c.Has(0) || c.Has(2))
            {
                throw c.Usage();
            }

            var path = c.Has(1) ? $"{c.Arg(0)}.{c.Arg(1)}" : c.Arg(0);
            // The echoed key repeats the dotted path, so the line reads like the keyed read's own
            // output.
            return $"ui.control.{path}=" + ReadGuiControl(c.Has(1) ? [c.Arg(0), c.Arg(1)] : [c.Arg(0)]);
        });

        // With no interaction state, the cursor reads as 1.
        r.BindRead("ui.cursor", _ => (_main._interaction?.Cursor ?? 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));

        r.BindRead("ui.cursorshown", _ => _main._cursors?.Shown ?? "system");

        r.BindRead("ui.focus", _ => FocusOwnerName());

        // The focus reticle, the hover reticle and the focus arrow each get both a tag-only read
        // and a keyed read.
        BindHudMark(r, "ui.focusreticle", FocusReticleMark);
        BindHudMark(r, "ui.hoverreticle", HoverReticleMark);
        BindHudMark(r, "ui.focusarrow", FocusArrowMark);
    }

    /// <summary>One reticle's read paths, both through the same mark: the tag-only read
    /// and the keyed form.</summary>
    private static void BindHudMark(ConsoleRegistry r, string path, Func<HudMark> mark)
    {
        r.BindRead(path, _ => HudMarkField.Read(mark(), null));
        r.BindReadKeyed(path, c => HudMarkField.ReadKeyed(mark(), c.Args));
    }

    /// <summary>The targeting band, <see cref="HudMark.None"/> with nothing on the reticle.</summary>
    private HudMark FocusReticleMark() => MarkHud is { } hud && hud.FocusReticleObject is { } obj
        && hud.FocusReticleRect is { } r
        ? new(true, obj.Tag, hud.CombatReticle && !hud.FocusMine ? "combat"
            : hud.FocusMine ? "mine"
            : hud.FocusHostile ? "hostile" : "friendly",
            Window(r), null)
        : HudMark.None;

    /// <summary>The hover band under the same conditions as the targeting band.</summary>
    private HudMark HoverReticleMark() => MarkHud is { } hud && hud.HoverReticleObject is { } obj
        && hud.HoverReticleRect is { } r
        ? new(true, obj.Tag, hud.HoverMine ? "mine"
            : hud.HoverHostile ? "hostile" : "friendly",
            Window(r), null)
        : HudMark.None;

    /// <summary>
    /// The arrow band, in the same shape as the reticles, plus the arrow's second value passed as
    /// the mark's extra field. With no arrow it is HudMark.None.
    /// </summary>
    private HudMark FocusArrowMark() => MarkHud is { } hud
        && hud.FocusArrowObject is { } obj && hud.FocusArrow is { } a
        ? new(true, obj.Tag, hud.FocusHostile ? "hostile" : "friendly",
            Window(a.Item1), a.Item2)
        : HudMark.None;

    /// <summary>
    /// A HUD whose Godot instance was freed counts as absent, so every mark falls back to None
    /// rather than reading a disposed node.
    /// </summary>
    private Hud? MarkHud => _main._screens?.Hud is { } hud && GodotObject.IsInstanceValid(hud) ? hud : null;

    private static ScreenRect Window(Rect2 r) => new(r.Position.X, r.Position.Y, r.Size.X, r.Size.Y);

    /// <summary>
    /// How far the visual's up-axis is off world-up, in degrees, from the ground tilt
    /// matrix the view targets.
    /// </summary>
    private static float GroundTiltDegrees(CreatureView view)
    {
        var up = Vector3.Transform(Vector3.UnitZ, view.Visual.GroundTilt);
        // The Z component of the tilted unit Z is the cosine of the tilt angle. Rounding can push
        // it slightly past ±1, where Acos returns NaN, so it is clamped first. An up of (0, 0.5,
        // 0.866) reads as 30.0 degrees.
        return Mathf.RadToDeg(MathF.Acos(Math.Clamp(up.Z, -1f, 1f)));
    }

    /// <summary>
    /// Routes <c>ui.control</c> reads: a HUD control name goes to the HUD read, anything
    /// else is looked up among the open GUI controls, topmost first.
    /// </summary>
    private string ReadGuiControl(IReadOnlyList<string> keys)
    {
        // The HUD's own control names are matched first and sent to the HUD read. Only other names
        // reach the GUI lookup.
        if (keys.Count >= 1 && UiControlName.Is(keys[0]))
        {
            return ReadUiControl(keys);
        }

        // Entries come topmost first, so a tag shared by several open views resolves to the one on
        // top.
        var entries = GuiControlsTopmostFirst(out _);
        return GuiControlField.Read(keys, entries,
            node => new GuiControlFacts(
                    node.Text ?? "",
                    node.Disabled,
                    node.Selectable,
                    ControlScreenRect(node),
                    node is GuiListBox list ? list.FirstVisible : null),
                out var error)
                ?? throw new ConsoleException(error ?? "ui.control: no such control");
    }

    /// <summary>
    /// Reads one of Pelbenia's controls (<c>ui/...</c>): its text while it is shown, or the
    /// field given (shown, disabled, rect).
    /// </summary>
    private string ReadUiControl(IReadOnlyList<string> keys)
    {
        var field = keys.Count == 2 ? keys[1].ToLowerInvariant() : "text";
        if (keys.Count > 2 || field is not ("text" or "shown" or "disabled" or "rect"))
        {
            throw new ConsoleException("ui.control: expected ui/... and at most a field (text|shown|disabled|rect)");
        }

        var name = UiControlName.Parse(keys[0]);
        // Every field but the text matches a hidden control too, so shown can answer 0.
        var entry = UiControlLookup.Pick(name, UiControlsTopmostFirst(), field != "text", out _, out var error)
            ?? throw new ConsoleException(error ?? "ui.control: no such control");
        var control = entry.Control;
        return field switch
        {
            "shown" => entry.Shown ? "1" : "0",
            "disabled" => UiDisabled(control) ? "1" : "0",
            "rect" => UiPartRect(control, name.Parts).Rect.ToString(),
            _ => (control switch { UiText t => t.Text, UiButton b => b.Label, Label l => l.Text, _ => "" }).Replace("\n", "\\n"),
        };
    }

    /// <summary>
    /// What holds the keyboard focus: a GUI control as <c>view/tag</c> (its tag alone
    /// outside a view), anything else as its own node name, <c>none</c> without one.
    /// </summary>
    private string FocusOwnerName()
    {
        if (_main.GetViewport()?.GuiGetFocusOwner() is not { } owner)
        {
            return "none";
        }

        if (owner is GuiControlNode node)
        {
            // The walk goes up the whole parent chain, so a control nested inside containers still
            // finds the view that owns it.
            for (var parent = node.GetParent(); parent != null; parent = parent.GetParent())
            {
                if (parent is GuiView gui)
                {
                    return $"{gui.GuiName}/{node.Definition.Tag}";
                }
            }

            // A control outside any GuiView reports its bare tag.
            return node.Definition.Tag;
        }

        // A focus owner that is not a GUI control reports its node name.
        return owner.Name.ToString();
    }

    /// <summary>The console's text and error colours.</summary>
    private static readonly Color ConsoleTextColor = new(0.86f, 0.87f, 0.85f);
    private static readonly Color ConsoleErrorColor = new(0.93f, 0.48f, 0.44f);

    /// <summary><c>pip_sheet</c>'s fixed multipliers.</summary>
    private static readonly float[] PipSheetScales = [5f / 12f, 2f / 3f, 5f / 6f, 1f, 4f / 3f, 2f];

    /// <summary>The button prompts the inspect window checks, in request order.</summary>
    private static readonly Prompt[] CheckPrompts =
    [
        new("Select", PadButton.South, Mouse: MouseInput.Left, Context: InputContexts.PCGUI),
        new("Back", PadButton.East, Context: InputContexts.PCGUI, Key: "ESC"),
        new("Use (DefaultAction)", PadButton.West, "DefaultAction"),
        new("Party (ChangeChar)", PadButton.North, "ChangeChar"),
        new("Prev target", PadButton.LeftStickPress, "SelectPrev"),
        new("Next target", PadButton.RightStickPress, "SelectNext"),
        new("Prev tab", PadButton.LeftTrigger, Context: InputContexts.PCGUI, Key: "LEFT_ARROW"),
        new("Next tab", PadButton.RightTrigger, Context: InputContexts.PCGUI, Key: "RIGHT_ARROW"),
        new("Move", PadButton.DpadLeft, "ActionUp"),
        new("Camera", PadButton.DpadDown, Context: InputContexts.PCGUI,
            Mouse: MouseInput.Right),
        new("Unbound action (L3)", PadButton.LeftStick, "NoSuchAction"),
        new("Stealth (R3)", PadButton.RightStick, Context: InputContexts.PCGUI, Key: "NUMPAD4"),
        new("Scroll", PadButton.DpadUp, Context: InputContexts.PCGUI, Mouse: MouseInput.WheelUp),
        new("D-pad", PadButton.DpadUp, Context: InputContexts.PCGUI, Key: "UP_ARROW"),
        new("Up", PadButton.DpadRight, Context: InputContexts.PCGUI, Key: "PAGEUP"),
        new("Equip", PadButton.DpadLeft, "Equip"),
        new("Menu", PadButton.Start, "GUI"),
        new("Map", PadButton.Select, "Map"),
        new("Disabled", PadButton.South, Context: InputContexts.PCGUI, Key: "SPACE") { Disabled = true },
    ];

    /// <summary>
    /// The light field's view mode: <c>"on"</c>, <c>"raw"</c> or <c>"off"</c>.
    /// </summary>
    internal static string LightFieldMode() => LightFieldView.ViewMode switch
    {
        LightFieldView.ViewModes.Unblended => "raw",
        LightFieldView.ViewModes.Drawn => "on",
        _ => "off",
    };

    /// <summary>How dynamic objects receive shadows: <c>"off"</c>, <c>"on"</c>, or the
    /// <c>share</c>/<c>debug</c> flags that are set.</summary>
    internal static string ObjectShadowMode() => SceneShadows.ObjectsReceive
        ? ((SceneShadows.ObjectsFullTerm ? "" : "share")
            + (SceneShadows.ObjectsDebug ? "debug" : "")) is { Length: > 0 } mode ? mode : "on"
        : "off";

    /// <summary>
    /// Each channel is clamped to 0..1 before scaling, so 1.2 prints as 255 and -0.1 as 0.
    /// Invariant culture keeps the output free of locale-specific characters.
    /// </summary>
    internal static string ColorBytes(Vector3 c) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{Math.Clamp(c.X, 0f, 1f) * 255f:0},{Math.Clamp(c.Y, 0f, 1f) * 255f:0},{Math.Clamp(c.Z, 0f, 1f) * 255f:0}");

    /// <summary>
    /// Channels may run up to nine times full intensity before clamping, so a channel of 2.0 prints
    /// as 510 and anything above 9.0 prints as 2295. Unlike ColorBytes, the output can exceed 255.
    /// </summary>
    internal static string OverbrightColorBytes(Vector3 c) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{Math.Clamp(c.X, 0f, 9f) * 255f:0},{Math.Clamp(c.Y, 0f, 9f) * 255f:0},{Math.Clamp(c.Z, 0f, 9f) * 255f:0}");

    /// <summary><c>name@weight:(b|e|l)</c>, comma-joined, <c>"none"</c> when no light
    /// is held.</summary>
    internal static string DescribeHeldLights(IReadOnlyList<ActiveLight>? held) =>
        held is { Count: > 0 }
            ? string.Join(",", held.Select(h => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{h.Light.Name}@{h.Weight:0.00}:{"bel"[(int)CreatureLighting.ClassOf(h.Light)]}")))
            : "none";

    /// <summary>
    /// <c>ui.interface original|pelbenia</c>: sets the interface option, then reports it.
    /// </summary>
    private string InterfaceCommand(ConsoleCall c)
    {
        var o = _main._data?.Options
            ?? throw new ConsoleException("interface: no options open");
        // With no argument the command only reports. Anything other than the two names is a usage
        // error, raised before the option is written.
        if (c.Has(0))
        {
            var mode = c.Arg(0).ToLowerInvariant() switch
            {
                "original" => UiInterface.Original,
                "pelbenia" => UiInterface.Pelbenia,
                _ => throw c.Usage(),
            };
            // The option is written before the report, so the reply reflects the new value as read
            // back through the options.
            o.Set(OptionsSchema.Interface, (int)mode);
        }

        return $"interface: {o.Pelbenia.Interface}";
    }

    /// <summary>
    /// <c>ui.theme k1|tsl</c>: override the UiStyle palette family without an install
    /// restart. Without an override the install's game is reported, K1 when there is
    /// no install.
    /// </summary>
    private string ThemeCommand(ConsoleCall c)
    {
        if (c.Has(0))
        {
            var theme = c.Arg(0).ToLowerInvariant() switch
            {
                "k1" => GameKind.K1,
                "tsl" => GameKind.TSL,
                _ => throw c.Usage(),
            };
            // The override is kept so that later reports show it ahead of the install's game.
            _uiTheme = theme;
            UiStyle.Use(theme);
        }

        // Precedence runs from the console override, to the install's game, to K1 when neither is
        // present.
        return "theme: " + (_uiTheme ?? _main._install?.Game ?? GameKind.K1);
    }

    /// <summary>The live dialogue UI's dump.</summary>
    private string DescribeConversation(ConsoleCall a) => _main._dialogue?.DescribeUi() ?? "conversation: shown=0";

    /// <summary>The shown bark's dump (shown=0 with no bark up).</summary>
    private string DescribeBark(ConsoleCall a) => _main._screens?.Bark?.Describe() ?? "bark: shown=0";

    /// <summary>The area-transition panel's own dump.</summary>
    private string DescribeTransit(ConsoleCall a) => _main._screens?.TransitionPanel?.Describe() ?? "transit: shown=0";

    /// <summary><c>transit.shown</c>: the shown panel's tag on its own, <c>none</c> when
    /// idle.</summary>
    private string TransitShown(ConsoleCall a) =>
        _main._screens?.TransitionPanel?.Shown?.Tag is { Length: > 0 } shown ? shown : "none";

    /// <summary>The input-gate dump.</summary>
    private string DescribeInputGates(ConsoleCall a) => _main.DescribeInputGates();

    /// <summary><c>ui.overflow</c>: the overflow report.</summary>
    private string OverflowCommand(ConsoleCall a) => DescribeOverflow();

    /// <summary><c>transit.preview &lt;args&gt;</c>: drive the area-transition panel
    /// directly, <c>off</c> to hide it; answers with the panel's dump.</summary>
    private string TransitPreview(ConsoleCall c)
    {
        var panel = _main._screens?.TransitionPanel;
        if (panel == null)
        {
            return "transit: shown=0";
        }

        if (c.Has(0))
        {
            // Only a single "off" hides the panel. Any other words, including "off" among others,
            // are joined with spaces and passed through as the preview.
            panel.Preview(c.Args.Count == 1 && c.Arg(0) == "off" ? null : string.Join(' ', c.Args));
        }

        return panel.Describe();
    }
}
