using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>The feat groups a mod patch declared, and which feats of the feat table belong to each.</summary>
public sealed class FeatGroups
{
  /// <summary>The 2da column that names a feat's group. A feat with no group, or with a group nothing
  /// declares, belongs to pass zero.</summary>
  public const string Column = "pelbenia_group";

  private readonly IReadOnlyList<ModFeatGroup> _declared;
  private readonly TwoDATable _feats;
  private readonly int _talkVersion;
  private readonly int[] _groupOf;

  private FeatGroups(GameData data, IReadOnlyList<ModFeatGroup> declared)
  {
    _declared = declared;
    _feats = data.Get2DA("feat");
    _talkVersion = data.TalkTableVersion;
    DefaultCaption = data.Tlk.GetString(232u);

    // The index taken before sorting keeps equal Order values in declaration order, e.g. orders 1,
    // 0, 1 give the groups at 1, 0, 2.
    Groups = declared.Select((group, i) => new { group, i })
                     .OrderBy(x => x.group.Order)
                     .ThenBy(x => x.i)
                     .Select(x => new FeatGroup(x.group.Id, Caption(data, x.group),
                                                x.group.Order, x.group.Picks, x.group.Exclusive))
                     .ToList();

    // One slot per feat row, so GroupOf can index by feat id; -1 marks a feat with no group.
    _groupOf = new int[_feats.RowCount];
    for (var feat = 0; feat < _groupOf.Length; feat++)
    {
      _groupOf[feat] = -1;
      // A feat table without the column leaves every feat ungrouped, so every feat falls to pass
      // zero.
      if (_feats.ColumnIndex(Column) < 0) continue;
      var declaredAs = _feats.GetString(feat, Column);
      if (string.IsNullOrEmpty(declaredAs)) continue;
      // No break: when two declared groups share an id, the later one in Groups order wins the
      // feat.
      for (var g = 0; g < Groups.Count; g++)
        if (Groups[g].Id.Equals(declaredAs.Trim(), StringComparison.OrdinalIgnoreCase))
          _groupOf[feat] = g;
      // A group nothing here declares is not grouped: it opens pass zero as any feat does.
    }
  }

  /// <summary>
  /// Weak keys let a game's entry go when the game itself is collected.
  /// </summary>
  private static readonly ConditionalWeakTable<GameData, FeatGroups> Cache = new();

  /// <summary>The groups the patch declared on this game, or null when there is no patch or it
  /// declared none. Kept per game until the declaration, the feat table or the talk table changes.</summary>
  public static FeatGroups? Of(GameData data)
  {
    var declared = data.Resources.Patcher?.FeatGroups;
    if (declared == null || declared.Count == 0) return null;

    // Reference checks on the declaration and feat table, plus the talk version, decide reuse; an
    // equal but newly loaded table still rebuilds.
    if (Cache.TryGetValue(data, out var match) &&
        ReferenceEquals(match._declared, declared) &&
        ReferenceEquals(match._feats, data.Get2DA("feat")) &&
        match._talkVersion == data.TalkTableVersion)
      return match;

    match = new FeatGroups(data, declared);
    Cache.AddOrUpdate(data, match);   // replaces a match whose module changed since it was built
    return match;
  }

  /// <summary>The groups in their declared order, ties in declaration order.</summary>
  public IReadOnlyList<FeatGroup> Groups { get; }

  /// <summary>Only the groups that set picks, zero included, as the LevelUpPoints hook may raise them:
  /// the screen opens these after pass zero.</summary>
  public IEnumerable<FeatGroup> WithPicks => Groups.Where(g => g.Picks is not null);

  /// <summary>The group a feat belongs to, or null when it has none.</summary>
  public FeatGroup? GroupOf(int feat) =>
    feat >= 0 && feat < _groupOf.Length && _groupOf[feat] >= 0 ? Groups[_groupOf[feat]] : null;

