using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Ui.CharGen;

/// <summary>
/// The portrait screen: one portrait at a time, cycled with the two chevrons, with a count and the
/// character's head turning beside it. Loaded from the scene at <see cref="ScenePath"/>.
/// </summary>
public partial class UiPortraitScreen : Control
{
    public const string ScenePath = "res://Ui/CharGen/PortraitScreen.tscn";

    private UiPortraitFrame _portrait = null!;   // the portrait in the frame; assigned in _Ready
    private UiChevron _prev = null!, _next = null!;   // the two arrows; assigned in _Ready
    private UiText _count = null!;   // "…/…"; assigned in _Ready
    private UiFramedView? _head;   // the head turning inside its frame

    private CharGenContext _context = null!;   // the data and models; set in Build
    private CharGenSession _session = null!;   // the half-made character this edits; set in Build
    private IdleDriver? _idle;   // the idle animations while the head waits; null when there is no head

    /// <summary>Builds one by instantiating its scene.</summary>
    public static UiPortraitScreen Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiPortraitScreen>();

    /// <summary>Finds the parts the scene laid out. The visual is not built here: it needs the data and the models, which <see cref="Build"/> is given.</summary>
    public override void _Ready()
    {
        _portrait = GetNode<UiPortraitFrame>("Portrait");
        _prev = GetNode<UiChevron>("Prev");
        _next = GetNode<UiChevron>("Next");
        _count = GetNode<UiText>("Count");
        _count.Text = "";   // until something is built

        // Clicks always count as sounded steps. Hovering only plays the scroll-begin sound.
        _prev.Pressed += _ => Step(-1, sound: true);
        _next.Pressed += _ => Step(+1, sound: true);
        _prev.Hovered += _ => GuiControlNode.PlaySound(GuiSound.Focus);
        _next.Hovered += _ => GuiControlNode.PlaySound(GuiSound.Focus);
    }

    /// <summary>Builds the head viewer: the view and the framed preview it shows. Needs the data, so it is called once it can be had - before the screen is first opened.</summary>
    internal void Build(CharGenContext context, CharGenSession session, PromptGlyphs glyphs)
    {
        _context = context;
        _session = session;

        _head = new UiFramedView(context.Models.BuildModel("cghead_light"), 36, 14) { Name = "View" };
        _head.Preview.RaiseAlongHook = true;
        _head.Preview.Clip = (0.1f, 10000f);
        GetNode<Control>("Head").AddChild(_head);
        _head.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>Opens the screen, with whatever portrait the character already has.</summary>
    internal void Open()
    {
        Visible = true;
        // The first look at the head uses the shared stance clip from the main
        // character-generation screen.
        Refresh(MainCgScreen.Stance);
    }

    /// <summary>Advances the head's idle animations while the screen is visible.</summary>
    internal void Update(float delta)
    {
        // Idle animation only advances while the screen is actually shown in the tree, so a hidden
        // screen holds the head still.
        if (IsVisibleInTree())
            _idle?.Update(delta);
    }

    private void Step(int by, bool sound)
    {
        PortraitChoice? choice = _session.Portrait;
        // Before the session has a portrait choice, a step does nothing at all, not even play its
        // sound.
        if (choice is null) return;
        if (sound) GuiControlNode.PlaySound(GuiSound.SelChange);
        choice.Step(by);
        // The chevron stepped with flashes, unless the step made a sound and the cursor already
        // rests on it.
        if (!sound || !(by < 0 ? _prev : _next).IsHovered)
            (by < 0 ? _prev : _next).Flash();
        // After a step the head restarts on "pause1", not on the stance used when the screen
        // opens.
        Refresh("pause1");
    }

    private void Refresh(string clip)
    {
        NewCharacter? character = _session.Character;
        PortraitChoice? choice = _session.Portrait;
        // With no character, no choice, or a negative current portrait, the previous portrait,
        // count and head stay as they were.
        if (character is null || choice is null || choice.Current < 0)
            return;

        _portrait.Portrait = _context.Portrait(choice.Current);

        // Index is the zero-based position in the list, so it is shown plus one: at Index 0 of 12
        // portraits the count reads "1/12". Current is the portrait itself, not its position.
        _count.Text = Strings.T("chargen.portrait.count", choice.Index + 1, choice.Portraits.Count);

        if (_head is null) return;
        // The head is built from the player's appearance for this portrait and class.
        Creature? head = _context.Body(ObjectAppearance.PlayerAppearance(_context.Data, choice.Current, character.ClassId), character.ClassId);
        // The camera hook depends on the gender.
        _head.Preview.Show(head, clip, "default", character.Gender == 1 ? "camerahookf" : "camerahookm");

        // The idle animations: "pause1" first, then "pause2" or "listen", one to four seconds apart.
        _idle = head is null ? null : new IdleDriver(head, _context.Random,
            r => "pause1",
            r => (IdleDriver.Rand(r) & 1) == 0 ? "pause2" : "listen",
            r => 1f + (IdleDriver.Rand(r) % 300) / 100f);
        _idle?.Start(false, false);

    }

    /// <summary>Works the left and right arrow keys.</summary>
    internal bool HandleKey(InputEventKey key)
    {
        Key code = key.Keycode;
        // Returning false leaves every other key for the caller to handle.
        if (code is not (Key.Left or Key.Right)) return false;
        Step(code == Key.Left ? -1 : +1, sound: true);
        return true;
    }

    internal bool HandleNav(UiNavCommand command)
    {
        // Returning false leaves every other command for the caller to handle.
        if (command is not (UiNavCommand.Left or UiNavCommand.Right)) return false;
        Step(command == UiNavCommand.Left ? -1 : +1, sound: true);
        return true;
    }

    private static string Centre(Control c)
    {
        // The centre is taken in canvas coordinates, so it matches the head rect and the other
        // positions in the description.
        Vector2 origin = c.GetGlobalTransformWithCanvas() * (c.Size / 2);
        // Invariant formatting keeps the separators the same under every culture, and ":0" rounds
        // to whole pixels, so 120.6,40.2 reads "121,40".
        return FormattableString.Invariant($"{origin.X:0},{origin.Y:0}");
    }

    internal string Describe()
    {
        PortraitChoice? p = _session.Portrait;
        Rect2 head = _head?.WindowRect() ?? default;
        // Without a portrait choice this reports index=0, of=0 and portrait=-1. The count text is
        // rendered in English whatever the locale, so checks compare the same string.
        return $"portrait: index={(p?.Index ?? -1) + 1} of={p?.Portraits.Count ?? 0} portrait={p?.Current ?? -1} count=\"{(p is null ? "" : Strings.InEnglish(() => Strings.T("chargen.portrait.count", p.Index + 1, p.Portraits.Count)))}\"" +
            FormattableString.Invariant($" head={head.Position.X:0},{head.Position.Y:0},{head.Size.X:0},{head.Size.Y:0}") +
            $" prev={Centre(_prev)}{(_prev.Lit ? ",lit" : "")}" +
            $" next={Centre(_next)}{(_next.Lit ? ",lit" : "")}";
    }
}
