using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>One actionable thing the party action bar can show: the item, the caption, whether it can be used, and why not.</summary>
public sealed record ActionBarEntry(ItemObject Item, string Label, bool Usable, int Reason)
{
    /// <summary>The power's spell id where the entry is a power, -1 an item.</summary>
    public int Spell { get; init; } = -1;

    /// <summary>The entry's icon, if any.</summary>
    public string? Icon { get; init; }

    /// <summary>Whether the entry is a form.</summary>
    public bool IsForm { get; init; }

    /// <summary>The entry's AI state, null for none.</summary>
    public int? AiState { get; init; }

    /// <summary>The mod action, its mod and its state for an entry a mod adds.</summary>
    public (ModActionEntry Entry, string Mod, string State)? ModEntry { get; init; }

    /// <summary>The stack's size, 1 without an item.</summary>
    public int Count => Item?.StackSize ?? 1;

    /// <summary>Whether the caption ends with a space.</summary>
    public bool SpaceAfterLabel { get; init; }

    /// <summary>Whether the entry is checked only when it is used.</summary>
    public bool CheckedAtUse { get; init; }

    /// <summary>Whether using the entry picks the party member it is used on.</summary>
    public bool PicksMember { get; init; }

    /// <summary>The caption: the label, with the stack count when there is more than one.</summary>
    public string Caption =>
        Count > 1 ? Label + " (" + Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
        : SpaceAfterLabel ? Label + " "
        : Label;
}
