namespace Pelbenia.Core.Install;

// The game's launch option switch. While the setting is on, Steam starts the
// game through `pelbenia-steam.sh`:
//   "/path/to/pelbenia-steam.sh" %command%
//
// A Steam setting is a string in Steam's own VDF (localconfig.vdf), so
// toggling it writes that format directly.
//
// ON means the string starts with a quoted path that ends in OUR script's
// name and carries `%command%`. A string that does not look like that is
// somebody else's setting: it is left untouched.
//
// `Refresh` puts a changed but still Pelbenia-shaped line back to the line
// given, while `IsOn` remains true.
public static class SteamLaunchOptions
{
    public const string ScriptName = "pelbenia-steam.sh";

    // The launch line, optionally with `--pelbenia-userdir=...` between the
    // path and `%command%`.
    public static string Line(string scriptPath, string? userDirectory = null) =>
        userDirectory == null
            ? $"\"{scriptPath}\" %command%"
            : $"\"{scriptPath}\" \"--pelbenia-userdir={userDirectory}\" %command%";

    public static bool IsPelbeniaLine(string? value)
    {
        // Only a value that opens with a quote can carry a quoted script path; null and unquoted
        // values are never ours.
        if (value == null || !value.StartsWith('"')) return false;
        var second = value.IndexOf('"', 1);
        // A second quote at index 1 means an empty path `""`, which cannot end in the script name.
        if (second <= 1) return false;
        var path = value.AsSpan(1, second - 1);
        // The match is on "/pelbenia-steam.sh", so a path such as "/x/my-pelbenia-steam.sh" is not
        // taken as ours. `%command%` may sit anywhere after the path.
        return path.EndsWith(("/" + ScriptName).AsSpan(), StringComparison.Ordinal)
            && value.Contains("%command%", StringComparison.Ordinal);
    }

    // The account config files, one per Steam account on this machine:
    // userdata/<id>/config/localconfig.vdf. Sorted, so a listing is deterministic.
    public static IReadOnlyList<string> ConfigFiles(IEnumerable<string> steamFolders)
    {
        var files = new List<string>();
        foreach (var folder in steamFolders)
        {
            var users = Path.Combine(folder, "userdata");
            if (!Directory.Exists(users)) continue;
            foreach (var user in Directory.EnumerateDirectories(users).Order(StringComparer.Ordinal))
            {
                var file = Path.Combine(user, "config", "localconfig.vdf");
                // Two Steam folders can resolve to the same account directory; the full path is
                // compared so each file is listed once.
                if (File.Exists(file) && !files.Contains(Path.GetFullPath(file))) files.Add(Path.GetFullPath(file));
            }
        }
        return files;
    }

    public enum State { NoApp, Off, On, OtherOptions }

    // What one account's value says. A null value is one with no launch options.
    public static State StateOf(string? value, bool hasApp)
    {
        if (!hasApp) return State.NoApp;
        // An empty string counts as off, the same as a missing key.
        if (string.IsNullOrEmpty(value)) return State.Off;
        return IsPelbeniaLine(value) ? State.On : State.OtherOptions;
    }

    public static State StateOf(string configFile, string appId)
    {
        try
        {
            // A file that cannot be read or parsed reports NoApp, so one broken account never
            // makes the whole setting look on.
            return Read(File.ReadAllBytes(configFile), appId, out var value) ? StateOf(value, true) : State.NoApp;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return State.NoApp;
        }
    }

    // True when any account carries our line.
    public static bool IsOn(IEnumerable<string> configFiles, string appId) =>
        configFiles.Any(file => StateOf(file, appId) == State.On);

    public enum Result { Done, NoAccount, OtherOptions, Failed }

    // Turning it on (`line` given) or off (null). An account with a different
    // setting is left alone; an account already in the wanted state is left
    // alone too. `error` is a user-facing line, never an exception.
    public static Result TurnOn(IReadOnlyList<string> configFiles, string appId, string line, out string? error) =>
        Apply(configFiles, appId, line, out error);

    public static Result TurnOff(IReadOnlyList<string> configFiles, string appId, out string? error) =>
        Apply(configFiles, appId, null, out error);

