/*
 * Gathers what every character-creation screen shares so each step is built from one object. The
 * constructor stores the game data, GUI resources, root control, the three popups and the random
 * source, and builds a models-only area loader that Body and Preview both draw on. Instance
 * helpers resolve strings, icons, names, portraits and bodies through the game data and GUI
 * resources. The static helpers act on a GuiView by control tag, and each is a no-op when the view
 * or the control is missing.
 */
namespace Pelbenia.Game.Gui.CharGen;

using System.Linq;
using Godot;

// Shared services of character creation: GUI loading, the original strings and
// icons, the dialog and the part models. What each step needs beyond these
// belongs to that step.
public sealed class CharGenContext
{
    /// <summary>
    /// Mark and MarkStep use Yellow for the selected or current item and DarkBlue for unusable
    /// options and inactive step numerals.
    /// </summary>
    public static readonly Color Yellow = new(0.98f, 1f, 0f);
    public static readonly Color Green = new(0.28f, 0.92f, 0.11f);
    public static readonly Color Red = new(0.74f, 0.11f, 0f);
    public static readonly Color DarkBlue = new(0f, 0.33f, 0.49f);

    private readonly Core.Game.GameData _data;
    private readonly GuiResources _gui;
    private readonly Control _root;
    private readonly ConfirmDialog _confirm;
    private readonly SkillInfoPopup _skillInfo;
    private readonly IStepTutorials _tutorials;
    private readonly System.Random _random;

    public CharGenContext(Core.Game.GameData data, GuiResources gui, Control root,
                          ConfirmDialog confirm, SkillInfoPopup skillInfo,
                          IStepTutorials tutorials, System.Random random)
    {
        _data = data;
        _gui = gui;
        _root = root;
        _confirm = confirm;
        _skillInfo = skillInfo;
        _tutorials = tutorials;
        _random = random;
        Models = World.AreaLoader.ModelsOnly(_data);
    }

    public Core.Game.GameData Data => _data;

    public GuiResources Gui => _gui;

    public Control Root => _root;

    public ConfirmDialog Confirm => _confirm;

    public SkillInfoPopup SkillInfo => _skillInfo;

    public IStepTutorials Tutorials => _tutorials;

    // A modal is mouse-only: the controller does not reach past it.
    public bool ModalOpen => _confirm.IsOpen || _skillInfo.IsOpen || _tutorials.IsShowing;

    // Closes whatever is above the screen: the tip first.
    public void DismissTop()
    {
        // Only one layer closes per call: the tutorial tip, then the skill popup only if the tip
        // reported nothing closed, then the confirm dialog only if neither did.
        if (!_tutorials.Dismiss() && !_skillInfo.Dismiss())
        {
            _confirm.Dismiss();
        }
    }

    public System.Random Random => _random;

    public World.AreaLoader Models { get; }

    public string String(int strRef)
    {
        return _gui.String(strRef);
    }

    public GuiView View(string name, bool stretch = true)
    {
        // A missing GUI gives null after a warning, so callers must check. A found view starts
        // hidden under the root, and the caller makes it visible.
        GuiView view = GuiView.Create(_gui, name);
        if (view == null)
        {
            GD.PushWarning("character creation: GUI '" + name + "' not found");
            return null;
        }
        view.StretchBackground = stretch;
        view.Visible = false;
        _root.AddChild(view);
        return view;
    }

    public void Tell(int strRef, string custom0 = null, System.Action done = null)
    {
        // The step's string reference is first mapped for the installed game, then looked up in
        // the GUI string table.
        string text = String(Core.World.CharacterCreation.StrRef(_data.Install.Game, strRef));
        if (custom0 != null)
        {
            // The placeholder is matched in any letter case, so "<custom0>" is replaced as well.
            text = text.Replace("<CUSTOM0>", custom0,
                System.StringComparison.OrdinalIgnoreCase);
        }
        // The dialog's result is discarded, and done runs, if given, whichever way it closes.
        _confirm.Show(text, false, _ => done?.Invoke());
    }

    public void ShowFeats(int heading, System.Collections.Generic.IEnumerable<int> feats,
                          System.Action done = null)
    {
        // Each feat becomes an icon and name pair; a feat with no icon shows the fallback icon
        // from Icon.
        _skillInfo.Show(String(heading), feats.Select(f => (
            Icon(Core.World.AbilityText.FeatIcon(_data, f)),
            FeatName(f))), done);
    }

    public void ShowPowers(int heading, System.Collections.Generic.IEnumerable<int> powers,
                           System.Action done = null)
    {
        // Power headings resolve through PelbeniaStrings with the GUI string table as its lookup,
        // unlike feat headings, which go straight to String.
        _skillInfo.Show(Core.Game.PelbeniaStrings.Get(_data, (uint)heading, r => String((int)r)),
                 powers.Select(p => (
            Icon(Core.World.AbilityText.PowerIcon(_data, p)),
            PowerName(p))), done);
    }

    public Texture2D Icon(string resRef)
    {
        // Either a null or empty resref or a texture the GUI cannot find falls back to the "inone"
        // texture.
        return (resRef != null && resRef.Length > 0 ? _gui.Texture(resRef) : null)
               ?? _gui.Texture("inone");
    }

