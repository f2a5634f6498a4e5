/*
 * Drives the abilities tab of the game menu, which shows one party member's skills, powers or
 * feats in a shared body. Build wires the view's buttons and list once, and Refresh picks the
 * leader and draws the party buttons each time the tab opens. Most state lives in the
 * AbilitiesTabSession: the shown creature, the selected skill, the chain highlight and the hub
 * browser. The screen reads that state back after each change and redraws from it. The remembered
 * view comes from AbilitiesTabRules, so it is shared rather than kept per screen.
 */
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.CharGen;
using Godot;
namespace Pelbenia.Game.Gui;

/// <summary>
/// Abilities tab: skills, powers and feats of the shown character.
/// The three buttons switch between skills, powers and feats, which share the body; the change buttons move
/// the shown character between party members.
/// </summary>
public sealed class AbilitiesTabScreen : MenuScreen
{
    private static readonly Color Yellow = new(0.98f, 1f, 0f, 1f);      // the active button's text
    /// <summary>
    /// The labels of the stat box under the list, hidden as a group on the feat page.
    /// </summary>
    private static readonly string[] StatBox = {
        "LBL_INFOBG", "LBL_SKILLRANK", "LBL_RANKVAL", "LBL_BONUS", "LBL_BONUSVAL", "LBL_TOTAL", "LBL_TOTALVAL" };

    private GameWorld _world;
    private GuiResources _gui;
    private readonly AbilitiesTabSession _session;
    private GuiView _view;
    private GuiListBox _list;                               // the skill / power / feat list (LB_ABILITY)
    private FeatChainList _chains;                          // the power / feat chains over the list

    public AbilitiesTabScreen(GameWorld world, GuiResources gui, AbilitiesTabSession session)
    { _world = world; _gui = gui; _session = session; }

    /// <summary>
    /// Static and read from the rules class, so every instance, including NextViewTag, sees the
    /// same current view.
    /// </summary>
    private static AbilitiesView View => AbilitiesTabRules.RememberedView;

    /// <summary>The view a press of its own button advances to (skills -> powers -> feats -> skills): the
    /// next one whose button this panel shows.</summary>
    internal static string NextViewTag(GuiView view)
    {
        string[] buttons = { "BTN_SKILLS", "BTN_POWERS", "BTN_FEATS" };
        // Step starts at 1 and stops before 3, so the current view's own tag is never returned.
        // With the view's integer value used as the index, index 1 tries index 2 and then wraps to
        // index 0.
        for (int step = 1; step < buttons.Length; step++)
        {
            string tag = buttons[((int)View + step) % buttons.Length];
            if (view?.Find(tag) is { } node && node.IsVisibleInTree()) return tag;
        }
        // Null when neither of the other buttons is found and visible, or when the view is null.
        return null;
    }

    public override void Build(GuiView view, GameMenu menu)
    {
        _view = view;
        // None of these buttons takes focus, so keys reach HandleKey instead of moving focus
        // between them.
        foreach (string tag in new[] { "BTN_SKILLS", "BTN_POWERS", "BTN_FEATS", "BTN_EXIT",
                                       "BTN_CHANGE1", "BTN_CHANGE2", "BTN_CHARLEFT", "BTN_CHARRIGHT" })
            if (view.Find(tag) is { } button) button.Focusable = false;

        if (view.Find("LB_ABILITY") is GuiListBox abilities)
        {
            _list = abilities;
            // The rows are 42 high.
            abilities.RowFactory = () => new AbilityItemRow { PulseWhenLit = true };
            abilities.FixedRowHeight = 42;
            // Rows ignore hover and click without sound, because SelectSkill plays the sound
            // itself.
            abilities.RowSetup = row => { row.IgnoresHover = true; row.ClickSilent = true; };
            abilities.RowClicked += i => SelectSkill(i, sound: true);
            // The chains overlay the same list box and stay hidden until the powers or feats view
            // is drawn.
            _chains = FeatChainList.Over(abilities, _gui, true);
            _chains.SlotHighlighted += SlotHighlighted;
            _chains.SetShown(false);
        }

        if (view.Find("BTN_SKILLS") is { } skillsButton)
            skillsButton.Clicked += _ => SetView(AbilitiesView.Skills);
        if (view.Find("BTN_POWERS") is { } powersButton)
            powersButton.Clicked += _ => SetView(AbilitiesView.Powers);
        if (view.Find("BTN_FEATS") is { } featsButton)
            featsButton.Clicked += _ => SetView(AbilitiesView.Feats);

        for (int button = 1; button <= 2; button++)
        {
            // Copies the loop variable, because a for variable is shared by all iterations.
            // Without the copy, each lambda would see its final value, 3.
            int slot = button;
            if (view.Find($"BTN_CHANGE{button}") is { } change)
                change.Clicked += _ => ChangeButton(slot);
        }
        if (view.Find("BTN_CHARLEFT") is { } left)
            left.Clicked += _ => Arrow(right: false);
        if (view.Find("BTN_CHARRIGHT") is { } right)
        {
            right.MirrorX = true;
            right.Clicked += _ => Arrow(right: true);
        }
    }