  /// <summary>Whether a feat is offered on a pass: a group's pass offers only that group's feats, and
  /// pass zero every feat but those of an exclusive group.</summary>
  public bool Allows(int feat, FeatGroup? pass)
  {
    // On a group's pass only that exact group instance counts, so a feat of another group with the
    // same caption is refused.
    if (pass != null) return ReferenceEquals(GroupOf(feat), pass);
    var owner = GroupOf(feat);
    return owner == null || !owner.Exclusive;
  }

  /// <summary>Every feat a group owns, in id order.</summary>
  public IEnumerable<int> FeatsOf(FeatGroup group)
  {
    for (var feat = 0; feat < _groupOf.Length; feat++)
      if (_groupOf[feat] >= 0 && ReferenceEquals(Groups[_groupOf[feat]], group))
        yield return feat;
  }

  /// <summary>The chains in sections, each group's under its caption. The ungrouped chains go before
  /// the first group whose order is not negative, captioned only when a section precedes them. With a
  /// group given, only that group's section, taking every chain any of whose feats the group owns.
  /// A section with no chains is left out.</summary>
  public List<FeatChain> Arrange(IReadOnlyList<FeatChain> rows, FeatGroup? only = null,
                                 bool withExclusive = true)
  {
    var result = new List<FeatChain>(rows.Count + Groups.Count + 1);
    // With one group asked for, the ungrouped section is never added; "any" starts true to
    // suppress it.
    var any = only != null;

    foreach (var group in Groups)
    {
      // Negative orders come first, then the ungrouped chains, then the rest, e.g. orders -1, 0
      // give group -1, ungrouped, group 0.
      if (!any && group.Order >= 0)
      {
        AddDefaultSection(result, rows);
        any = true;
      }
      // Without withExclusive the exclusive groups are left out of the general screen, since they
      // have passes of their own.
      if (only != null && !ReferenceEquals(only, group)) continue;
      if (!withExclusive && group.Exclusive && only == null) continue;
      AddSection(result, rows, group, group.Caption, anyMember: only != null);
    }

    // When every group has a negative order, the ungrouped chains close the list.
    if (!any) AddDefaultSection(result, rows);
    return result;
  }

  /// <summary>The header of the ungrouped section, used when another section precedes it.</summary>
  public string DefaultCaption { get; }

  private void AddDefaultSection(List<FeatChain> result, IReadOnlyList<FeatChain> rows) =>
    AddSection(result, rows, null, result.Count > 0 ? DefaultCaption : null);

  /// <summary>One section's chains under its header, caption rows skipped. A chain belongs when the
  /// group owns its root, or with anyMember when the group owns its root, second or third feat.</summary>
  private void AddSection(List<FeatChain> result, IReadOnlyList<FeatChain> rows,
                          FeatGroup? group, string? caption, bool anyMember = false)
  {
    var headed = false;
    foreach (var chain in rows)
    {
      // Caption rows coming in are skipped so headers are never doubled.
      if (chain.Caption != null) continue;
      var member = anyMember
        ? ReferenceEquals(GroupOf(chain.Root), group) || ReferenceEquals(GroupOf(chain.Second), group) ||
          ReferenceEquals(GroupOf(chain.Third), group)
        : ReferenceEquals(GroupOf(chain.Root), group);
      if (!member) continue;
      // The header is written before the first member only, so an empty section leaves no header
      // behind.
      if (caption != null && !headed)
      {
        result.Add(FeatChain.CaptionRow(caption));
        headed = true;
      }
      result.Add(chain);
    }
  }

  /// <summary>The literal caption when the module gives one, else its talk table string, else the id.</summary>
  private static string Caption(GameData data, ModFeatGroup group)
  {
    if (group.CaptionText != null) return group.CaptionText;
    return group.CaptionStrRef is { } strRef ? data.Tlk.GetString(strRef) : group.Id;
  }
}
