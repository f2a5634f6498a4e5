using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>One item-creation recipe row: the template it makes and what it asks of the builder.</summary>
public sealed record ItemRecipe(int Row, string Template, string? OverrideTag, int Group, int RequiredRank,
    Skill BaseSkill, int Level, int Align)
{
    /// <summary>The tag the picked item keeps — OverrideTag where the table names one.</summary>
    public string MatchTag => OverrideTag is { Length: > 0 } tag ? tag : Template;
}

/// <summary>One listed recipe: the item it makes, and whether it is enabled.</summary>
public sealed record ItemCreationRow(ItemObject Item, ItemRecipe Recipe, bool Enabled);
