/*
 * Drives the menu's Abilities screen: it reads the shown character, the active view and the
 * highlight from an AbilitiesTabSession and redraws Godot controls from that state. Input from
 * keys, pad commands, mouse rows, chain slots and portraits first changes the session or the party
 * leader. It then calls ShowCreature, RefreshView, SkillChanged or HighlightChanged. RefreshView
 * rebuilds the rows, then the info panels, then the prompts, in that order. Create must set the
 * world, GUI resources and session before the node enters the tree, because _Ready reads them.
 * Opened must run before prompts, glyphs or the header title are updated.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>The menu's Abilities screen. Skills view: a fixed skill table with rank/bonus/total columns. Powers and Feats
/// views: chain rows whose slots can be picked. The description and stats panels follow the highlighted entry; party
/// portraits, the change-character action and the pad's member buttons switch whose abilities are shown.</summary>
public partial class UiAbilitiesScreen : Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/AbilitiesScreen.tscn";
    /// <summary>
    /// The index order must match the AbilitiesView cast in OnViewPressed and the Current index set
    /// in RefreshView; index 1 is the tab hidden when powers are unavailable.
    /// </summary>
    private static readonly int[] ViewStrRefs = [233, 1072, 232];   // Skills / Powers / Feats
    /// <summary>
    /// BuildRows creates exactly this many skill table rows, and each row index is cast directly to
    /// Skill.
    /// </summary>
    private const int SkillCount = 8;

    /// <summary>
    /// Read from the session on every access, so the session and not this control owns the active
    /// view.
    /// </summary>
    private AbilitiesView View => _session.View;

    private GameWorld _world = null!;
    private GuiResources _gui = null!;
    private AbilitiesTabSession _session = null!;
    private PelbeniaMenu? _menu;

    private UiViewSwitch _views = null!;
    private UiItemList _list = null!;
    private UiStatTable _skills = null!;
    private Control? _stats;
    private UiStatPanel? _rank;
    private UiStatPanel? _bonus;
    private UiStatPanel? _total;
    private UiDescriptionPanel _description = null!;
    /// <summary>
    /// The description's top offset as laid out in the scene, kept so RefreshView can restore it
    /// after the Feats view has moved the description up.
    /// </summary>
    private float _descriptionTop;

    /// <summary>
    /// Reused for every rebuild; BuildRows clears it first, and an empty list clears the roster.
    /// </summary>
    private readonly List<UiItemRowData> _rowData = [];
    /// <summary>
    /// Kept so Describe can report the last prompts set.
    /// </summary>
    private readonly List<Prompt> _prompts = new(2);

    public Control Control => this;

    internal static UiAbilitiesScreen Create(GameWorld world, GuiResources gui, AbilitiesTabSession session)
    {
        // The fields are assigned after instantiation but before the caller adds the node to the
        // tree, so they are already set when _Ready runs.
        var screen = ResourceLoader.Load<PackedScene>(ScenePath).Instantiate<UiAbilitiesScreen>();
        screen._world = world;
        screen._gui = gui;
        screen._session = session;
        return screen;
    }

    public override void _Ready()
    {
        _views = GetNode<UiViewSwitch>("Views");
        _list = GetNode<UiItemList>("List");
        _skills = GetNode<UiStatTable>("Skills");
        _stats = GetNode<Control>("Stats");
        _rank = GetNodeOrNull<UiStatPanel>("Stats/Rank");
        _bonus = GetNodeOrNull<UiStatPanel>("Stats/Bonus");
        _total = GetNodeOrNull<UiStatPanel>("Stats/Total");
        _description = GetNode<UiDescriptionPanel>("Description");
        // Captured before any view change can move the panel.
        _descriptionTop = _description.OffsetTop;
        // Inside the editor the fields from Create are unset, so the code stops before calling
        // _gui or wiring events.
        if (Engine.IsEditorHint()) return;

        _views.Labels = [_gui.String(ViewStrRefs[0]), _gui.String(ViewStrRefs[1]), _gui.String(ViewStrRefs[2])];
        _views.Prompt = new Prompt("", PadButton.West);
        _views.ViewPressed += OnViewPressed;

        _list.ScreenFocus = true;
        _list.Interactive = true;
        _list.RowPressed += OnRowPressed;
        _list.RowChainSlotPressed += OnChainSlotPressed;
        _skills.Interactive = true;
        // Both the skill table and the roster route row presses to the same handler; OnRowPressed
        // ignores them outside the Skills view.
        _skills.RowPressed += OnRowPressed;
    }

    /// <summary>The menu hosts our Views strip in the window header: show it there, adopt the shell's glyph source.</summary>
    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        // Glyphs are set before ShowCreature so the first refresh draws prompts with the menu's
        // glyph source.
        _description.Glyphs = menu.Glyphs;
        _views.Glyphs = menu.Glyphs;
        menu.Shell.PlaceInHeader(_views);
        // The hub browser is opened with the available characters before the first ShowCreature.
        if (_world.IsPartyHubModule) _session.Hub.Open(HubPartyBrowser.AvailableIn(_world));
        ShowCreature(_world.Leader);
    }

    /// <summary>Re-show the character already shown, or the leader if none is.</summary>
    public void Refresh() => ShowCreature(_session.Shown ?? _world.Leader);

    /// <summary>The leader changed: its abilities show as-is.</summary>
    public void LeaderChanged() => ShowCreature(_world.Leader);

    /// <summary>Leaving the Abilities screen needs no cleanup.</summary>
    public void Left() { }

    /// <summary>The change-character action cycles members, and the arrow keys move the selection.
    /// Returns whether the key drove the screen.</summary>
    public bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // The Echo check stops a held key from cycling members repeatedly, while held arrow keys
        // still repeat movement.
        if (!key.Echo && isAction("ChangeChar")) { ChangeKey(); return true; }
        switch (key.Keycode)
        {
            case Key.Up or Key.Down:
                Vertical(key.Keycode == Key.Up ? -1 : 1); return true;
            case Key.Left or Key.Right:
                Horizontal(key.Keycode == Key.Right); return true;
        }
        return false;
    }

    /// <summary>Pad input: the directions move the selection, Secondary cycles the view, the member commands cycle
    /// party members. Returns whether the command drove the screen.</summary>
    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up or UiNavCommand.Down:
                Vertical(command == UiNavCommand.Up ? -1 : 1); return true;
            case UiNavCommand.Left or UiNavCommand.Right:
                Horizontal(command == UiNavCommand.Right); return true;
            case UiNavCommand.Secondary:
                GuiControlNode.PlaySound(1);
                _session.CycleView();
                RefreshView();
                return true;
            case UiNavCommand.PrevMember or UiNavCommand.NextMember:
                // With no menu attached, the command steps to the next member.
                ChangeKey(_menu?.MemberFor(command) ?? 1);
                return true;
            // Consumed without effect so the menu does not act on it.
            case UiNavCommand.Accept:   // the roster content is read-only
                return true;
        }
        return false;
    }

    /// <summary>Right-stick scroll passes through to the description panel's scroll.</summary>
    public void Scroll(float referencePixels)
    {
        _description.ScrollBy(referencePixels);
    }

    /// <summary>Portrait click: switches whose abilities are shown. On the hub-party module the portraits browse the
    /// available party characters instead of real party members.</summary>
    public void PartyPressed(int index)
    {
        if (!_world.IsPartyHubModule) { ChangeButton(index); return; }
        if (_session.Hub.Click(index, _world))
        {
            GuiControlNode.PlaySound(1);
            ShowCreature(_session.Hub.ShownCreature(_world));
        }
    }

    /// <summary>For the diagnostics dump: view, shown character, the power/skill/feat count and highlights, visible text panels, prompts.</summary>
    public string Describe()
    {
        // The session's highlight position, used only to report the slot column; slot is -1 in the
        // Skills view or when nothing is highlighted.
        var split = _session.HighlightedAt;
        string statsText = _stats?.Visible != true ? "" :
            $"{_rank?.Label} {_rank?.Value}, {_bonus?.Label} {_bonus?.Value}, {_total?.Label} {_total?.Value}";
        return $"abilities: view={View} shown=\"{_session.Shown?.Name}\" powers={(_session.PowersAvailable ? 1 : 0)} rows={(View == AbilitiesView.Skills ? _skills.Rows.Count : _list.Count)} " +
            $"focused={(View == AbilitiesView.Skills ? _skills.FocusedIndex : _list.FocusedIndex)} slot={(View == AbilitiesView.Skills ? -1 : split is { } s ? s.Column : -1)} entry=\"{_description.Title}\" " +
            $"stats=\"{statsText}\" header=\"{_menu?.Shell.Header?.Title}\" prompts=\"{PromptText()}\"";
    }

    private string PromptText()
    {
        var text = new System.Text.StringBuilder();
        foreach (Prompt p in _prompts) text.Append(text.Length > 0 ? ", " : "").Append(p.Label);
        return text.ToString();
    }

    // ==================== Views ====================

    private void OnViewPressed(int index)
    {
        GuiControlNode.PlaySound(0);
        // The redraw happens only when the session accepts the view change.
        if (_session.SetView((AbilitiesView)index)) RefreshView();
    }

    private void ShowCreature(CreatureObject? creature)
    {
        // The session is told even when creature is null; in that case nothing is redrawn.
        _session.Show(_world, creature);
        if (creature == null) return;
        _menu?.ShowCharacter(creature, _session.Hub);
        RefreshView();
    }

    private void RefreshView()
    {
        AbilitiesView view = View;
        // The Powers tab is hidden whenever the shown character has no powers available.
        _views.SetHidden(1, !_session.PowersAvailable);
        _views.Current = (int)view;
        // The header title is cleared on every refresh.
        if (_menu?.Shell.Header is { } header) header.Title = "";

        bool statsVisible = view != AbilitiesView.Feats;
        _stats!.Visible = statsVisible;
        // In the Feats view the stats panel is hidden and the description takes over its top edge;
        // otherwise the description returns to its scene position.
        _description.OffsetTop = statsVisible ? _descriptionTop : _stats.OffsetTop;

        if (_rank != null && _total != null)
        {
            // The Rank and Total panels are relabelled per view: skill rank and total for Skills,
            // base cost and cost per use otherwise.
            _rank.Label = _gui.String(view == AbilitiesView.Skills ? AbilitiesTabRules.SkillRankStrRef : AbilitiesTabRules.BaseCostStrRef);
            _total.Label = _gui.String(view == AbilitiesView.Skills ? AbilitiesTabRules.TotalRankStrRef : AbilitiesTabRules.CostPerUseStrRef);
        }
        // Only the Skills view sets the Bonus label here; in Powers, ShowInfo relabels it from the
        // power's cost.
        if (_bonus != null && view == AbilitiesView.Skills)
            _bonus.Label = _gui.String(AbilitiesTabRules.BonusStrRef);

        // Rows are built before ShowInfo so the list focus and the info panels reflect the same
        // session state.
        BuildRows();
        ShowInfo();
        UpdatePrompts();
        _world.ShowTutorial(AbilitiesTabRules.TutorialRow(view));
    }

    /// <summary>The list content for the active view - a scrolling roster, or the fixed skill table. A class skill's
    /// label takes the class-skill color role.</summary>
    private void BuildRows()
    {
        _rowData.Clear();
        bool skills = View == AbilitiesView.Skills;
        _skills.Visible = skills;
        _list.Visible = !skills;
        CreatureObject? creature = _session.Shown;
        if (creature == null) { _list.SetRows(_rowData); _skills.Clear(); return; }
        if (skills)
        {
            _list.SetRows(_rowData);
            // The table is recreated only when its row count is wrong; otherwise the existing rows
            // are updated in place.
            if (_skills.Rows.Count != SkillCount)
            {
                _skills.Clear();
                for (int row = 0; row < SkillCount; row++) _skills.Add("", false);
            }
            for (int row = 0; row < SkillCount; row++)
            {
                UiStatRow panel = _skills.Rows[row];
                panel.Label = SkillName(row);
                string? icon = AbilityText.SkillIcon(_world.Data, row);
                // An empty or missing icon name falls back to the "inone" texture.
                panel.Icon = _gui.Texture(icon is { Length: > 0 } ? icon : "inone");
                panel.LabelRole = LevelRules.IsClassSkill(_world.Data, creature, (Skill)row) ? UiColorRole.ClassSkill : UiColorRole.TitleText;
                panel.SetStat(CharacterScreenRules.Skill(_world, creature, (Skill)row).Total);
            }
            _skills.FocusedIndex = _session.Skill;
            return;
        }

        IReadOnlyList<FeatChain> chains = _session.ChainRows;
        var split = _session.HighlightedAt;
        // Only the row holding the highlight receives its column; every other row gets -1 and
        // shows its default slot.
        for (int i = 0; i < chains.Count; i++)
            _rowData.Add(ChainRow(chains[i], split?.Row == i ? split.Value.Column : -1));
        _list.SetRows(_rowData);
        // Focus is -1 for an empty roster, otherwise the highlighted row or the first row.
        _list.FocusedIndex = chains.Count == 0 ? -1 : split?.Row ?? 0;
    }

    private UiItemRowData ChainRow(FeatChain chain, int highlightedSlot)
    {
        // A captioned chain is a header row with no chain slots.
        if (chain.Caption is { } caption)
            return new UiItemRowData(null, caption, "", UiItemRowState.Rest, 1, "", null, null, UiColorRole.None, UiColorRole.None, null, true);

        // For example, Root and Second filled with Third at -1 gives 1, so the row names its
        // second entry.
        int preferred = chain.Third >= 0 ? 2 : chain.Second >= 0 ? 1 : 0;      // by default the last filled slot
        int slot = highlightedSlot >= 0 ? highlightedSlot : preferred;
        int name = chain[slot];
        // One bit per filled slot; Root and Second filled with Third at -1 gives 1|2 = 3.
        int mask = (chain.Root >= 0 ? 1 : 0) | (chain.Second >= 0 ? 2 : 0) | (chain.Third >= 0 ? 4 : 0);
        var chains = new UiChainData(mask, highlightedSlot, EntryIcon(chain.Root), EntryIcon(chain.Second), EntryIcon(chain.Third));
        return new UiItemRowData(null, EntryName(name), "", UiItemRowState.Rest, 1, "", chains);
    }

    private Texture2D? EntryIcon(int id)
    {
        // A negative id marks an empty slot and has no icon.
        if (id < 0) return null;
        string? icon = View == AbilitiesView.Powers ? AbilityText.PowerIcon(_world.Data, id) : AbilityText.FeatIcon(_world.Data, id);
        // A missing icon name is passed to Texture as an empty string.
        return _gui.Texture(icon ?? "");
    }

    private string EntryName(int id)
    {
        if (id < 0) return "";
        return View == AbilitiesView.Powers ? AbilityText.PowerName(_world.Data, id) : AbilityText.FeatName(_world.Data, id);
    }

    private string SkillName(int row) => AbilityText.SkillName(_world.Data, row);

    private void Vertical(int step)
    {
        // In the Skills view the selection steps through the fixed table and the sound plays even
        // if the index does not move.
        if (View == AbilitiesView.Skills)
        {
            _session.StepSkill(step);
            GuiControlNode.PlaySound(1);
            SkillChanged();
            return;
        }
        // In chain views the sound and redraw happen only when the session reports that the
        // highlight moved.
        if (_session.Navigate(step < 0 ? ChainStep.Up : ChainStep.Down))
        {
            GuiControlNode.PlaySound(1);
            HighlightChanged();
        }
    }

    private void Horizontal(bool right)
    {
        if (View == AbilitiesView.Skills) return;              // the skill roster has no upgrade chain
        GuiControlNode.PlaySound(1);
        if (_session.Navigate(right ? ChainStep.Right : ChainStep.Left))
        {
            GuiControlNode.PlaySound(1);
            HighlightChanged();
        }
    }

    private void OnRowPressed(int index)
    {
        // Presses outside the Skills view, or on the skill already selected, are ignored.
        if (View != AbilitiesView.Skills || index == _session.Skill) return;
        if (_session.SelectSkill(index))
        {
            GuiControlNode.PlaySound(1);
            SkillChanged();
        }
    }

    /// <summary>Mouse picked a slot inside a chain row: an out-of-range or empty slot falls back to the first one.
    /// Picking on a row other than the highlighted one plays the scroll sound.</summary>
    private void OnChainSlotPressed(int index, int slot)
    {
        IReadOnlyList<FeatChain> chains = _session.ChainRows;
        if (View == AbilitiesView.Skills || index < 0 || index >= chains.Count) return;
        // For example, slot 5, or a slot with id -1, becomes slot 0.
        if (slot is < 0 or > 2 || chains[index][slot] < 0) slot = 0;
        // If slot 0 is also empty, or the entry is already highlighted, nothing changes.
        if (chains[index][slot] < 0 || chains[index][slot] == _session.Highlighted) return;
        // True when there is no current highlight or it sits on another row; only then does the
        // sound play.
        bool turned = _session.HighlightedAt is not { } at || at.Row != index;
        // The highlight is stored by entry id, not by row or column.
        _session.Highlighted = chains[index][slot];
        if (turned) GuiControlNode.PlaySound(1);
        HighlightChanged();
    }

    private void SkillChanged()
    {
        // Skill rows do not depend on the selection, so only the focus and info panels update,
        // without a rebuild.
        _skills.FocusedIndex = _session.Skill;
        ShowInfo();
    }

    private void HighlightChanged()
    {
        // Chain rows show the highlighted slot and its name, so the whole roster is rebuilt.
        BuildRows();
        ShowInfo();
    }

    /// <summary>The description panel and the stats panel follow the highlighted entry (skill, power or feat) of the active view.</summary>
    private void ShowInfo()
    {
        CreatureObject? creature = _session.Shown;
        // With no shown character, the panels keep their previous content.
        if (creature == null) return;
        switch (View)
        {
            case AbilitiesView.Skills:
            {
                int row = _session.Skill;
                _description.Title = SkillName(row);
                _description.Text = AbilityText.SkillDescription(_world.Data, row);
                (StatText rank, StatText bonus, StatText total) = CharacterScreenRules.Skill(_world, creature, (Skill)row);
                _rank?.SetStat(rank);
                _bonus?.SetStat(bonus);
                _total?.SetStat(total);
                break;
            }
            case AbilitiesView.Powers:
            {
                int power = _session.Power;
                _description.Title = EntryName(power);
                _description.Text = power >= 0 ? AbilityText.PowerDescription(_world.Data, power) : "";
                if (power < 0)
                {
                    // With no power highlighted, the three stats are reset to their default
                    // values.
                    _rank?.SetStat(default);
                    _bonus?.SetStat(default);
                    _total?.SetStat(default);
                    break;
                }
                PowerCostInfo cost = AbilitiesTabRules.PowerCost(_world, creature, power);
                if (_bonus != null) _bonus.Label = cost.Label(_gui.String);
                _rank?.SetStat(new StatText(AbilitiesTabRules.Number(cost.BaseCost), StatColor.Default));
                _bonus?.SetStat(cost.AdjustmentText);
                _total?.SetStat(new StatText(AbilitiesTabRules.Number(cost.CostPerUse), StatColor.Default));
                break;
            }
            // Feats show only a title and description, since RefreshView hides the stats panel in
            // that view.
            default:
            {
                int feat = _session.Feat;
                _description.Title = EntryName(feat);
                _description.Text = feat >= 0 ? AbilityText.FeatDescription(_world.Data, feat) : "";
                break;
            }
        }
    }

    private void UpdatePrompts()
    {
        // Before Opened there is no shell to place prompts in.
        if (_menu == null) return;
        _prompts.Clear();
        // Close is the only prompt this screen lists.
        _prompts.Add(new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, "GUI"));
        _menu.Shell.Prompts?.SetPrompts(_prompts);
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
    }

    private void ChangeButton(int member)
    {
        // A rejected leader change leaves the screen unchanged and plays no sound.
        if (!_world.ChangeLeaderFromMenu(member, picked: true)) return;
        GuiControlNode.PlaySound(1);
        ShowCreature(_world.Leader);
    }

    /// <summary>Keyboard and the pad's member commands (member: -1 = previous / +1 = next) cycle through the active party.
    /// On the hub-party module it steps the availability browser instead of switching members.</summary>
    private void ChangeKey(int member = 1)
    {
        // The sound plays before any change is attempted.
        GuiControlNode.PlaySound(1);
        if (_world.IsPartyHubModule)
        {
            // In the hub, the browser steps to the next available character, whatever the member
            // value.
            _session.Hub.Next(HubPartyBrowser.AvailableIn(_world));
            ShowCreature(HubPartyBrowser.CreatureOf(_world, _session.Hub.Shown));
            return;
        }
        // The result is ignored: the leader is shown again whether or not it changed.
        _world.ChangeLeaderFromMenu(member, picked: false);
        ShowCreature(_world.Leader);
    }
}
