using Pelbenia.Core;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>One screen's worth of a feat selection: the normal picks, the bonus pool, or a group's picks.</summary>

public sealed class FeatSelection
{
  public FeatSelection(IFeatSubject character, bool bonusMode, FeatGroup? group = null)
  {
    _character = character;
    // A group pass never counts as bonus, even when bonusMode is passed in.
    BonusMode = bonusMode && group == null;
    Group = group;
    // A group's own screen is a later pass: what pass zero took stays taken.
    if (!BonusMode && group == null && character.ClearsFeatsOnOpen) character.ClearFeats();

    _known = character.Feats
      .Where(feat => !CharacterCreation.IsHiddenFeat(character.Data, feat))
      .ToHashSet();
    // Granted feats are added once, on pass zero; later passes show none.
    _granted = BonusMode || group != null ? []
      : character.AddGrantedFeats()
          .Where(feat => !CharacterCreation.IsHiddenFeat(character.Data, feat))
          .ToList();
    NewlyGranted = _granted.Where(feat => !_known.Contains(feat)).ToList();

    var groups = FeatGroups.Of(character.Data);
    var owned = character.Feats.ToHashSet();
    if (group != null && groups != null)
    {
      Remaining = character.GroupPicks(group);
      // A group's screen has no bonus allowance of its own: both allowances follow its picks.
      _listNormalSlots = _listBonusSlots = Remaining + 1;
      // The normal chains, then the bonus chains whose roots are not among them, in root order.
      var onOwnPass = CharacterCreation.FeatChains(character.Data, character.ClassId,
        owned, bonusMode: false, character.Tag);
      var roots = onOwnPass.Select(r => r.Root).ToHashSet();
      // Duplicate roots are dropped so a chain offered by both lists shows once; sorting by root
      // merges the two lists in id order.
      var rows = onOwnPass.Concat(CharacterCreation.FeatChains(character.Data, character.ClassId,
            owned, bonusMode: true, character.Tag).Where(r => !roots.Contains(r.Root)))
        .OrderBy(r => r.Root).ToList();
      Rows = groups.Arrange(rows, group);
    }
    else
    {
      var normalSlots = character.FeatSlots;
      var bonusSlots = character.BonusFeatSlots;
      Remaining = BonusMode ? bonusSlots : normalSlots;
      // Zero picks give allowance 0 rather than 1, so the check offers nothing from an empty pool.
      _listNormalSlots = normalSlots > 0 ? normalSlots + 1 : 0;
      _listBonusSlots = bonusSlots > 0 ? bonusSlots + 1 : 0;
      var rows = CharacterCreation.FeatChains(character.Data, character.ClassId, owned,
        BonusMode, character.Tag);
      // The exclusive groups are left to passes of their own.
      Rows = groups == null ? rows : groups.Arrange(rows, withExclusive: false);
    }
    RebuildSelectable();
  }

  private readonly IFeatSubject _character;
  private readonly HashSet<int> _known;
  private readonly List<int> _granted;
  private readonly List<int> _picked = [];

  /// <summary>The feats that may be taken now; picked feats are not among them.</summary>
  private readonly List<int> _selectable = [];

  /// <summary>The normal slot allowance handed to the selection check: one more than the normal
  /// picks, or 0 when there are none.</summary>
  private readonly int _listNormalSlots;

  /// <summary>The same for the bonus pool.</summary>
  private readonly int _listBonusSlots;

  /// <summary>The subject the picks are added to.</summary>
  public IFeatSubject Subject => _character;

  /// <summary>The subject as the character being created.</summary>
  public NewCharacter Character => (NewCharacter)_character;

  /// <summary>The group this pass offers, or null on pass zero.</summary>
  public FeatGroup? Group { get; }

  /// <summary>The same character's next pass, or null when none is left to show: the bonus pool
  /// after the normal picks when there is one, then each group with picks in its declared order,
  /// skipping a group with no picks left or nothing still takeable.</summary>
  public FeatSelection? NextPass()
  {
    // The bonus pass always comes straight after the normal pass, before any group.
    if (!BonusMode && Group == null && _character.BonusFeatSlots > 0) return new FeatSelection(_character, true);

    var groups = FeatGroups.Of(_character.Data);
    if (groups == null) return null;

    var after = Group == null;
    foreach (var next in groups.WithPicks)
    {
      // Groups up to and including the current one are skipped; from pass zero or bonus, "after"
      // starts true and every group is tried.
      if (!after) { after = ReferenceEquals(next, Group); continue; }
      if (_character.GroupPicks(next) <= 0) continue;
      var screen = new FeatSelection(_character, false, next);
      // A group whose screen has nothing takeable is passed over and the next one tried.
      if (screen._selectable.Count > 0) return screen;
    }
    return null;
  }

  /// <summary>Fills every group's pass that has picks left with its recommended feats and accepts it.</summary>
  public static void RecommendGroupPicks(IFeatSubject character)
  {
    var groups = FeatGroups.Of(character.Data);
    if (groups == null) return;
    foreach (var group in groups.WithPicks)
    {
      if (character.GroupPicks(group) <= 0) continue;
      var screen = new FeatSelection(character, false, group);
      screen.Recommend();
      // Accept may refuse if picks remain with feats still selectable; the result is not checked
      // here, so those picks are not added.
      screen.Accept();
    }
  }

  /// <summary>Whether this pass takes from the bonus pool rather than the normal picks.</summary>
  public bool BonusMode { get; }

  /// <summary>How many picks are left.</summary>
  public int Remaining { get; private set; }

  /// <summary>The chains the screen shows, with caption rows between sections.</summary>
  public IReadOnlyList<FeatChain> Rows { get; }

