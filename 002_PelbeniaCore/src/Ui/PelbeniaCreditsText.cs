/*
 * Holds the Credits page as a fixed list of styled lines, plus the credits button's label and
 * description, which are looked up in the localization tables. PlainText flattens that same list,
 * so the styled page and any plain rendering cannot drift apart.
 */
using System.Linq;

namespace Pelbenia.Core.Ui;

/// The Credits page's wording and structure; `PlainText` is the same content as plain lines. One thought per line so
/// a sized panel wraps it sentence by sentence instead of in jagged fragments; blank lines are vertical breaks, `Kind`
/// its own style.
public static class PelbeniaCreditsText
{
    /// <summary>
    /// The Link line in Lines carries its own display text, so changing LinkUrl does not change
    /// what the page shows.
    /// </summary>
    public const string ButtonTag = "BTN_BROTORCREDITS", LinkUrl = "https://www.project-home.example";
    /// <summary>
    /// Computed on every read, so it follows whatever the game string table returns at that moment.
    /// </summary>
    public static string ButtonText => Pelbenia.Core.Localization.GameStrings.Get(
        new Pelbenia.Core.Localization.GameStrRef(Movies.MovieMenuList.CreditsStrRef, "Credits"));
    /// <summary>
    /// Also re-read on every access, by key, from the app's own string table.
    /// </summary>
    public static string Description  => Pelbenia.Core.Localization.Strings.T("options.credits.description");
    /// <summary>
    /// Rebuilt on each read. A Gap line adds an empty string, so a Heading, a Body and a Gap give
    /// "Heading\nBody\n", which ends in a blank line before the next section.
    /// </summary>
    public static string PlainText => string.Join("\n", Lines.Select(l => l.Text));

    /// <summary>
    /// The list order is the display order. Each credited section is a Heading, then its Body, then
    /// a Gap, and the Footer closes the page.
    /// </summary>
    public static readonly IReadOnlyList<CreditsLine> Lines =
    [
        new(CreditsLineKind.Title, "PELBENIA"),
        new(CreditsLineKind.Body, "A passion project, put together by quillfern"),
        new(CreditsLineKind.Body, "This engine will always be free. If you paid for it, someone scammed you."),
        new(CreditsLineKind.Link, "www.project-home.example"),
        new(CreditsLineKind.Gap, ""),
        new(CreditsLineKind.Body, "This project would not have been possible without the following;"),
        new(CreditsLineKind.Gap, ""),

        new(CreditsLineKind.Heading, "Enhanced speed blur"),
        new(CreditsLineKind.Body, "The Guertin motion blur from the Sphynx Motion Blur Toolkit by larkspur-dev (MIT license)"),
        new(CreditsLineKind.Gap, ""),

        new(CreditsLineKind.Heading, "Button prompts"),
        new(CreditsLineKind.Body, "Input Prompts by Kenney (kenney.nl)"),
        new(CreditsLineKind.Gap, ""),

        new(CreditsLineKind.Heading, "Godot Engine"),
        new(CreditsLineKind.Body, "godotengine.org"),
        new(CreditsLineKind.Gap, ""),

        new(CreditsLineKind.Heading, "fenwick88's collection of KOTOR I saves"),
        new(CreditsLineKind.Body, "Hundreds of saves from KOTOR I. This project would have taken a whole lot longer without a full library of saves available. Thank you!"),
        new(CreditsLineKind.Gap, ""),

        new(CreditsLineKind.Footer, "Star Wars: Knights of the Old Republic was made by BioWare, and Knights of the Old Republic II: The Sith Lords by Obsidian Entertainment. Pelbenia is not made, endorsed or supported by LucasArts, BioWare, Obsidian, Jallevex, Disney or Lucasfilm."),
    ];
}
