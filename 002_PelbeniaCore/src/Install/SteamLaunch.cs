using Pelbenia.Core.Game;

namespace Pelbenia.Core.Install;

/// <remarks>
/// <para>A DLL named version.dll sits next to the game exe and the game loads it instead
/// of the system one, since the application directory is searched first. It reads
/// steam-launch.txt - the launch line, in the game's userdata folder.</para>
///
/// <para>Turning the option on puts the DLL in place and records the launch line;
/// turning it off removes the DLL, so the exe launches normally again.</para>
/// </remarks>
public static class SteamLaunch
{
    /// <summary>The file name the game loads the DLL by.</summary>
    public const string DllName = "version.dll";

    /// <summary>
    /// Also the source of the signature that IsPelbeniaDll looks for, so renaming it stops existing
    /// DLLs being recognised.
    /// </summary>
    public const string CommandFileName = "steam-launch.txt";
    public const string OriginalMarkerName = "launch-original";
    public const string LogFileName = "steam-launch.log";

    /// <summary>The shortcut's executable name for a game.</summary>
    public static string ExeName(GameKind game) => game == GameKind.TSL ? "swkotor2.exe" : "swkotor.exe";

    public static string ExePath(string gameFolder, GameKind game) => Path.Combine(gameFolder, ExeName(game));

    /// <summary>The DLL's path in a game folder.</summary>
    public static string DllPath(string gameFolder) => Path.Combine(gameFolder, DllName);

    /// <summary>
    /// Upper bound on the length of Pelbenia's own DLL; a larger file is not ours.
    /// </summary>
    private const long PelbeniaDllMaxLength = 4L * 1024 * 1024;

    /// <summary>
    /// Our DLL embeds <see cref="CommandFileName"/>, stored UTF-16 - its presence marks the file as ours.
    /// </summary>
    private static readonly byte[] Signature = System.Text.Encoding.Unicode.GetBytes(CommandFileName);

    /// <summary>Whether the DLL at this path is Pelbenia's - read without loading it. False when absent or unreadable.</summary>
    /// <remarks>
    /// Size is a sanity bound; the embedded signature marks the file as ours, so an old or
    /// new Pelbenia build remains recognizable without a brittle byte hash.
    /// </remarks>
    public static bool IsPelbeniaDll(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The length check runs before the read, so a large foreign DLL is never loaded into
            // memory.
            if (!info.Exists || info.Length > PelbeniaDllMaxLength) return false;
            // Signature is UTF-16LE, matching how a Windows DLL stores wide strings.
            return File.ReadAllBytes(path).AsSpan().IndexOf(Signature) >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Whether the option is currently on for a game folder - Pelbenia's version.dll is in it.</summary>
    public static bool IsOn(string gameFolder) => IsPelbeniaDll(DllPath(gameFolder));

    /// <summary>Whether a version.dll that isn't Pelbenia's is in the game folder.</summary>
    public static bool ForeignDll(string gameFolder) => File.Exists(DllPath(gameFolder)) && !IsPelbeniaDll(DllPath(gameFolder));

    public enum Result
    {
        /// <summary>Done, or nothing to do.</summary>
        Done,

        /// <summary>Something that isn't ours is in its place; not ours to overwrite.</summary>
        ForeignDll,

        /// <summary>The shipped DLL is missing - a broken install.</summary>
        NoDll,

        /// <summary>The filesystem said no.</summary>
        Failed,
    }

    /// <summary>
    /// Turns the option on: our DLL in, its command recorded.
    /// </summary>
    /// <param name="command">The full launch line - build it with <see cref="Command"/>.</param>
    public static Result TurnOn(string gameFolder, string shippedDll, string userDirectory, string command, out string? error)
    {
        error = null;
        if (!File.Exists(shippedDll)) { error = shippedDll + " is missing"; return Result.NoDll; }
        // Anything already named version.dll that isn't provably ours is not ours to replace.
        if (ForeignDll(gameFolder)) return Result.ForeignDll;
        try
        {
            // The command is written before the DLL is copied, so a DLL in place always has a
            // launch line to read.
            WriteCommand(userDirectory, command);
            // Skips the copy when the bytes already match, so a DLL the game holds open isn't
            // rewritten needlessly.
            if (!SameBytes(shippedDll, DllPath(gameFolder))) File.Copy(shippedDll, DllPath(gameFolder), overwrite: true);
            return Result.Done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return Result.Failed;
        }
    }

    /// <summary>Turns it off: the exe returns to a normal launch. The command file is left in place.</summary>
    public static Result TurnOff(string gameFolder, out string? error)
    {
        error = null;
        // Only our DLL is deleted; a foreign one or none counts as already off.
        if (!IsOn(gameFolder)) return Result.Done;
        try
        {
            File.Delete(DllPath(gameFolder));
            return Result.Done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return Result.Failed;
        }
    }

    public static bool Refresh(string gameFolder, string shippedDll, string userDirectory, string command)
    {
        // Refresh never turns the option on; it only rewrites an install that is already on, e.g.
        // after the shipped DLL or command changes.
        if (!IsOn(gameFolder)) return false;
        return TurnOn(gameFolder, shippedDll, userDirectory, command, out _) == Result.Done;
    }

    /// <summary>Writes the launch line to steam-launch.txt in the game's userdata folder.</summary>
    public static void WriteCommand(string userDirectory, string command)
    {
        Directory.CreateDirectory(userDirectory);
        var file = Path.Combine(userDirectory, CommandFileName);
        // Only rewrite on change: keeps the file's timestamp meaningful.
        if (File.Exists(file) && File.ReadAllText(file).TrimEnd() == command) return;
        File.WriteAllText(file, command + "\r\n", new System.Text.UTF8Encoding(false));
    }

    /// <summary>The full launch line - what steam-launch.txt carries.</summary>
    /// <remarks>Paths are taken verbatim between quotes; there is no escaping.</remarks>
    public static string Command(string executable, string? projectDirectory) =>
        projectDirectory is null ? Quote(executable) : Quote(executable) + " --path " + Quote(Path.TrimEndingDirectorySeparator(projectDirectory));

    /// <summary>Writes the request for a one-launch escape; the path is the exe to launch.</summary>
    public static void RequestOriginal(string userDirectory, string exePath)
    {
        Directory.CreateDirectory(userDirectory);
        // The full path is stored, so a relative exePath is resolved against the current directory
        // now, not when the marker is read.
        File.WriteAllText(Path.Combine(userDirectory, OriginalMarkerName), Path.GetFullPath(exePath) + "\r\n", new System.Text.UTF8Encoding(false));
    }

    private static string Quote(string path) => '"' + path + '"';

    private static bool SameBytes(string a, string b)
    {
        if (!File.Exists(b)) return false;
        var ai = new FileInfo(a);
        var bi = new FileInfo(b);
        // Length is compared first so files of different sizes are never read in full.
        return ai.Length == bi.Length && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
    }
}