  /// <summary>The granted feats this pass added, hidden feats left out.</summary>
  public IReadOnlyList<int> Granted => _granted;

  /// <summary>The granted feats the character did not know already.</summary>
  public IReadOnlyList<int> NewlyGranted { get; }

  /// <summary>The player's own picks, sorted by name.</summary>
  public IReadOnlyList<int> Picked => _picked;

  /// <summary>The feats that may be taken now.</summary>
  public IReadOnlyList<int> Selectable => _selectable;

  /// <summary>How a feat stands on this pass.</summary>
  public FeatSlotState State(int feat)
  {
    // Order matters: a feat both granted and known reports Granted.
    if (_granted.Contains(feat)) return FeatSlotState.Granted;
    if (_known.Contains(feat)) return FeatSlotState.Known;
    if (_picked.Contains(feat)) return FeatSlotState.Chosen;
    return _selectable.Contains(feat) ? FeatSlotState.Available : FeatSlotState.Unavailable;
  }

  /// <returns>Null when the feat was taken or given back, else the string reference of the reason.</returns>
  public int? Act(int feat)
  {
    switch (State(feat))
    {
      // Case order matters: the guarded Available case must precede the plain one, which then
      // means no picks are left.
      case FeatSlotState.Available when Remaining > 0:
        Add(feat);
        return null;
      case FeatSlotState.Available:
        return CharacterCreation.AllFeatsSelected;
      case FeatSlotState.Chosen:
        // Removing can free prerequisites only for fewer feats, so the whole list is rebuilt
        // rather than extended.
        Remove(feat);
        RebuildSelectable();
        return null;
      case FeatSlotState.Granted:
        return CharacterCreation.FeatGranted;
      case FeatSlotState.Known:
        return CharacterCreation.FeatAlreadyKnown;
      default:
        return CharacterCreation.FeatPrerequisites;
    }
  }

  /// <returns>The feats filled in after the current picks were cleared: the recommended ones, or on a
  /// group's pass the first feats still selectable.</returns>
  public IReadOnlyList<int> Recommend()
  {
    // On a group pass the list starts empty and is filled from the selectable feats below.
    var recommended = Group != null ? []
      : BonusMode ? _character.RecommendedFeats(0, _character.BonusFeatSlots)
      : _character.RecommendedFeats(_character.FeatSlots, 0);
    // A copy is iterated because _picked is changed in the loop; every pick is given back first.
    foreach (var feat in _picked.ToList())
    {
      _picked.Remove(feat);
      Remaining++;
    }
    RebuildSelectable();
    foreach (var feat in recommended) Add(feat);
    // On a group's pass the remaining picks go to the first feats still selectable.
    while (Group != null && Remaining > 0)
    {
      // Each Add extends the selectable list, so a feat unlocked by the previous pick can be taken
      // next.
      var next = _selectable.FirstOrDefault(feat => !_picked.Contains(feat), -1);
      if (next < 0) break;
      Add(next);
      recommended.Add(next);
    }
    return recommended;
  }

  /// <returns>Whether Accept would refuse: picks are left and some feat could still be taken.</returns>
  public bool AcceptRefused =>
    Remaining > 0 && _selectable.Exists(feat => !_picked.Contains(feat));

  /// <returns>The string reference of the refusal when picks are still to be taken, else null once the
  /// picks were added to the subject.</returns>
  public int? Accept()
  {
    if (AcceptRefused) return CharacterCreation.ChooseFeats;
    foreach (var feat in _picked) _character.AddFeat(feat);
    return null;
  }

  /// <returns>Whether the bonus pool follows this pass.</returns>
  public bool BonusPassFollows => !BonusMode && _character.BonusFeatSlots > 0;

  private void Add(int feat)
  {
    _picked.Add(feat);
    // Resorting on every add keeps Picked in name order, case ignored.
    _picked.Sort((a, b) => string.Compare(Name(a), Name(b), StringComparison.OrdinalIgnoreCase));
    // Remaining can go below zero only if Add is called without the Remaining check that Act
    // applies.
    Remaining--;
    ExtendSelectable();
  }

  /// <summary>Gives a pick back, and with it every pick whose prerequisites no longer hold.</summary>
  private void Remove(int feat)
  {
    if (!_picked.Remove(feat)) return;
    Remaining++;
    // Prerequisites are checked against known feats and remaining picks; one orphan is removed per
    // call and the recursion finds the next, so chains of dependent picks all go.
    var orphan = _picked.FirstOrDefault(p => !CharacterCreation.MeetsFeatPrerequisites(
      _character.Data, p, f => _character.Feats.Contains(f) || _picked.Contains(f)), -1);
    if (orphan >= 0) Remove(orphan);
  }

  /// <summary>Whether a feat joins the selectable list: not known, granted, picked or listed already,
  /// and allowed by the rules next to the current picks.</summary>
  private bool Listable(int feat) =>
    !_known.Contains(feat) &&
    !_granted.Contains(feat) &&
    !_picked.Contains(feat) &&
    !_selectable.Contains(feat) &&
    CharacterCreation.CanSelectFeat(_character.Data, feat, _character.Classes, _character.Abilities,
      _character.Skills, _character.Feats.ToHashSet(), _picked,
      _listNormalSlots, _listBonusSlots, _character.Tag, Group);

  /// <summary>Adds every feat of the table that has become selectable.</summary>
  private void ExtendSelectable()
  {
    var table = _character.Data.Get2DA("feat");
    for (var feat = 0; feat < table.RowCount; feat++)
      if (Listable(feat)) _selectable.Add(feat);
  }

  private void RebuildSelectable()
  {
    _selectable.Clear();
    ExtendSelectable();
  }

  private string Name(int feat) => AbilityText.FeatName(_character.Data, feat);
}
