using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The nodes of one <see cref="DialogFile"/> that involve a weapon — indices into
/// <see cref="DialogFile.Entries"/> and <see cref="DialogFile.Replies"/> apart, because an
/// index means one thing in one list and another in the other.
/// </summary>
public sealed class WeaponNodes(IReadOnlySet<int> entries, IReadOnlySet<int> replies)
{
    /// <summary>
    /// No node of either list; <see cref="SceneWeapons.Scan"/> answers with it whenever the
    /// graph involves no weapon.
    /// </summary>
    public static readonly WeaponNodes None = new(new HashSet<int>(), new HashSet<int>());

    /// <summary>
    /// The entry nodes.
    /// </summary>
    public IReadOnlySet<int> Entries { get; } = entries;

    /// <summary>
    /// The reply nodes.
    /// </summary>
    public IReadOnlySet<int> Replies { get; } = replies;

    /// <summary>
    /// Whether any node of either list is held.
    /// </summary>
    public bool Any => Entries.Count + Replies.Count > 0;

    /// <summary>
    /// Whether a node of one list is held.
    /// </summary>
    public bool Contains(bool reply, int index) => (reply ? Replies : Entries).Contains(index);
}
