namespace Pelbenia.Core.World.Pazaak;

/// <summary>One tutorial box's run of message pages and the page shown (13.7).</summary>
public sealed class PazaakTutorialBox
{
    public PazaakTutorialBox(IReadOnlyList<int> pages, PazaakTutorialKind kind = PazaakTutorialKind.Pages, int yesStrRef = -1)
    {
        Pages = pages;
        Kind = kind;
        YesStrRef = yesStrRef;
    }
    public IReadOnlyList<int> Pages { get; }
    public int Page { get; internal set; }
    public PazaakTutorialKind Kind { get; }
    /// <summary>The string for the box's Yes answer; -1 when the box has none (13.3).</summary>
    public int YesStrRef { get; }
    /// <summary>
    /// Page must stay within Pages, or this indexer throws.
    /// </summary>
    public int StrRef => Pages[Page];
    /// <summary>
    /// Back shows only on paged boxes past the first page; other box kinds never go back.
    /// </summary>
    public bool ShowsBack => Kind == PazaakTutorialKind.Pages && Page > 0;
    public const int ContinueStrRef = 38623;
    public const int BackStrRef = 38624;
    public const int EndTutorialStrRef = 38625;
    public const int CancelStrRef = 38626;

    /// <summary>The widget a page points at (13.7): the player's first board slot, the first
    /// hand slot, the End Turn button, else the centre.</summary>
    public PazaakTutorialAnchor Anchor => StrRef switch
    {
        38633 => PazaakTutorialAnchor.PlayerBoard0,
        38634 or 38635 or 38636 or 38643 or 38644 => PazaakTutorialAnchor.Hand0,
        38637 or 38638 or 38639 => PazaakTutorialAnchor.EndTurn,
        _ => PazaakTutorialAnchor.Centre,
    };
}
