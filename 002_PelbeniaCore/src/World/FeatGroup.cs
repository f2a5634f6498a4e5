using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>
/// One named group of feats declared by a mod; a feat belongs to the group its feat table's
/// group column names (<see cref="FeatGroups"/>).
/// </summary>
/// <param name="Id">The name the group column refers to it by</param>
/// <param name="Caption">The text shown for the group, resolved through the talk table</param>
/// <param name="Order">Where the group's section sits, ascending; negative orders come before the unnamed feats' section</param>
/// <param name="Picks">The picks the group grants at a level, when set
/// (<see cref="ModFeatGroup.Picks"/>)</param>
/// <param name="Exclusive">Kept out of a level-up that names no group
/// (<see cref="ModFeatGroup.Exclusive"/>)</param>
public sealed record FeatGroup(string Id, string Caption, int Order, int? Picks, bool Exclusive);

/// <summary>
/// The mod's feat groups (<see cref="FeatGroup"/>), read from the feat table's
/// <c>pelbenia_group</c> column against the patcher's declared groups. Cached per loaded game
/// and rebuilt when the declarations, the feat table or the talk table change.
/// </summary>
public sealed class FeatGroups
{
	public const string Column = "pelbenia_group";

	/// <summary>
	/// Entries are keyed weakly on the GameData and go away with it.
	/// </summary>
	private static readonly ConditionalWeakTable<GameData, FeatGroups?> Cache = new();

	private readonly IReadOnlyList<ModFeatGroup>? _declared;
	private readonly TwoDATable _feats;
	private readonly int _talkVersion;

	// feat row -> the index of the group its column names, or -1.
	private readonly int[] _groupOf;

	private FeatGroups(GameData data, IReadOnlyList<ModFeatGroup> declared)
	{
		_declared = declared;
		_feats = data.Get2DA("feat");
		_talkVersion = data.TalkTableVersion;
		DefaultCaption = data.Tlk.GetString(232u);
		// A stable sort: equal orders keep declaration order.
		Groups = declared
			.Select((g, i) => (g, i))
			.OrderBy(x => x.g.Order).ThenBy(x => x.i)
			.Select(x => new FeatGroup(x.g.Id, Caption(data, x.g), x.g.Order, x.g.Picks, x.g.Exclusive))
			.ToList();
		_groupOf = new int[_feats.RowCount];
		for (int row = 0; row < _groupOf.Length; row++)
		{
			_groupOf[row] = -1;
			// Without the column, every row stays ungrouped (-1).
			if (_feats.ColumnIndex(Column) < 0) continue;
			string? name = _feats.GetString(row, Column);
			if (name is null || name.Length == 0) continue;
			for (int i = 0; i < Groups.Count; i++)
			{
				// Ids match trimmed and case-insensitively, with no break, so the last group
				// sharing an id wins.
				if (Groups[i].Id.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) _groupOf[row] = i;
			}
		}
	}

	/// <summary>The feat groups of the loaded game's mod, or null when it declares none.</summary>
	public static FeatGroups? Of(GameData data)
	{
		var declared = data.Resources.Patcher?.FeatGroups;
		// No declared groups gives null rather than an empty set.
		if (declared is not { Count: > 0 }) return null;
		// Reference checks, so any new declaration list or feat table instance rebuilds, even with
		// equal content.
		if (Cache.TryGetValue(data, out var existing)
			&& ReferenceEquals(existing?._declared, declared)
			&& ReferenceEquals(existing?._feats, data.Get2DA("feat"))
			&& existing!._talkVersion == data.TalkTableVersion)
		{
			return existing;
		}
		var groups = new FeatGroups(data, declared);
		Cache.AddOrUpdate(data, groups);
		return groups;
	}

	/// <summary>Every declared group, by ascending order, declaration order breaking ties.</summary>
	public IReadOnlyList<FeatGroup> Groups { get; }

	/// <summary>The groups that grant picks (<see cref="FeatGroup.Picks"/>).</summary>
	public IEnumerable<FeatGroup> WithPicks => Groups.Where(g => g.Picks is not null);