    // Replace a recognized Steam custom line with the given line. Other
    // custom strings are untouched.
    public static bool Refresh(IReadOnlyList<string> configFiles, string appId, string line)
    {
        var refreshed = false;
        foreach (var file in configFiles)
        {
            try
            {
                var bytes = File.ReadAllBytes(file);
                // Only a Pelbenia line that differs from the wanted one is rewritten; equal lines
                // and other users' strings cause no write and no backup.
                if (!Read(bytes, appId, out var value) || !IsPelbeniaLine(value) || value == line) continue;
                WriteFile(file, Edit(bytes, appId, line));
                refreshed = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }
        return refreshed;
    }

    private static Result Apply(IReadOnlyList<string> configFiles, string appId, string? line, out string? error)
    {
        error = null;
        var haveAccount = false;
        var someoneElses = false;
        foreach (var file in configFiles)
        {
            try
            {
                var bytes = File.ReadAllBytes(file);
                // An account without this game's apps entry is not counted as having the game.
                if (!Read(bytes, appId, out var value)) continue;
                haveAccount = true;
                switch (StateOf(value, true))
                {
                    // Someone else's options are never overwritten, whether turning on or off.
                    case State.OtherOptions:
                        someoneElses = true;
                        continue;
                    // Already on with exactly this line, so no write. A Pelbenia line with different
                    // text falls through and is replaced.
                    case State.On when line != null && value == line:
                    case State.Off when line == null:
                        continue;
                }
                WriteFile(file, Edit(bytes, appId, line));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // The first failure stops the loop; files already written stay written.
                error = file + ": " + exception.Message;
                return Result.Failed;
            }
        }
        if (!haveAccount) return Result.NoAccount;
        // OtherOptions is reported only when turning on, since turning off leaves those accounts
        // as they already are.
        return someoneElses && line != null ? Result.OtherOptions : Result.Done;
    }

    // .bak beside it - a Steam setting has no other undo. Write-new-then-rename
    // within the directory, so a crash leaves the old file or the whole new one.
    public static void WriteFile(string path, byte[] bytes)
    {
        // The backup is overwritten on each write, so it holds the state just before the latest
        // change.
        if (File.Exists(path)) File.Copy(path, path + BackupSuffix, overwrite: true);
        // The temp file sits in the same directory so the move is a rename on one volume.
        var pending = path + ".pelbenia-new";
        File.WriteAllBytes(pending, bytes);
        // Steam's own mode survives.
        if (!OperatingSystem.IsWindows() && File.Exists(path))
        {
            // Copying the mode is best effort; a failure still writes the new content.
            try { File.SetUnixFileMode(pending, File.GetUnixFileMode(path)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
        File.Move(pending, path, overwrite: true);
    }

    public const string BackupSuffix = ".pelbenia-backup";

    // Where the per-game fields live inside localconfig.vdf:
    //   "UserLocalConfigStore" { "Software" { "Valve" { "Steam" {
    //       "apps" { "1091500" { ... "LaunchOptions" "..." } } } } }
    private static readonly string[] AppsPath = ["UserLocalConfigStore", "Software", "Valve", "Steam", "apps"];

    private readonly record struct Token(int Start, int End, bool Quoted)
    {
        /// <summary>
        /// Only an unquoted single byte is a brace, so a quoted "{" is an ordinary string.
        /// </summary>
        public bool Is(byte[] file, char brace) => !Quoted && End - Start == 1 && file[Start] == brace;
    }

    private readonly record struct Block(int Open, int Close);   // offsets of a block's braces
    private readonly record struct KeyValue(int KeyStart, int ValueStart, int ValueEnd);

    public static bool Read(byte[] file, string appId, out string? value)
    {
        value = null;
        if (FindApp(file, appId) is not { } app) return false;
        if (FindKey(file, app) is { } keyValue)
        {
            // ValueStart and ValueEnd include the quotes, so both are trimmed by one byte.
            value = Unescape(file, keyValue.ValueStart + 1, keyValue.ValueEnd - 1);
        }
        // True even when no LaunchOptions key exists: the app is present and the value stays null.
        return true;
    }

    // Binary edit: everything not named is copied through untouched.
    public static byte[] Edit(byte[] file, string appId, string? value)
    {
        if (FindApp(file, appId) is not { } app)
        {
            throw new InvalidDataException("localconfig.vdf: no apps entry for " + appId + ".");
        }
        var keyValue = FindKey(file, app);
        var output = new List<byte>(file.Length + 128);
        if (keyValue is { } existing)
        {
            if (value == null)
            {
                // Take the key and value out; when they stand on a line of
                // their own, take the indentation and the line ending too.
                int removeStart = existing.KeyStart, removeEnd = existing.ValueEnd;
                int lineStart = removeStart, lineEnd = removeEnd;
                while (lineStart > 0 && (file[lineStart - 1] is 9 or 32)) lineStart--;
                while (lineEnd < file.Length && (file[lineEnd] is 9 or 32)) lineEnd++;
                // Only a key on a line of its own takes its whole line: preceded by a newline or
                // the file start, and followed by CR or LF.
                if ((lineStart == 0 || file[lineStart - 1] == 10) && lineEnd < file.Length && file[lineEnd] is 10 or 13)
                {
                    // A CRLF ending is removed as a pair so no stray CR is left behind.
                    if (file[lineEnd] == 13 && lineEnd + 1 < file.Length && file[lineEnd + 1] == 10) lineEnd++;
                    removeStart = lineStart;
                    removeEnd = lineEnd + 1;
                }
                output.AddRange(file.AsSpan(0, removeStart));
                output.AddRange(file.AsSpan(removeEnd));
                return output.ToArray();
            }
            // Replace only the value. This works on the raw bytes, so the rest
            // of the file keeps its encoding.
            output.AddRange(file.AsSpan(0, existing.ValueStart));
            output.AddRange(Quoted(value));
            output.AddRange(file.AsSpan(existing.ValueEnd));
            return output.ToArray();
        }
        // Turning off an app that has no key changes nothing, so the same array is returned.
        if (value == null) return file;    // "off" on an app with no entry: already off
        // Put the key as the last line inside the app's own block.
        var indentEnd = app.Close;
        while (indentEnd > 0 && (file[indentEnd - 1] is 9 or 32)) indentEnd--;
        // The new line uses CRLF if the file already contains any CRLF, and LF otherwise.
        var newline = file.AsSpan().IndexOf("\r\n"u8) >= 0 ? "\r\n" : "\n";
        // When the closing brace has other text before it on its line, there is no indentation to
        // copy.
        if (indentEnd == 0 || file[indentEnd - 1] != 10)
        {
            // `{ }` on one line.
            output.AddRange(file.AsSpan(0, app.Close));
            output.AddRange(System.Text.Encoding.ASCII.GetBytes(newline));
            output.AddRange(System.Text.Encoding.UTF8.GetBytes("\"LaunchOptions\"\t\t"));
            output.AddRange(Quoted(value));
            output.AddRange(System.Text.Encoding.ASCII.GetBytes(newline));
            output.AddRange(file.AsSpan(app.Close));
            return output.ToArray();
        }
        // The closing brace's indentation plus one tab places the key one level inside the block.
        var indent = file.AsSpan(indentEnd, app.Close - indentEnd);
        output.AddRange(file.AsSpan(0, indentEnd));
        output.AddRange(indent);
        output.Add(9);
        output.AddRange(System.Text.Encoding.UTF8.GetBytes("\"LaunchOptions\"\t\t"));
        output.AddRange(Quoted(value));
        output.AddRange(System.Text.Encoding.ASCII.GetBytes(newline));
        output.AddRange(file.AsSpan(indentEnd));
        return output.ToArray();
    }

    // Backslashes and quotes are escaped; reading also turns \n and \t back.
    public static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static byte[] Quoted(string value) => System.Text.Encoding.UTF8.GetBytes("\"" + Escape(value) + "\"");

    private static string Unescape(byte[] file, int start, int end)
    {
        var bytes = new List<byte>(end - start);
        for (var index = start; index < end; index++)
        {
            var current = file[index];
            // A trailing backslash with nothing after it is kept as it is.
            if (current == (byte)'\\' && index + 1 < end)
            {
                var next = file[++index];
                bytes.Add(next switch { (byte)'n' => (byte)'\n', (byte)'t' => (byte)'\t', _ => next });
                continue;
            }
            bytes.Add(current);
        }
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    // The next token, or null at the end. `//` comments run to the end of the
    // line; `[...]` is a conditional and is skipped.
    private static Token? Next(byte[] file, ref int pos)
    {
        while (pos < file.Length)
        {
            var current = file[pos];
            if (current == (byte)' ' || current == (byte)'\t' || current == (byte)'\n' || current == (byte)'\r') { pos++; continue; }
            if (current == (byte)'/' && pos + 1 < file.Length && file[pos + 1] == (byte)'/')
            {
                while (pos < file.Length && file[pos] != (byte)'\n') pos++;
                continue;
            }
            if (current == (byte)'[')
            {
                while (pos < file.Length && file[pos] != (byte)']') pos++;
                // The step past `]` also runs on an unclosed `[`, leaving pos past the end, which
                // the check below treats as end of file.
                pos++;
                continue;
            }
            break;
        }
        if (pos >= file.Length) return null;
        var start = pos;
        var c = file[pos];
        if (c is (byte)'{' or (byte)'}')
        {
            pos++;
            return new Token(start, pos, false);
        }
        if (c == (byte)'"')
        {
            pos++;
            while (pos < file.Length && file[pos] != (byte)'"') pos += file[pos] == (byte)'\\' ? 2 : 1;
            if (pos >= file.Length) throw new InvalidDataException("localconfig.vdf: unterminated string.");
            pos++;
            return new Token(start, pos, true);
        }
        // An unquoted token runs to whitespace, a quote or a brace.
        while (pos < file.Length)
        {
            var b = file[pos];
            if (b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n' or (byte)'"' or (byte)'{' or (byte)'}') break;
            pos++;
        }
        return new Token(start, pos, false);
    }

    private static string Text(byte[] file, Token token) =>
        token.Quoted
            ? Unescape(file, token.Start + 1, token.End - 1)
            : System.Text.Encoding.UTF8.GetString(file, token.Start, token.End - token.Start);

    // Visits each key with its value token - and, for an object value, with
    // where that object's contents begin, so the caller may descend. Stops as
    // soon as `visit` returns true.
    private static int Walk(byte[] file, int pos, bool topLevel,
        Func<Token, Token, int, bool> visit)
    {
        while (true)
        {
            var first = Next(file, ref pos);
            if (first == null)
            {
                if (!topLevel) throw new InvalidDataException("localconfig.vdf: unexpected end in a block.");
                return file.Length;
            }
            if (first.Value.Is(file, '}'))
            {
                // In a nested block, the offset of `}` is returned so the caller can step past it.
                if (!topLevel) return first.Value.Start;
                throw new InvalidDataException("localconfig.vdf: unbalanced '}'.");
            }
            if (first.Value.Is(file, '{')) throw new InvalidDataException("localconfig.vdf: '{' without a key.");
            var value = Next(file, ref pos) ?? throw new InvalidDataException("localconfig.vdf: a key without a value.");
            if (value.Is(file, '}')) throw new InvalidDataException("localconfig.vdf: a key without a value.");
            var contents = pos;
            // -1 marks a visit that stopped early; callers then use their own captured results.
            if (visit(first.Value, value, contents)) return -1;
            // A nested block is walked with no visitor only to find its closing brace, which the
            // next key comes after.
            if (value.Is(file, '{')) pos = Walk(file, contents, false, (_, _, _) => false) + 1;
        }
    }

    // Descends by key name, case-insensitively; at each level the first
    // matching block is taken.
    private static Block? FindBlock(byte[] file, IReadOnlyList<string> path)
    {
        var start = 0;
        var topLevel = true;
        var open = -1;
        foreach (var name in path)
        {
            var found = -1;
            var at = start;
            Walk(file, at, topLevel, (key, value, contents) =>
            {
                // Only object values match, so a string key that shares the name is passed over.
                if (!value.Is(file, '{') || !string.Equals(Text(file, key), name, StringComparison.OrdinalIgnoreCase)) return false;
                found = contents;
                open = value.Start;
                return true;
            });
            if (found < 0) return null;
            start = found;
            topLevel = false;
        }
        // This walk finds the closing brace of the innermost block.
        var close = Walk(file, start, false, (_, _, _) => false);
        return new Block(open, close);
    }

    private static Block? FindApp(byte[] file, string appId) =>
        FindBlock(file, [.. AppsPath, appId]);

    private static KeyValue? FindKey(byte[] file, Block app)
    {
        KeyValue? found = null;
        Walk(file, app.Open + 1, false, (key, value, _) =>
        {
            // A LaunchOptions key whose value is a block is not a launch line, so the search goes
            // on.
            if (!value.Quoted || !string.Equals(Text(file, key), Key, StringComparison.OrdinalIgnoreCase)) return false;
            found = new KeyValue(key.Start, value.Start, value.End);
            return true;
        });
        return found;
    }

    private const string Key = "LaunchOptions";
}
