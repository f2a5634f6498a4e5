using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>The force power page's state: the chains under the selected class
/// (<see cref="LevelRules.PowerChains"/>), what the character already knows, what this level
/// grants and lets them pick, and what the picks come to.</summary>
public sealed class PowerSelection
{
    private readonly LevelUpSession _session;
    private readonly List<int> _known, _granted;
    private readonly List<int> _picked = new(), _selectable = new();
    internal PowerSelection(LevelUpSession session)
    {
        _session = session;
        // Known powers are copied before the granted ones are added to the creature below, so
        // NewlyGranted can tell which grants are new.
        _known = session.Creature.AllKnownPowers.ToList();
        SortByName(_known);
        _granted = LevelRules.GrantedPowersAt(session.Data, session.Creature.Tag, session.Classes, _known);
        // Granted powers join the character's powers for the class being levelled, so they are
        // known from then on.
        List<int> lastSlot = LevelRules.PowersOf(session.Creature, session.Plan.ClassId);
        // The creature's list for the levelled class is changed in place here, before Accept, and
        // each grant is added once.
        foreach (int power in _granted.Where(p => !lastSlot.Contains(p)))
            lastSlot.Add(power);
        NewlyGranted = _granted.Where(p => !_known.Contains(p)).ToList();
        Remaining = session.Plan.PowerGain;
        Rows = LevelRules.PowerChains(session.Data, session.Plan.ClassId);
        Rebuild();
    }

    /// <summary>The powers this level grants outright, known from now on.</summary>
    public IReadOnlyList<int> Granted => _granted;

    /// <summary>The granted powers the character did not already know.</summary>
    public IReadOnlyList<int> NewlyGranted { get; }

    /// <summary>Picks the page still asks for: the level's power gain less the picks made.</summary>
    public int Remaining { get; private set; }

    /// <summary>The power chains of the class being levelled.</summary>
    public IReadOnlyList<PowerChain> Rows { get; }
    public IReadOnlyList<int> Known => _known;
    /// <summary>The picks the page will keep when Accept is pressed.</summary>
    public IReadOnlyList<int> Picked => _picked;
    /// <summary>Every power that could be the next pick, whether or not any picks remain.</summary>
    public IReadOnlyList<int> Selectable => _selectable;

    /// <summary>A slot's state: granted, known, chosen, or available when it can be picked —
    /// powers only a player character may take are unavailable to anyone else.</summary>
    public PowerSlotState State(int power)
    {
        // Granted wins over known and known over chosen, so a power in more than one list shows
        // its strongest state.
        if (_granted.Contains(power))
            return PowerSlotState.Granted;
        if (_known.Contains(power))
            return PowerSlotState.Known;
        if (_picked.Contains(power))
            return PowerSlotState.Chosen;
        // A selectable PC-only power shows as unavailable to a non-player character, though it
        // stays in Selectable.
        return _selectable.Contains(power) && (_session.IsPC || !LevelRules.IsPCOnlyPower(power))
            ? PowerSlotState.Available : PowerSlotState.Unavailable;
    }

    /// <summary>One click on a slot: a granted or known power is refused with a message; a
    /// picked one is put back; a selectable one is taken, unless it is for player characters
    /// only or no picks remain.</summary>
    /// <returns>The message strref to show, or null for quiet.</returns>
    public int? Act(int power)
    {
        // The checks run in the same order as State, so the message matches what the slot shows.
        if (_granted.Contains(power))
            return LevelRules.PowerGrantedCannotDeselect;
        if (_known.Contains(power))
            return LevelRules.PowerAlreadyKnown;
        if (_picked.Contains(power))
        {
            Remove(power);
            // Rebuild follows Remove because dropping a pick can make other powers unselectable.
            Rebuild();
            return null;
        }
        if (!_selectable.Contains(power))
            return LevelRules.PowerUnavailable;
        if (LevelRules.IsPCOnlyPower(power) && !_session.IsPC)
            return LevelRules.PowerPCOnly;
        if (Remaining <= 0)
            return LevelRules.AllPowersSelected;
        Pick(power);
        return null;
    }