    public string FeatName(int feat)
    {
        return Core.World.AbilityText.FeatName(_data, feat);
    }

    public string PowerName(int power)
    {
        return Core.World.AbilityText.PowerName(_data, power);
    }

    public string ClassName(int classId)
    {
        return Core.World.AbilityText.ClassName(_data, classId);
    }

    public Texture2D Portrait(int portrait)
    {
        // A portrait with no texture name is passed on as an empty string.
        return _gui.Texture(Core.Game.ObjectAppearance.PortraitTexture(_data, portrait) ?? "");
    }

    // The chosen body for its stand; a negative appearance or a missing
    // model gives none.
    public World.Creature Body(int appearance, int classId)
    {
        // The clothed texture variation depends on the class, so the same appearance can look
        // different for two classes.
        Core.Game.ObjectModel body = appearance >= 0
            ? Core.Game.ObjectAppearance.ForCreatureBody(_data, appearance, 2,
                Core.World.CharacterCreation.ClothedTextureVariation(_data.Install.Game, classId))
            : null;
        // The body is wrapped in a fresh player-flagged creature object with id 0 and an empty
        // tag.
        return body == null ? null : Models.CreateCreature(
            new Core.World.CreatureObject(0, "") { AppearanceType = appearance, IsPC = true }, body, true);
    }

    public CharacterPreview Preview(GuiView view, string tag, string scene)
    {
        GuiControlNode host = view.Find(tag);
        if (host == null)
        {
            return null;
        }
        // The preview takes the whole rect of its host control, and it returns null when the view
        // has no control with that tag.
        CharacterPreview preview = new() { Scene = Models.BuildModel(scene) };
        host.AddChild(preview);
        preview.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return preview;
    }

    public static void SetText(GuiView view, string tag, string text)
    {
        GuiControlNode node = view?.Find(tag);
        if (node != null)
        {
            node.Text = text;
        }
    }

    public static void Show(GuiView view, bool visible, params string[] tags)
    {
        foreach (string tag in tags)
        {
            GuiControlNode node = view?.Find(tag);
            if (node != null)
            {
                node.Visible = visible;
            }
        }
    }

    public static void OnClick(GuiView view, string tag, System.Action action)
    {
        GuiControlNode node = view?.Find(tag);
        if (node != null)
        {
            // Every call adds another handler, so wiring the same tag twice runs the action twice
            // per click.
            node.Clicked += _ => action();
        }
    }

    public static void OnHover(GuiView view, string tag, System.Action action)
    {
        GuiControlNode node = view?.Find(tag);
        if (node != null)
        {
            node.Pointed += _ => action();
        }
    }

    public static void NotFocusable(GuiView view, params string[] tags)
    {
        foreach (string tag in tags)
        {
            GuiControlNode node = view?.Find(tag);
            if (node != null)
            {
                node.Focusable = false;
            }
        }
    }

    public static void SetDescription(GuiView view, string tag, string text)
    {
        if (view?.Find(tag) is GuiListBox box)
        {
            // Empty text clears the list box, and a control that is not a GuiListBox is left
            // alone.
            box.SetRows(text.Length > 0 ? new[] { new GuiRow(text) }
                                        : System.Array.Empty<GuiRow>());
        }
    }

    // The chosen option's button is yellow and pulses, the rest are blue;
    // an unusable option is dark blue.
    public static void Mark(GuiControlNode node, bool selected, bool usable = true)
    {
        if (node == null)
        {
            return;
        }
        // Unusable wins over selected: an unusable option is DarkBlue and never pulses, even when
        // selected.
        node.TextColor = usable ? (selected ? Yellow : GuiControlNode.GuiBlue) : DarkBlue;
        node.Pulse = selected && usable;
    }

    // The step strip: the current step is drawn yellow and pulses, and the
    // step labels are not buttons.
    public static void MarkStep(GuiView view, int number, bool current)
    {
        // The three controls share the step number as a suffix. For step 3 they are LBL_3,
        // LBL_NUM3 and BTN_STEPNAME3, and the numeral and name of every other step are disabled.
        GuiControlNode label = view.Find("LBL_" + number);
        if (label != null)
        {
            label.Clickable = false;
            label.ForceHilight = current;
            label.PulseFill = current;
        }
        GuiControlNode numeral = view.Find("LBL_NUM" + number);
        if (numeral != null)
        {
            numeral.TextColor = current ? Yellow : DarkBlue;
            numeral.Pulse = current;
            numeral.Disabled = !current;
        }
        GuiControlNode name = view.Find("BTN_STEPNAME" + number);
        if (name != null)
        {
            name.TextColor = current ? Yellow : GuiControlNode.GuiBlue;
            name.Pulse = current;
            name.Disabled = !current;
        }
    }

    public static string Signed(int value)
    {
        // Formats with the current culture and passes "-" as the minus sign.
        return Core.World.CharacterScreenRules.Signed(value, System.Globalization.CultureInfo.CurrentCulture, "-");
    }
}
