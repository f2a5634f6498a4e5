using System.Text.RegularExpressions;

namespace Pelbenia.Core.Reports;

/// <summary>
/// One pass over every text file in a report: takes the user's home folder and
/// user name out of it. Pure and instantiable, so it can be tested without a
/// filesystem and without the machine it runs on.
/// </summary>
/// <remarks>
/// The home folder becomes "~" wherever it appears as a whole path; the user
/// name becomes "&lt;user&gt;" where it stands as a path component.
/// </remarks>
public sealed class ReportScrubber
{
    private readonly Regex? _home;
    private readonly Regex? _user;

    public ReportScrubber(string? home, string? userName)
    {
        var trimmed = (home ?? "").TrimEnd('/', '\\');
        // Paths of one character or less, such as "/", are not scrubbed, since they would match
        // almost everywhere.
        if (trimmed.Length > 1)
            _home = new Regex(string.Join(@"[\\/]", trimmed.Split('/', '\\').Select(Regex.Escape))
                + @"(?![A-Za-z0-9_.\-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // One-letter user names are skipped, since they would replace too much.
        if (userName is { Length: > 1 })
            _user = new Regex(@"(?<=[\\/])" + Regex.Escape(userName) + @"(?=[\\/]|$|[\s""'])",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }

    /// <summary>For the user running this process: their profile folder and login name.</summary>
    public static ReportScrubber ForCurrentUser() =>
        new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName);

    public string Scrub(string text)
    {
        if (text.Length == 0) return text;
        // Home goes first; once it has become "~", the user name inside it is already gone.
        if (_home is not null) text = _home.Replace(text, "~");
        if (_user is not null) text = _user.Replace(text, "<user>");
        return text;
    }
}