    /// <summary>Picks the character's recommended powers (<see cref="LevelRules.RecommendedPowers"/>),
    /// resetting the picks first.</summary>
    /// <returns>The powers picked, in order.</returns>
    public IReadOnlyList<int> Recommend()
    {
        CreatureObject creature = _session.Creature;
        List<int> recommended = LevelRules.RecommendedPowers(_session.Data, _session.Classes,
            creature.GoodEvil, KnownOrGranted, _session.Plan.PowerGain);
        // The picks are returned to Remaining before being cleared, so Remaining is back to the
        // full level gain when the recommended picks are spent from it.
        Remaining += _picked.Count;
        _picked.Clear();
        Rebuild();
        foreach (int power in recommended)
            Pick(power);
        return recommended;
    }

    /// <summary>Accept: refused with a message while picks remain and an obtainable power is
    /// left; otherwise the picks are adopted (<see cref="LevelUpSession.Accepted"/>).</summary>
    /// <returns>The message strref to show instead, or null when adopted.</returns>
    public int? Accept()
    {
        // Accept is refused only when picks remain and some power can still be obtained; with
        // nothing obtainable the unspent picks are let go.
        if (Remaining > 0 && _selectable.Count > 0 &&
            LevelRules.ObtainablePowers(_session.Data, _session.Classes,
                    _session.Creature.GoodEvil, _session.IsPC, _selectable, KnownOrGranted, _session.Plan.PowerGain)
                .Count > 0)
            return LevelRules.ChoosePowers;
        List<int> powers = LevelRules.PowersOf(_session.Creature, _session.Plan.ClassId);
        // Picks are added to the creature's class list here, once each, and only after the refusal
        // check passes.
        foreach (int power in _picked.Where(p => !powers.Contains(p)))
            powers.Add(power);
        _session.Accepted();
        return null;
    }

    private void Pick(int power)
    {
        _picked.Add(power);
        SortByName(_picked);
        Remaining--;
        Rebuild();
    }

    private void Remove(int power)
    {
        // Nothing changes when the power was not picked, so Remaining cannot be raised twice for
        // one power.
        if (!_picked.Remove(power))
            return;
        Remaining++;
        // Drop picks that can no longer be learned without the removed one.
        IReadOnlyList<(int ClassId, int Level)> classes = _session.Classes;
        // -1 means every pick is still learnable; one orphaned pick is removed per call, and the
        // recursion then checks the rest, so a whole chain of dependents unwinds.
        int unobtainable = _picked.FirstOrDefault(
            p => !LevelRules.CanLearnPower(_session.Data, p, classes, q => _known.Contains(q) || _granted.Contains(q) || _picked.Contains(q)), -1);
        if (unobtainable >= 0)
            Remove(unobtainable);
    }

    private void Rebuild()
    {
        _selectable.Clear();
        TwoDATable chart = _session.Data.Get2DA("spells");
        // Every row of the "spells" table is tried; granted powers are left out because they
        // cannot be picked.
        for (int power = 0; power < chart.RowCount; power++)
        {
            if (_granted.Contains(power))
                continue;
            if (LevelRules.CanSelectPower(_session.Data, power, _session.Classes, KnownOrGranted, _picked))
                _selectable.Add(power);
        }

        // Lists are kept in display-name order, case-insensitive, so the page order does not
        // follow power ids.
        SortByName(_selectable);
    }

    /// <summary>The powers a new pick must follow from: known and granted as one, since the
    /// granted ones join the character's powers from this level on.</summary>
    private List<int> KnownOrGranted => _granted.Count > 0 ? _known.Union(_granted).ToList() : _known;

    private void SortByName(List<int> powers) =>
        powers.Sort((a, b) => string.Compare(Name(a), Name(b), StringComparison.OrdinalIgnoreCase));
    private string Name(int power) => AbilityText.PowerName(_session.Data, power);
}
