using System.Linq;
using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>The Skill step, for character creation and for a level up; the rule behind it is `Pelbenia.Core.World.SkillStep`.</summary>
public sealed class SkillsScreen
{
    /// <summary>
    /// Row order is screen order: it sets each row's height in AlignRows and the wrap order of Up
    /// and Down.
    /// </summary>
    private static readonly (Skill Skill, string Button, string Short)[] Rows =
    {
        (Skill.ComputerUse, "COMPUTER_USE", "COM"),
        (Skill.Demolitions, "DEMOLITIONS", "DEM"),
        (Skill.Stealth, "STEALTH", "STE"),
        (Skill.Awareness, "AWARENESS", "AWA"),
        (Skill.Persuade, "PERSUADE", "PER"),
        (Skill.Repair, "REPAIR", "REP"),
        (Skill.Security, "SECURITY", "SEC"),
        (Skill.TreatInjury, "TREAT_INJURY", "TRE"),
    };

    private readonly CharGenContext _context;
    private readonly GuiView _view;
    private SkillStep _draft;
    private Action<bool> _done;

    public SkillsScreen(CharGenContext context)
    {
        _context = context;
        _view = context.View("skchrgen", stretch: true);
        foreach (var (skill, button, shortName) in Rows)
        {
            CharGenContext.OnClick(_view, shortName + "_MINUS_BTN", () => { Select(skill); Change(false); });
            CharGenContext.OnClick(_view, shortName + "_PLUS_BTN", () => { Select(skill); Change(true); });
            CharGenContext.OnClick(_view, button + "_POINTS_BTN", () => Select(skill));
            CharGenContext.OnHover(_view, button + "_POINTS_BTN", () => Select(skill));
            // The [-]/[+] buttons click without taking focus.
            CharGenContext.NotFocusable(_view, shortName + "_MINUS_BTN", shortName + "_PLUS_BTN");
        }
        AlignRows(_view);
        CharGenContext.OnClick(_view, "BTN_RECOMMENDED", Recommend);
        CharGenContext.OnClick(_view, "BTN_ACCEPT", Accept);
        CharGenContext.NotFocusable(_view, "BTN_RECOMMENDED", "BTN_ACCEPT", "BTN_BACK");
        // Back cancels the draft before closing, so nothing spent on this screen survives backing
        // out.
        CharGenContext.OnClick(_view, "BTN_BACK", () => { _draft?.Cancel(); Finish(false); });
    }

    // Lines the skill rows up: each column of labels, points boxes and arrows takes the left
    // edge most of its controls share, and each row sits a fixed pitch below the first. A window
    // without the controls is untouched.
    private static void AlignRows(GuiView view)
    {
        if (view == null) return;
        Func<string, string, string>[] tagOf =
        {
            (name, _) => name + "_LBL",
            (name, _) => name + "_POINTS_BTN",
            (_, shortName) => shortName + "_MINUS_BTN",
            (_, shortName) => shortName + "_PLUS_BTN",
        };
        // Row 0 sits at top 138, and each row is 34 below the one before: row 3 is at 138 + 3 × 34
        // = 240.
        const int boxTop = 138, boxPitch = 34;
        foreach (var column in tagOf)
        {
            var nodes = Rows
                .Select(r => view.Find(column(r.Button, r.Short)))
                .ToArray();
            var lefts = nodes.Where(n => n != null).Select(n => n.Definition.Extent.Left).ToList();
            if (lefts.Count == 0) continue;
            // The left edge most controls in the column share wins; on a tie the smaller edge is
            // taken, so one misplaced control is pulled into line rather than moving the rest.
            int left = lefts.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            for (int row = 0; row < nodes.Length; row++)
            {
                var node = nodes[row];
                if (node == null) continue;
                node.CentreInk = true;
                var extent = node.Definition.Extent;
                GuiRect moved = extent with { Left = left, Top = boxTop + boxPitch * row };
                // Only controls whose extent actually changes are moved.
                if (moved != extent) view.Move(node, moved);
            }
        }
    }

    public bool IsOpen => _view?.Visible ?? false;

    internal GuiView View => _view;

    /// <summary>Up and down move through the skill rows, wrapping at the ends; left and right
    /// lower and raise the selected skill. Only keys the pad dispatches
    /// (`OriginalPadInput.Dispatching`) are handled.</summary>
    public bool HandleKey(InputEventKey key)
    {
        // Keys not sent by the pad are left to other handlers, so keyboard focus in the window
        // keeps its own behaviour.
        if (!IsOpen || _draft is not { } step || !OriginalPadInput.Dispatching) return false;
        switch (key.Keycode)
        {
            case Key.Up or Key.Down:
                int at = RowOf(step.Selected);
                // Adding Rows.Length − 1 steps up without going negative: from row 0 with eight
                // rows, (0 + 7) % 8 = 7, the last row.
                int to = (at + (key.Keycode == Key.Up ? Rows.Length - 1 : 1)) % Rows.Length;
                GuiControlNode.PlaySound(GuiSound.Focus);
                Select(Rows[to].Skill);
                return true;
            case Key.Left:
                // Left is taken even when the rank cannot drop, so the key never reaches another
                // handler.
                if (step.CanLower(step.Selected)) Change(false);
                return true;
            case Key.Right:
                Change(true);
                return true;
        }
        return false;
    }