	/// <summary>The group a feat's column names, or null.</summary>
	public FeatGroup? GroupOf(int feat) =>
		feat < 0 || feat >= _groupOf.Length || _groupOf[feat] < 0 ? null : Groups[_groupOf[feat]];

	/// <summary>Whether a feat may be picked: with a group given, only that group's feats; without
	/// one, every feat outside an exclusive group.</summary>
	public bool Allows(int feat, FeatGroup? pass) =>
		pass is not null ? ReferenceEquals(GroupOf(feat), pass) : GroupOf(feat) is not { Exclusive: true };

	/// <summary>A group's own feats, in the feat table's row order.</summary>
	public IEnumerable<int> FeatsOf(FeatGroup group)
	{
		for (int feat = 0; feat < _groupOf.Length; feat++)
		{
			if (_groupOf[feat] >= 0 && ReferenceEquals(Groups[_groupOf[feat]], group)) yield return feat;
		}
	}

	/// <summary>
	/// Splits <paramref name="rows"/> into one captioned section per group in order and, with
	/// <paramref name="only"/> null, a section of the ungrouped feats placed before the first
	/// group of non-negative order (captioned <see cref="DefaultCaption"/> when sections precede it).
	/// <paramref name="only"/> narrows the result to that group, taking every chain with any member
	/// in it; <paramref name="withExclusive"/> false drops exclusive groups when no group is given.
	/// </summary>
	public List<FeatChain> Arrange(IReadOnlyList<FeatChain> rows, FeatGroup? only = null, bool withExclusive = true)
	{
		var result = new List<FeatChain>(rows.Count + Groups.Count + 1);
		// With a group given, the ungrouped section is never added.
		bool any = only is not null;
		foreach (var group in Groups)
		{
			// The ungrouped section goes before the first group of order 0 or above. Orders -1 and
			// 2 give: group -1, ungrouped, group 2.
			if (!any && group.Order >= 0)
			{
				AddDefaultSection(result, rows);
				any = true;
			}

			if (only is not null && !ReferenceEquals(only, group)) continue;
			if (!withExclusive && group.Exclusive && only is null) continue;
			AddSection(result, rows, group, group.Caption, anyMember: only is not null);
		}

		// When every group's order is negative, the ungrouped section comes last.
		if (!any) AddDefaultSection(result, rows);
		return result;
	}

	/// <summary>The caption of the ungrouped feats' section (talk table entry 232).</summary>
	public string DefaultCaption { get; }

	private void AddDefaultSection(List<FeatChain> result, IReadOnlyList<FeatChain> rows) =>
		AddSection(result, rows, null, result.Count > 0 ? DefaultCaption : null);

	private void AddSection(List<FeatChain> result, IReadOnlyList<FeatChain> rows, FeatGroup? group, string? caption, bool anyMember = false)
	{
		bool captioned = false;
		foreach (var chain in rows)
		{
			// Caption rows in the input are never copied.
			if (chain.Caption is not null) continue;
			// Narrowed to one group, a chain is kept if its root, second or third member belongs
			// to it. Otherwise only the root decides.
			bool own = anyMember
				? ReferenceEquals(GroupOf(chain.Root), group) || ReferenceEquals(GroupOf(chain.Second), group) || ReferenceEquals(GroupOf(chain.Third), group)
				: ReferenceEquals(GroupOf(chain.Root), group);
			if (!own) continue;
			// A caption is added only once a section has at least one chain, so empty groups leave
			// no heading.
			if (caption is not null && !captioned)
			{
				result.Add(FeatChain.CaptionRow(caption));
				captioned = true;
			}
			result.Add(chain);
		}
	}

	private static string Caption(GameData data, ModFeatGroup group)
	{
		// Explicit text wins, then the talk-table entry, then the id itself.
		return group.CaptionText ?? (group.CaptionStrRef is { } strref ? data.Tlk.GetString(strref) : group.Id);
	}
}