    public override void Refresh(GuiView view)
    {
        // The hub browser is reopened over the currently available members before any creature is
        // shown.
        if (_world.IsPartyHubModule) _session.Hub.Open(HubPartyBrowser.AvailableIn(_world));
        Show(_world.Leader);
        ShowPartyButtons();
    }

    public override bool HandleKey(InputEventKey key, System.Func<string, bool> isAction)
    {
        // The change-character action is checked before the raw keycode, so it wins over any arrow
        // binding.
        if (isAction("ChangeChar")) { ChangeKey(); return true; }
        switch (key.Keycode)
        {
            case Key.Up:
            case Key.Down:    // the skill rows, or the chain highlight
                // In the skills view Up and Down step the session's skill, scroll it into view and
                // redraw. Elsewhere they move the chain highlight.
                if (View == AbilitiesView.Skills)
                {
                    _session.StepSkill(key.Keycode == Key.Up ? -1 : 1);
                    _list?.EnsureVisible(_session.Skill);
                    SkillSelected(sound: true);
                }
                else _chains?.Navigate(key.Keycode);
                return true;
            case Key.Left:
            case Key.Right:   // powers / feats: the chain highlight
                // Left and Right are still consumed in the skills view, where they do nothing.
                if (View != AbilitiesView.Skills)
                {
                    GuiControlNode.PlaySound(1);
                    _chains?.Navigate(key.Keycode);
                }
                return true;
        }
        // Every other key is left to the caller.
        return false;
    }

    private void Show(CreatureObject creature)
    {
        // The session is told even when the creature is null. The rest is skipped, so the old
        // portrait and body stay on screen.
        _session.Show(_world, creature);
        if (creature is null) return;
        Screens.ShowPortrait(_view, "LBL_PORTRAIT", creature, _world, _gui);
        // The powers button shows only when the session says powers are available for this
        // creature.
        if (_view.Find("BTN_POWERS") is { } powers) powers.Visible = _session.PowersAvailable;
        RefreshView();
    }

    // Skills / powers / feats share the body; pressing a button switches to it, the active one shown in yellow.

    private void SetView(AbilitiesView view)
    {
        // Redraws only when the session accepts the new view.
        if (!_session.SetView(view)) return;
        RefreshView();
    }