    private static int RowOf(Skill skill)
    {
        for (int i = 0; i < Rows.Length; i++)
            if (Rows[i].Skill == skill) return i;
        // A skill missing from Rows falls back to the first row.
        return 0;
    }

    /// <summary>The buttons the pad reaches, the same as the abilities screen's.</summary>
    internal static string PadButtonTag(UiNavCommand command) => AbilitiesScreen.PadButtonTag(command);

    /// <summary>The skill row the step highlights, the one the pad carries between hops.</summary>
    internal string PadSelected => _draft is { } step ? Rows[RowOf(step.Selected)].Button + "_POINTS_BTN" : null;

    /// <summary>Opens the creation step over a character in progress.</summary>
    public void Open(NewCharacter character, Action<bool> done) => Open(SkillStep.ForCreation(character), done);

    /// <summary>Opens the step over a living character's level up.</summary>
    public void OpenLevelUp(LevelUpSession session, Action<bool> done) => Open(SkillStep.ForLevelUp(session), done);

    private void Open(SkillStep draft, Action<bool> done)
    {
        _draft = draft;
        _done = done;
        bool levelUp = draft.LevelUp;
        // Only a level up gets a title; a null text at creation leaves the label as the window
        // defines it.
        CharGenContext.SetText(_view, "MAIN_TITLE_LBL", levelUp ? _context.String(LevelRules.LevelUpTitle) : null);
        if (_view != null) _view.Visible = true;
        Refresh();
        _context.Tutorials.Show(17);
    }

    public void Recommend()
    {
        _draft?.Recommend();
        Refresh();
    }

    private void Change(bool raise)
    {
        if (_draft == null) return;
        // The limit message is given the skill's cap.
        if (raise && _draft.Raise(_draft.Selected) is { } limit) _context.Tell(limit, _draft.Cap(_draft.Selected).ToString());
        else if (!raise) _draft.Lower(_draft.Selected);
        Refresh();
    }

    private void Select(Skill skill)
    {
        if (_draft != null) _draft.Selected = skill;
        Refresh();
    }

    public void Accept()
    {
        // A step that asks first confirms before committing.
        if (_draft is { AsksBeforeAccepting: true })
        {
            // The commit runs only on confirmation; cancelling leaves the draft and the screen
            // open.
            _context.Confirm.Show(_context.String(CharacterCreation.UnspentSkillPoints), true, ok => { if (ok) Commit(); });
            return;
        }
        Commit();
    }

    /// <summary>Commits the draft and closes the step.</summary>
    private void Commit()
    {
        _draft?.Accept();
        Finish(accepted: true);
    }

    private void Finish(bool accepted)
    {
        if (_view != null) _view.Visible = false;
        // The callback is cleared before it is called so one acceptance reports only once.
        Action<bool> done = _done;
        _done = null;
        done?.Invoke(accepted);
    }

    private void Refresh()
    {
        SkillStep draft = _draft;
        if (draft == null || _view == null) return;
        foreach (var (skill, button, shortName) in Rows)
        {
            CharGenContext.SetText(_view, button + "_POINTS_BTN", draft.Rank(skill).ToString());
            bool selected = skill == draft.Selected, usable = draft.Usable(skill);
            CharGenContext.Mark(_view.Find(button + "_LBL"), selected, usable);
            CharGenContext.Mark(_view.Find(button + "_POINTS_BTN"), selected, usable);
            // An arrow shows only where the rank can move that way.
            CharGenContext.Show(_view, draft.CanLower(skill), shortName + "_MINUS_BTN");
            CharGenContext.Show(_view, draft.CanRaise(skill), shortName + "_PLUS_BTN");
        }
        CharGenContext.SetText(_view, "REMAINING_SELECTIONS_LBL", draft.Unspent.ToString());
        // Cost and class-skill text describe only the selected skill, so they change each time the
        // selection moves.
        CharGenContext.SetText(_view, "COST_POINTS_LBL", draft.Cost(draft.Selected).ToString());
        CharGenContext.SetText(_view, "CLASSSKL_LBL", _context.String(draft.IsClassSkill(draft.Selected) ? CharacterCreation.ClassSkill : CharacterCreation.CrossClassSkill));
        CharGenContext.SetDescription(_view, "LB_DESC", AbilityText.SkillDescription(_context.Data, (int)draft.Selected));
    }
}
