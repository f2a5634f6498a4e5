/*
 * Parses changes.ini text into sections of key/value pairs, with Read decoding bytes through
 * KotorEncoding.Default first. Parse walks the lines once, tracking the current section and, per
 * section name, the keys already seen, so a repeated header resumes its earlier section. Later
 * copies of a key are dropped and recorded as "[section] key".
 */
using System.IO;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// A parsed <c>changes.ini</c> document.
/// </summary>
/// <remarks>
/// Section names and keys are matched case-insensitively. Within a section the first occurrence of a key is kept;
/// every later one is listed in <see cref="DuplicateKeys"/> instead.
/// </remarks>
public sealed class ChangesIni
{
    private readonly Dictionary<string, IniSection> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<IniSection> Sections => _sections.Values;

    public List<string> DuplicateKeys { get; } = new();

    public IniSection? Section(string name) => _sections.GetValueOrDefault(name);

    public static ChangesIni Read(byte[] data) => Parse(KotorEncoding.Default.GetString(data));

    public static ChangesIni Parse(string text)
    {
        var ini = new ChangesIni();
        IniSection? section = null;
        HashSet<string>? keys = null;
        // Keyed by section name, so a key repeated under a second [A] header still counts as a
        // duplicate.
        var sectionKeys = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Trim also strips the '\r' that splitting on '\n' leaves behind.
            if (line.Length == 0 || line[0] == ';') continue;

            if (line[0] == '[')
            {
                // The first `]` ends the header.
                var close = line.IndexOf(']');
                if (close < 0) throw new InvalidDataException($"changes.ini: section header without ']': {line}");
                var name = line[1..close].Trim();

                if (!ini._sections.TryGetValue(name, out section))
                    ini._sections[name] = section = new IniSection(name);
                keys = sectionKeys.TryGetValue(name, out var existing)
                    ? existing : sectionKeys[name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var equals = line.IndexOf('=');
            // Lines before any header, lines without '=', and lines starting with '=' are skipped
            // silently.
            if (equals <= 0 || section is null) continue;

            var key = line[..equals].Trim();
            // keys is set together with section in the header branch, so it is non-null here.
            if (!keys!.Add(key))
            {
                ini.DuplicateKeys.Add($"[{section.Name}] {key}");
                continue;
            }
            // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c".
            section.Add(key, line[(equals + 1)..].Trim());
        }
        return ini;
    }
}
