using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Movies;

/// <summary>
/// The credits menu's selectable rows: the names of the .bik files in the movies
/// folder, each labelled and ordered from the MOVIES.2da row it names, with the
/// Credits row first in KOTOR.
/// </summary>
public sealed class MovieMenuList
{
    public const int CreditsStrRef = 47918;
    public const int TitleStrRef = 1583;
    public const int CloseStrRef = 1582;

    /// <summary>The string naming the unlocked-movie count in TSL.</summary>
    public const int UnlockedStrRef = 48556;

    /// <summary>The credits menu's music file.</summary>
    public const string CreditsMusic = "credits";
    public const double FadeSeconds = 2.5;
    public const double FadeCutSeconds = 0.75;

    /// <summary>The Unlocked row's label: TSL reads it from <see cref="UnlockedStrRef"/>,
    /// falling back to a fixed text.</summary>
    public static string UnlockedLabel(GameKind game, Func<int, string> text) =>
        game is GameKind.TSL ? text(UnlockedStrRef) is { Length: > 0 } s ? s : "Unlocked:" : "Unlocked:";

    public IReadOnlyList<MovieMenuRow> Rows { get; }

    /// <summary>Rows shown, including the header row.</summary>
    public int Unlocked { get; }

    /// <summary>The count the unlocked rows are measured against.</summary>
    public int Total { get; }

    private MovieMenuList(IReadOnlyList<MovieMenuRow> rows, int unlocked, int total) =>
        (Rows, Unlocked, Total) = (rows, unlocked, total);

    /// <summary>The testable core: the .bik file names of the movies folder with each
    /// one's MOVIES.2da row and its unlocked bit.</summary>
    public static MovieMenuList Build(
        GameKind game, IEnumerable<string> files, TwoDATable? movies, MoviesShown shown,
        Func<int, string> text)
    {
        // Rows are kept sorted by Order after the header; equal orders keep file order.
        List<MovieMenuRow> rows = [];
        int header = 0;

        if (game is GameKind.K1)
        {
            rows.Add(new MovieMenuRow(MovieMenuRowKind.Credits, null!, text(CreditsStrRef), 0));
            header = 1;
        }

        int unlocked = 0;
        int played = 0;
        // The same movie in a mod folder and the installed folder is listed once, the first
        // occurrence winning.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in files)
        {
            string name = Path.GetFileName(path);
            if (!name.EndsWith(".bik", StringComparison.OrdinalIgnoreCase))
                continue;
            // Strips the four characters of ".bik", so "end.bik" becomes "end".
            string movie = name[..^4];
            if (!seen.Add(movie) || movies is null)
                continue;
            int row = movies.FindRow(movie);
            if (row < 0)
                continue;

            bool alwaysShow = movies.GetInt(row, "alwaysshow") == 1;
            // Counts movies that could ever be shown: alwaysshow ones, and rows within the 88
            // flagged rows.
            if (alwaysShow || row < MoviesShown.Rows)
                played++;
            // A movie appears only when alwaysshow is set or its shown bit is on.
            if (!alwaysShow && !shown.IsShown(row))
                continue;

            // A missing or zero strrefname falls back to the file name as the label.
            int strRef = movies.GetInt(row, "strrefname") ?? 0;
            int order = movies.GetInt(row, "order") ?? 0;
            string label = strRef is not 0 ? text(strRef) : movie;
            int at = rows.Count;
            // Starts past the header so the Credits row stays first whatever the orders are.
            for (int i = header; i < rows.Count; i++)         // stable insertion by order
                if (rows[i].Order > order) { at = i; break; }
            rows.Insert(at, new MovieMenuRow(MovieMenuRowKind.Movie, movie, label, order));
            unlocked++;
        }

        // TSL measures against every MOVIES.2da row; KOTOR against the showable files plus the
        // Credits row.
        int total = game is GameKind.TSL ? movies?.RowCount ?? 0 : played + header;
        // The header counts as unlocked, so KOTOR with no movies seen reports one.
        unlocked += header;
        return new MovieMenuList(rows, unlocked, total);
    }

    /// <summary>The movies folders' .bik names: mod folders first, then the installed
    /// folder's visible files, each folder sorted by name.</summary>
    public static IReadOnlyList<string> MovieFiles(GameInstall install)
    {
        List<string> files = [];
        void add(string dir, bool installed)
        {
            // Only installed files are filtered by visibility; mod folders list every .bik.
            var found = Directory.EnumerateFiles(dir)
                .Where(f => f.EndsWith(".bik", StringComparison.OrdinalIgnoreCase)
                            && (!installed || install.IsVisible(f)));
            // Sorting per folder keeps mod folders ahead of the installed one.
            files.AddRange(found.Order(StringComparer.OrdinalIgnoreCase));
        }

        foreach (string dir in install.ModDataFolders("movies"))
            add(dir, false);
        // A missing installed folder adds nothing rather than throwing.
        if (install.ResolveInstalled("movies") is { } home && Directory.Exists(home))
            add(home, true);
        return files;
    }

    /// <summary>The list for a loaded game: files off the install's movies folder, labels off its dialog.tlk.</summary>
    public static MovieMenuList For(Game.GameData data, MovieQueue queue) =>
        Build(data.Install.Game, MovieFiles(data.Install), queue.Shown.Table,
            queue.Shown, strRef => data.Tlk.GetString((uint)strRef));
}
