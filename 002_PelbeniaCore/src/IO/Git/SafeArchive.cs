using System.Text;
using System.Text.RegularExpressions;

namespace Pelbenia.Core.IO.Git;

/// <summary>Takes one folder of a commit out of a pack and writes it out with the line endings a checkout would give it.</summary>
public static class GitSnapshot
{
    /// <summary>
    /// Writes a folder of a commit to a target, converting line endings the way the repository's .gitattributes asks.
    /// </summary>
    public static IReadOnlyList<ExtractedFile> ExtractFolder(GitPack pack, string commit, string folder, string target, ExtractLimits limits, CancellationToken ct = default)
    {
        string tree = pack.TreeOf(commit);
        string? attributes = pack.FileIn(tree, ".gitattributes");

        // The same blob can sit at several paths, so each is read once and written to every path that names it.
        GitAttributes rules = attributes != null ? GitAttributes.Parse(System.Text.Encoding.UTF8.GetString(pack.Object(attributes, "blob"))) : new([]);
        string folderTree = pack.SubTree(tree, folder) ?? throw new InvalidDataException($"the commit has no {folder} folder");
        Dictionary<string, List<string>> paths = new(StringComparer.Ordinal);
        foreach (GitTreeFile file in pack.Files(folderTree))
        {
            if (!paths.TryGetValue(file.BlobId, out List<string>? named))
            {
                // A blob used at several paths is read once and written to each of them.
                paths[file.BlobId] = named = [];
            }
            named.Add(file.Path);
        }
        return SafeArchive.ExtractFiles(target, limits, write =>
               pack.ReadObjects(paths.Keys, (blob, data) =>
        {
            foreach (string path in paths[blob])
            {
                // Rules match paths from the top of the repository, while the tree walk gives
                // paths relative to the folder, so the folder is put back in front.
                byte[] content = rules.CrlfOnCheckout(folder.Trim('/') + "/" + path) ? ToCrlf(data) : data;
                write(path, () => new MemoryStream(content, false));
            }
        }, ct));
    }

    /// <summary>Makes every lone newline a carriage return then a newline; newlines that already follow a carriage return are left alone.</summary>
    internal static byte[] ToCrlf(byte[] data)
    {
        int doubled = 0;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == '\n' && (i == 0 || data[i - 1] != '\r'))
            {
                doubled++;
            }
        }
        // With no lone newline the input array itself is returned, not a copy.
        if (doubled == 0)
        {
            return data;
        }
        // Each lone newline gains one byte: "a\nb\r\n" has one, so its 5 bytes become 6.
        byte[] output = new byte[data.Length + doubled];
        int at = 0;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == '\n' && (i == 0 || data[i - 1] != '\r'))
            {
                output[at++] = (byte)'\r';
            }
            output[at++] = data[i];
        }
        return output;
    }
}

/// <summary>The line-ending rules a checkout reads out of .gitattributes.</summary>
/// <remarks>
/// A pattern with no slash in it matches the last part of a path wherever it is; one with a slash matches the whole path from the top, and there a star
/// stops at a slash. The last rule that covers a path is the one that decides it.
/// </remarks>
internal sealed class GitAttributes(IReadOnlyList<(Regex Regex, bool CrlfIn)> rules)
{
    public static GitAttributes Parse(string text)
    {
        List<(Regex, bool)> rules = [];
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            string[] words = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            List<string> attributes = [.. words.Skip(1)];

            // Only eol=crlf on a file not marked binary or -text gets CRLF; binary, -text and eol=lf are rules that turn it off again.
            bool crlfIn = attributes.Contains("eol=crlf") && !attributes.Contains("-text") && !attributes.Contains("binary");
            bool leaveAlone = attributes.Contains("binary") || attributes.Contains("-text") || attributes.Contains("eol=lf");
            // Lines that say nothing about line endings add no rule, so they cannot override an
            // earlier one.
            if (crlfIn || leaveAlone)
            {
                rules.Add((Glob(words[0]), crlfIn));
            }
        }
        return new(rules);
    }

    public bool CrlfOnCheckout(string path)
    {
        bool crlf = false;

        // A pattern with a slash is matched against the whole path with a leading slash, any other against the file name alone.
        string name = path[(path.LastIndexOf('/') + 1)..];
        foreach ((Regex regex, bool crlfIn) in rules)
        {
            // Anchored patterns are told apart by the "^/" their regex starts with.
            if (regex.IsMatch(regex.ToString().StartsWith("^/", StringComparison.Ordinal) ? "/" + path : name))
            {
                // Later matching rules override earlier ones, so the last match decides.
                crlf = crlfIn;
            }
        }
        return crlf;
    }

    /// <summary>A gitattributes pattern as a regex.</summary>
    private static Regex Glob(string pattern)
    {
        // Any slash anchors the pattern, including a leading one, which is trimmed after this
        // check.
        bool anchored = pattern.Contains('/');
        StringBuilder re = new(anchored ? "^/" : "^");
        string pat = pattern.TrimStart('/');
        for (int i = 0; i < pat.Length; i++)
        {
            char c = pat[i];
            if (c == '*' && i + 1 < pat.Length && pat[i + 1] == '*')
            {
                bool dir = i + 2 < pat.Length && pat[i + 2] == '/';
                re.Append(dir ? "(?:.*/)?" : ".*");
                i += dir ? 2 : 1;
                continue;
            }
            re.Append(
                c == '*' ? (anchored ? "[^/]*" : ".*")
                : c == '?' ? "."
                : Regex.Escape(c.ToString()));
        }
        re.Append('$');
        // Case is ignored, so "*.BAT" also covers "run.bat".
        return new(re.ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
