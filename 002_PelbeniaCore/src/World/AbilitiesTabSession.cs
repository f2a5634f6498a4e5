using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>
/// The Abilities tab's state: which view it is on, which skill, feat and power
/// are highlighted, and the navigation that moves them.
/// </summary>
/// <remarks>
///     The view is kept in <see cref="AbilitiesTabRules.RememberedView"/>, so
///     the tab reopens on the view it was last on.
/// </remarks>
public sealed class AbilitiesTabSession
{
    /// <summary>The creature the tab was last opened on.</summary>
    public CreatureObject? Shown { get; private set; }

    /// <summary>Which tab the character is on.</summary>
    public AbilitiesView View => AbilitiesTabRules.RememberedView;

    /// <summary>The highlighted power, -1 when there is none.</summary>
    public int Power { get; private set; } = -1;

    /// <summary>The character's power chains.</summary>
    public IReadOnlyList<FeatChain> PowerRows => _powerRows;

    /// <summary>The highlighted feat, -1 when there is none.</summary>
    public int Feat { get; private set; } = -1;

    /// <summary>The feat grid's rows.</summary>
    public IReadOnlyList<FeatChain> FeatRows => _featRows;

    /// <summary>Whether the powers tab exists at all for this character.</summary>
    public bool PowersAvailable { get; private set; }

    /// <summary>Which skill the side panel describes, as an index into the game's ordering.</summary>
    public int Skill { get; private set; }

    /// <summary>
    ///     Opens the tab on the character: its feat chains, and its power
    ///     chains when its last class is a Jedi class. A character whose last
    ///     class is not, or who knows no power chain, has no powers tab, and a
    ///     Powers view falls back to Skills.
    /// </summary>
    public void Show(GameWorld world, CreatureObject creature)
    {
        Shown = creature;
        if (creature is null)
            return;

        _featRows = AbilitiesTabRules.OwnedFeatChains(world.Data, creature);
        // Caption rows are passed over so the first highlight is a real feat.
        Feat = _featRows.FirstOrDefault(row => row.Caption is null)?.Root ?? -1;

        Skill = 0;

        // Powers are offered only when the last class is Jedi and at least one chain is known.
        if (AbilitiesTabRules.LastClassIsJedi(world.Data, creature))
        {
            var chains = AbilitiesTabRules.KnownPowerChains(world, creature);
            // Power chains are turned into the feat grid's row shape so one navigation serves both
            // views.
            _powerRows = [.. chains.Select(chain => new FeatChain(chain.First, chain.Second, chain.Third))];
            Power = _powerRows.Count > 0 ? _powerRows[0].Root : -1;
            if (_powerRows.Count > 0)
            {
                // The early return keeps the Powers view that was remembered.
                PowersAvailable = true;
                return;
            }
        }

        // A Jedi with no known chains falls through to here too, so its tab has no powers either.
        PowersAvailable = false;
        if (View == AbilitiesView.Powers)
            AbilitiesTabRules.RememberedView = AbilitiesView.Skills;
    }

    /// <summary>
    ///     Takes an explicit view. Powers are refused where the character has
    ///     none.
    /// </summary>
    public bool SetView(AbilitiesView view)
    {
        // Powers are refused only when the tab is absent; any other view is stored as given.
        if (view == AbilitiesView.Powers && !PowersAvailable)
            return false;
        AbilitiesTabRules.RememberedView = view;
        return true;
    }

    /// <summary>Skills, then Powers where the character has the tab, then Feats, and back around to Skills.</summary>
    public AbilitiesView CycleView()
    {
        AbilitiesTabRules.RememberedView =
            AbilitiesTabRules.Cycle(View, PowersAvailable);
        return View;
    }

    /// <summary>
    ///     Moves one tab in the step's direction, wrapping, and passing over
    ///     the Powers tab when the character has none.
    /// </summary>
    public AbilitiesView StepView(int step)
    {
        var view = View;
        for (int moved = 0; moved < 3; moved++)
        {
            // Casting assumes the three views are numbered 0 to 2; adding 3 keeps a step of -1
            // from going negative. A zero step leaves the view unchanged.
            view = (AbilitiesView)(((int)view + Math.Sign(step) + 3) % 3);
            // Powers is skipped only when unavailable; one more move then always lands on a
            // different view.
            if (view != AbilitiesView.Powers || PowersAvailable)
                break;
        }
        AbilitiesTabRules.RememberedView = view;
        return view;
    }

    /// <summary>
    ///     Highlights the skill at the index. False when the index is outside
    ///     the eight skills or already highlighted.
    /// </summary>
    public bool SelectSkill(int index)
    {
        if (index < 0 || index >= 8 || index == Skill)
            return false;
        Skill = index;
        return true;
    }

    /// <summary>Moves the highlighted skill by the step, wrapping at the ends.</summary>
    public int StepSkill(int step)
    {
        const int count = 8;
        // The double modulo wraps negative steps: from 0 a step of -1 gives 7.
        Skill = ((Skill + step) % count + count) % count;
        return Skill;
    }

    /// <summary>
    ///     The chain rows the highlight walks in the current view: Powers and
    ///     Feats only (Skills has no chains).
    /// </summary>
    public IReadOnlyList<FeatChain> ChainRows =>
        View switch
        {
            AbilitiesView.Powers => _powerRows,
            AbilitiesView.Feats => _featRows,
            _ => [],
        };

    /// <summary>The view's highlighted power or feat, -1 when nothing is highlighted.</summary>
    public int Highlighted
    {
        get => View switch { AbilitiesView.Powers => Power, AbilitiesView.Feats => Feat, _ => -1 };
        // On Skills the setter ignores the value, since there is no chain highlight there.
        set { if (View == AbilitiesView.Powers) Power = value; else if (View == AbilitiesView.Feats) Feat = value; }
    }

    /// <summary>Where the highlighted id sits in the grid.</summary>
    public (int Row, int Column)? HighlightedAt => ChainNavigation.Find(ChainRows, Highlighted);

    /// <summary>
    ///     One press of the chain navigation (<see cref="ChainNavigation.Step"/>);
    ///     false where the highlight doesn't move.
    /// </summary>
    public bool Navigate(ChainStep step)
    {
        // Step reads the current view's rows, so the move always applies to that view's highlight.
        if (!ChainNavigation.Step(ChainRows, Highlighted, step, out int id, out _))
            return false;
        Highlighted = id;
        return true;
    }

    private IReadOnlyList<FeatChain> _powerRows = [];
    private IReadOnlyList<FeatChain> _featRows = [];

    /// <summary>The party browser, kept across visits.</summary>
    public HubPartyBrowser Hub { get; } = new();
}