    private void RefreshView()
    {
        var view = View;
        foreach (var (tag, target) in new[]
        {
            ("BTN_SKILLS", AbilitiesView.Skills), ("BTN_POWERS", AbilitiesView.Powers),
            ("BTN_FEATS", AbilitiesView.Feats),
        })
            if (_view.Find(tag) is { } button)
            {
                // The active button is yellow and the others get null.
                button.TextColor = target == view ? Yellow : null;
                button.QueueRedraw();
            }

        // The feat page shows no stat box.
        foreach (var tag in StatBox) if (_view.Find(tag) is { } box) box.Visible = view != AbilitiesView.Feats;
        // Powers reuse the rank and total labels for cost. LBL_BONUS is left for ShowChainInfo,
        // which fills it from the power's cost label.
        if (view == AbilitiesView.Skills)
        {
            SetText(_view, "LBL_SKILLRANK", _gui.String(AbilitiesTabRules.SkillRankStrRef));
            SetText(_view, "LBL_BONUS", _gui.String(AbilitiesTabRules.BonusStrRef));
            SetText(_view, "LBL_TOTAL", _gui.String(AbilitiesTabRules.TotalRankStrRef));
        }
        else if (view == AbilitiesView.Powers)
        {
            SetText(_view, "LBL_SKILLRANK", _gui.String(AbilitiesTabRules.BaseCostStrRef));
            SetText(_view, "LBL_TOTAL", _gui.String(AbilitiesTabRules.CostPerUseStrRef));
        }

        // Clears the description first, so a view with nothing selected shows no stale text.
        Describe("");

        if (view == AbilitiesView.Skills)
        {
            _chains?.SetShown(false);
            // Switching views starts the list at the top, while a skill step keeps the scroll.
            ShowSkillRows(keepScroll: false);
            _list?.EnsureVisible(_session.Skill);
            ShowSkill();
        }
        else
        {
            // The list is emptied so the chains draw over a blank box.
            _list?.SetRows(System.Array.Empty<GuiRow>(), false);
            var rows = _session.ChainRows;
            if (_chains is not null)
            {
                // Every slot is drawn as known, and the icon lookup depends on whether powers or
                // feats are shown.
                _chains.SetRows(rows, _ => FeatSlotState.Known,
                                view == AbilitiesView.Powers ? PowerIcon : FeatIcon,
                                keepScroll: false);
                // Restores the session's highlight so it survives a view switch.
                _chains.Highlighted = _session.Highlighted;
                _chains.ShowHighlighted();
                _chains.SetShown(true);
            }
            ShowChainInfo();
        }
        _world.ShowTutorial(AbilitiesTabRules.TutorialRow(view));
    }

    private void ShowSkillRows(bool keepScroll)
    {
        if (_list is null) return;
        var rows = new System.Collections.Generic.List<GuiRow>(8);
        // Always eight skill rows, indexed 0 to 7, the same index later cast to Skill.
        for (int i = 0; i < 8; i++)
        {
            string icon = AbilityText.SkillIcon(_world.Data, i);
            // Falls back to the "inone" art when the icon is null or empty.
            string artFile = icon is { Length: > 0 } ? icon : "inone";
            rows.Add(new GuiRow(SkillName(i), _gui.Texture(artFile), null, Selected: i == _session.Skill, null, null, false, false, false));
        }
        _list.SetRows(rows, keepScroll);
    }

    /// <summary>A skill row picked: highlight it and show it.</summary>
    private void SelectSkill(int index, bool sound)
    {
        // Ignores clicks outside the skills view and any index the session rejects.
        if (View != AbilitiesView.Skills || !_session.SelectSkill(index)) return;
        SkillSelected(sound);
    }

    private void SkillSelected(bool sound)
    {
        if (sound) GuiControlNode.PlaySound(1);
        ShowSkillRows(keepScroll: true);
        ShowSkill();
    }

    private void ShowSkill()
    {
        var creature = _session.Shown;
        if (creature is null) return;
        int index = _session.Skill;
        SetText(_view, "LBL_NAME", SkillName(index));
        Describe(AbilityText.SkillDescription(_world.Data, index));

        // Rank, bonus and total come from CharacterScreenRules for the skill's enum value.
        var (rank, bonus, total) = CharacterScreenRules.Skill(_world, creature, (Skill)index);
        CharacterScreen.SetStat(_view, "LBL_RANKVAL", rank);
        CharacterScreen.SetStat(_view, "LBL_BONUSVAL", bonus);
        CharacterScreen.SetStat(_view, "LBL_TOTALVAL", total);
    }

    private string SkillName(int row) => AbilityText.SkillName(_world.Data, row, "");

    private void SlotHighlighted(int id)
    {
        // The highlighted chain slot is kept in the session before the info panel reads the power
        // or feat back from it.
        _session.Highlighted = id;
        ShowChainInfo();
    }

