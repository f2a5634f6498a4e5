using System;
using System.Linq;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The character sheet: name, class rows, vitality, force, defence, abilities, saves, experience
/// and alignment of the shown party member, with level-up, auto level-up, the script picker and
/// party browsing. Only the occupied class rows are shown.
/// </summary>
public sealed class CharacterScreen(GameWorld world, GuiResources gui,
    Func<CreatureObject, Pelbenia.Game.World.Creature> createCreature, Func<string, StaticModel> buildModel) : MenuScreen
{
    // Ability boxes: LBL_<tag> holds the score, LBL_<tag>_MOD the modifier.
    static readonly (Ability Ability, string Tag)[] AbilityTags =
        [(Ability.Strength, "STR"), (Ability.Dexterity, "DEX"), (Ability.Constitution, "CON"),
         (Ability.Intelligence, "INT"), (Ability.Wisdom, "WIS"), (Ability.Charisma, "CHA")];

    CharacterPreview _preview;

    // With a third class the three class rows are packed at an 11px pitch from the first row's
    // top, and their text is shrunk when a glyph line is taller than that.
    const int ThreeClassRows = 3, ThreeClassStep = 11;

    static readonly string[] ClassRowPrefixes = ["LBL_CLASS", "LBL_LEVEL"];

    /// <summary>
    /// Packs the class and level rows of the view at the three-row pitch when there are three
    /// classes, and restores their authored extents otherwise.
    /// </summary>
    static void LayClassRows(GuiView view, bool three)
    {
        var head = view.Find("LBL_CLASS1");
        // Without a first class row the layout is left untouched.
        if (head == null) return;

        const int step = ThreeClassStep;
        var top = head.Definition.Extent.Top;
        // This is the line height at a text scale of 1, so it does not depend on any shrink
        // applied earlier.
        var glyph = head.GlyphLineHeight / head.TextScaleBase;
        // The text shrinks only when packing three rows and the unscaled line is taller than the
        // pitch. A 14px line gives 11/14, about 0.79. Otherwise the scale is 1.
        var scale = three && glyph > step ? step / glyph : 1f;

        for (var row = 1; row <= ThreeClassRows; row++)
            foreach (var prefix in ClassRowPrefixes)
            {
                var box = view.Find($"{prefix}{row}");
                if (box == null) continue;

                var extent = box.Definition.Extent;
                // Row n gets top + (n - 1) * 11 and a height of 11, so row 3 sits 22px below row
                // 1. Without three classes each box returns to its authored extent.
                view.Move(box, three ? extent with { Top = top + (row - 1) * step, Height = ThreeClassStep } : extent);
                box.TextSize = scale;
            }
    }

    // Set while the screen is showing; reset when it is hidden.
    bool _shown;

    public override void Build(GuiView view, GameMenu menu)
    {
        BuildLevelButtons(view, menu);

        Hide(view, "LBL_MORE");

        var scripts = view.Find("BTN_SCRIPTS");
        if (scripts != null)
        {
            if (AiBehaviours.Shown(world)) scripts.Visible = false;
            else scripts.Clicked += _ => OpenScripts(view);
        }

        var level = view.Find("BTN_LEVELUP");
        if (level != null)
            level.Clicked += _ =>
            {
                var target = CharacterScreenRules.LevelUpTarget(world, world.Campaign.Menu);
                if (target != null) menu.OpenLevelUp(target, fromCharacterScreen: true);
            };

        // The alignment pips are not used.
        for (var goodEvilPip = 1; goodEvilPip <= 10; goodEvilPip++)
            Hide(view, $"LBL_GOOD{goodEvilPip}");

        var reset = view.Find("LBL_3DCHAR");
        if (reset != null)
        {
            _preview = new CharacterPreview
            {
                Scene = buildModel("charrec_light"),
            };
            reset.AddChild(_preview, false, Node.InternalMode.Disabled);
            _preview.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        }

        var right = view.Find("BTN_CHARRIGHT");
        if (right != null)
        {
            right.MirrorX = true;
            right.Clicked += _ => Arrow(view, right: true);
        }

        var left = view.Find("BTN_CHARLEFT");
        if (left != null) left.Clicked += _ => Arrow(view, right: false);

        // A third class row is cloned from the second where the layout lacks one, hidden until
        // Refresh needs it.
        foreach (var prefix in ClassRowPrefixes)
        {
            var name = view.Find(prefix + "2");
            if (name != null && view.Find(prefix + "3") == null)
                view.AddControl(name.Definition.CopyAs(prefix + "3", -1, name.Definition.Extent)).Visible = false;
        }
    }

    public override void Refresh(GuiView view)
    {
        // The hub is told once per showing that the screen was opened.
        if (!_shown) MenuPartyControls.Opened(world, world.Campaign.Menu.CharacterHub);
        _shown = true;

        var creature = Shown;
        if (creature == null) return;

        RefreshLevelButtons(view, creature);

        SetText(view, "LBL_NAME", creature.Name);

        // With no classes this yields the default class and level 0, so row 1 still shows text.
        var (firstClass, firstLevel) = creature.Classes.FirstOrDefault();
        SetText(view, "LBL_CLASS1", AbilityText.ClassName(world.Data, firstClass));
        SetText(view, "LBL_LEVEL1", firstLevel.ToString());
        LayClassRows(view, three: creature.Classes.Count > 2);
        for (var row = 2; row <= 3; row++)
        {
            // Only the first three classes get rows.
            var has = creature.Classes.Count >= row;
            Show(view, has, $"LBL_CLASS{row}", $"LBL_LEVEL{row}");
            if (!has) continue;

            var (cls, lvl) = creature.Classes[row - 1];
            SetText(view, $"LBL_CLASS{row}", AbilityText.ClassName(world.Data, cls));
            SetText(view, $"LBL_LEVEL{row}", lvl.ToString());
        }

        SetStat(view, "LBL_VITALITY_STAT", CharacterScreenRules.Vitality(creature));
        var force = CharacterScreenRules.ForcePoints(world, creature);
        // Force rows are hidden when ForcePoints gives no value.
        Show(view, force.HasValue, "LBL_FORCE", "LBL_FORCE_STAT");
        if (force.HasValue) SetStat(view, "LBL_FORCE_STAT", force.Value);
        SetStat(view, "LBL_DEFENSE_STAT", CharacterScreenRules.Defense(world, creature));

        foreach (var (ability, tag) in AbilityTags)
        {
            var (score, modifier) = CharacterScreenRules.Ability(world, creature, ability);
            SetStat(view, "LBL_" + tag, score);
            SetStat(view, "LBL_" + tag + "_MOD", modifier);
        }

        SetStat(view, "LBL_FORTITUDE_STAT", CharacterScreenRules.Save(world, creature, CharacterRules.Save.Fortitude));
        SetStat(view, "LBL_REFLEX_STAT", CharacterScreenRules.Save(world, creature, CharacterRules.Save.Reflex));
        SetStat(view, "LBL_WILL_STAT", CharacterScreenRules.Save(world, creature, CharacterRules.Save.Will));

        SetText(view, "LBL_EXPERIENCE_STAT", creature.Experience.ToString());
        var nextLevel = CharacterRules.ExperienceForNextLevel(world, creature);
        Show(view, nextLevel.HasValue, "LBL_NEXT_LEVEL", "LBL_NEEDED_XP"); // at the level cap
        // At the level cap the text is cleared as well as hidden.
        SetText(view, "LBL_NEEDED_XP", nextLevel?.ToString() ?? "");

        // The alignment slider shows GoodEvil (0..100) and is read-only.
        var alignment = view.Find("SLD_ALIGN");
        if (alignment != null)
        {
            // This maps 0..100 onto the slider's 0..1, so 50 becomes 0.5.
            alignment.Value = creature.GoodEvil / 100f;
            alignment.Clickable = false;
        }

        // While browsing from a hub its buttons are shown, otherwise the party buttons.
        if (MenuPartyControls.Browsing(world))
            Screens.ShowHubButtons(view, world, gui, world.Campaign.Menu.CharacterHub, overParty: true);
        else
            Screens.ShowPartyButtons(view, world, gui);

        // _preview exists only when the layout has LBL_3DCHAR.
        _preview?.Show(createCreature(creature), PoseFor(creature), SceneAnimationFor(creature.GoodEvil), CameraHookFor(creature));
    }

    /// <summary>The script selection panel, once it has been opened.</summary>
    public ScriptSelectPanel Scripts { get; private set; }

    /// <summary>Opens the script selection panel for the party leader; false when it cannot be shown.</summary>
    public bool OpenScripts(GuiView view)
    {
        GuiControlNode.PlaySound(0);

        var member = world.Leader;
        if (member == null) return false;

        // The panel is created at most once and then reused. It needs the view's parent control as
        // its overlay.
        if (Scripts == null
            && view.GetParent() is Control overlay
            && ScriptSelectPanel.Create(world, gui, overlay) is { } panel)
        {
            Scripts = panel;
            // Closing the panel brings the sheet back only if it is still showing. After Hidden it
            // stays invisible.
            panel.Closed += () => view.Visible = _shown;
        }

        // No leader, no parent control, or a failed Create leaves the sheet visible.
        if (Scripts == null) return false;

        view.Visible = false;
        Scripts.Open(member);
        return true;
    }

    public override void Hidden()
    {
        // The next Refresh reports the opening to the hub again.
        _shown = false;
        Scripts?.Close();
    }

    /// <summary>
    /// While the script panel is open, the sheet offers no pad view.
    /// </summary>
    public override GuiView PadView(GuiView view) => Scripts?.IsOpen == true ? null : view;

    public override bool HandleKey(InputEventKey key, Func<string, bool> isAction) =>
        Scripts?.IsOpen == true && Scripts.HandleKey(key, isAction);

    public CreatureObject Shown => CharacterScreenRules.Shown(world, world.Campaign.Menu);

    // The menu whose confirmation dialog asks before an auto level-up.
    GameMenu _menu;

    void BuildLevelButtons(GuiView view, GameMenu menu)
    {
        _menu = menu;

        var auto = view.Find("BTN_AUTO");
        if (auto != null) auto.Clicked += _ => AutoLevel(view);

        // The two character buttons pick a party member.
        for (var index = 1; index <= 2; index++)
        {
            // Copies the loop counter so that each handler keeps its own member number. Capturing
            // index would give every handler the value 3 once the loop ends.
            var member = index;
            var button = view.Find($"BTN_CHANGE{member}");
            if (button != null) button.Clicked += _ => ChangeCharacter(view, member, picked: true);
        }
    }

    /// <summary>String asking to advance from level &lt;CUSTOM0&gt; to level &lt;CUSTOM1&gt;.</summary>
    public const int AutoLevelQuestionStrRef = 36811;

    void RefreshLevelButtons(GuiView view, CreatureObject shown)
    {
        var visible = CharacterScreenRules.ShowsLevelUpButtons(world, world.Campaign.Menu, shown);
        Show(view, visible, "BTN_LEVELUP", "BTN_AUTO");
    }

    /// <summary>
    /// Makes the given party member the shown character and refreshes the sheet.
    /// </summary>
    public void ChangeCharacter(GuiView view, int member, bool picked = false)
    {
        CharacterScreenRules.ChangeCharacter(world, world.Campaign.Menu, member, picked);
        if (MenuPartyControls.Browsing(world)) GuiControlNode.PlaySound(1);

        Refresh(view);
    }

    void Arrow(GuiView view, bool right)
    {
        // Hub buttons are re-shown only when the arrow actually moved.
        if (MenuPartyControls.Arrow(world, world.Campaign.Menu.CharacterHub, right))
            Screens.ShowHubButtons(view, world, gui, world.Campaign.Menu.CharacterHub, overParty: true);
    }

    void AutoLevel(GuiView view)
    {
        var leader = CharacterScreenRules.LevelUpTarget(world, world.Campaign.Menu);
        if (leader == null) return;

        var level = LevelRules.TotalLevel(leader);
        var target = LevelRules.AutoLevelTarget(world, leader);
        var text = gui.String(AutoLevelQuestionStrRef)
            .Replace("<CUSTOM0>", level.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM1>", target.ToString(), StringComparison.Ordinal);

        var confirm = _menu?.Confirm;
        // Without a confirmation dialog the auto level-up is applied at once.
        if (confirm == null)
        {
            Apply(true);
            return;
        }

        GuiControlNode.PlaySound(15);
        confirm.Show(text, true, Apply);

        return;

        void Apply(bool yes)
        {
            // Only while the same character is still the level-up target.
            if (!yes || CharacterScreenRules.LevelUpTarget(world, world.Campaign.Menu) != leader) return;

            var added = world.AutoLevelUp(leader, true);
            ConsoleLog.Print($"auto level-up: {leader} +{added} levels, now {LevelRules.TotalLevel(leader)}");
            Refresh(view);
        }
    }

    /// <summary>
    /// The camera hook for the preview: camerahookt (T3M4), camerahookh (HK-47) and
    /// camerahookz (Zaalbar); every other character shares camerahook.
    /// </summary>
    internal static string CameraHookFor(CreatureObject c) => c.Tag.ToLowerInvariant() switch
    {
        "t3m4" => "camerahookt",
        "hk47" => "camerahookh",
        "zaalbar" => "camerahookz",
        _ => "camerahook",
    };

    /// <summary>
    /// Droids always use pause1. Otherwise 60 and up is good, 40..59 is neutral and below 40 is
    /// evil. For example, 45 gives neutral.
    /// </summary>
    public static string PoseFor(CreatureObject c) => IsDroid(c) ? "pause1"
        : c.GoodEvil >= 40 ? c.GoodEvil >= 60 ? "good" : "neutral" : "evil";

    /// <summary>
    /// The scene animation for an alignment: "good" at 100, "evil" at 0, otherwise one of
    /// align1..align20 in steps of five.
    /// </summary>
    public static string SceneAnimationFor(int goodEvil) => goodEvil switch
    {
        100 => "good",
        0 => "evil",
        _ => $"align{goodEvil / 5 + 1}",
    };

    static bool IsDroid(CreatureObject c) =>
        c.Tag.Equals("t3m4", StringComparison.OrdinalIgnoreCase) ||
        c.Tag.Equals("hk47", StringComparison.OrdinalIgnoreCase);

    // Tints for the stat numbers.
    internal static readonly Color StatGreen = new(0.28f, 0.92f, 0.11f);
    internal static readonly Color StatRed = new(0.74f, 0.11f, 0f);
    internal static readonly Color StatOrange = new(0.95f, 0.66f, 0.3f);
    internal static readonly Color StatPlain = new(0.1f, 0.7f, 0.55f);

    // No tint leaves the control's own font colour.
    internal static Color? StatColorOf(StatColor color) => color switch
    {
        StatColor.Green => StatGreen,
        StatColor.Red => StatRed,
        StatColor.Orange => StatOrange,
        StatColor.Plain => StatPlain,
        _ => null,
    };

    // Skips the redraw when text and colour are unchanged.
    internal static void SetStat(GuiView view, string tag, StatText stat)
    {
        var box = view.Find(tag);
        if (box == null) return;

        var plain = StatColorOf(stat.Color);
        // This compares the nullable tints, so an untinted box that stays untinted is also
        // skipped.
        if (box.Text == stat.Text && box.TextColor == plain) return;

        box.Text = stat.Text;
        box.TextColor = plain;
        box.QueueRedraw();
    }

    static void Show(GuiView view, bool visible, params string[] tags)
    {
        foreach (var tag in tags)
        {
            var control = view.Find(tag);
            if (control != null) control.Visible = visible;
        }
    }
}