    /// <summary>A power or feat's name, description, and (powers) the cost panel: the cost label, base cost,
    /// adjustment and cost per use.</summary>
    private void ShowChainInfo()
    {
        if (View == AbilitiesView.Powers)
        {
            int power = _session.Power;
            SetText(_view, "LBL_NAME", power >= 0 ? AbilityText.PowerName(_world.Data, power) : "");
            Describe(power >= 0 ? AbilityText.PowerDescription(_world.Data, power) : "");
            // A negative power, or no shown creature, leaves the cost panel as it was.
            if (power < 0 || _session.Shown is not { } caster) return;
            var cost = AbilitiesTabRules.PowerCost(_world, caster, power);
            SetText(_view, "LBL_BONUS", cost.Label(_gui.String));
            CharacterScreen.SetStat(_view, "LBL_RANKVAL", new StatText(AbilitiesTabRules.Number(cost.BaseCost), StatColor.Plain));
            CharacterScreen.SetStat(_view, "LBL_BONUSVAL", cost.AdjustmentText);
            CharacterScreen.SetStat(_view, "LBL_TOTALVAL", new StatText(AbilitiesTabRules.Number(cost.CostPerUse), StatColor.Plain));
        }
        else
        {
            int feat = _session.Feat;
            SetText(_view, "LBL_NAME", feat >= 0 ? AbilityText.FeatName(_world.Data, feat) : "");
            Describe(feat >= 0 ? AbilityText.FeatDescription(_world.Data, feat) : "");
        }
    }

    /// <summary>
    /// A missing icon name becomes an empty string before the texture lookup.
    /// </summary>
    private Texture2D PowerIcon(int power) => _gui.Texture(AbilityText.PowerIcon(_world.Data, power) ?? "");
    private Texture2D FeatIcon(int feat) => _gui.Texture(AbilityText.FeatIcon(_world.Data, feat) ?? "");

    /// <summary>The description in LB_DESC.</summary>
    private void Describe(string text)
    {
        // The description is a single non-selected row replacing the box's contents.
        if (_view.Find("LB_DESC") is GuiListBox box)
            box.SetRows(new GuiRow[] { new GuiRow(text, null, null, false, null, null, false, false, false) }, false);
    }

    private void ShowPartyButtons()
    {
        // Outside a hub module the party member buttons are drawn. Inside one, the hub browser's
        // buttons are drawn.
        if (!_world.IsPartyHubModule) { Screens.ShowPartyMemberButtons(_view, _world, _gui, true); return; }
        Screens.ShowHubButtons(_view, _world, _gui, _session.Hub, true);
    }

    private void ChangeButton(int button)
    {
        if (_world.IsPartyHubModule)
        {
            // In a hub, a click shows the browser's creature only when Click reports a change.
            // Otherwise the leader changes, and a sound plays only then.
            if (_session.Hub.Click(button, HubPartyBrowser.AvailableIn(_world)))
                Show(HubPartyBrowser.CreatureOf(_world, _session.Hub.Shown));
        }
        else if (_world.ChangeLeaderFromMenu(button, true))
        {
            GuiControlNode.PlaySound(1);
            Show(_world.Leader);
        }
        // Buttons are redrawn whether or not anything changed.
        ShowPartyButtons();
    }

    private void ChangeKey()
    {
        // The sound plays before either branch, unlike the button path.
        GuiControlNode.PlaySound(1);
        if (_world.IsPartyHubModule)
        {
            _session.Hub.Next(HubPartyBrowser.AvailableIn(_world));
            Show(HubPartyBrowser.CreatureOf(_world, _session.Hub.Shown));
        }
        else
        {
            // Asks for change slot 1 with picked false, then shows the leader whatever the call
            // returned.
            _world.ChangeLeaderFromMenu(1, picked: false);
            Show(_world.Leader);
        }
        ShowPartyButtons();
    }

    /// <summary>The hub's party arrows: move the hub browser left or right and redraw its buttons.</summary>
    private void Arrow(bool right)
    {
        if (!_world.IsPartyHubModule) return;
        var available = HubPartyBrowser.AvailableIn(_world);
        // Redraws the buttons only when the browser actually moved. The shown creature stays the
        // same.
        if (right ? _session.Hub.Right(available) : _session.Hub.Left(available)) ShowPartyButtons();
    }
}
