using Pelbenia.Core.Game;
using Microsoft.Win32;

namespace Pelbenia.Core.Install;

/// <summary>Reads the Windows registry.</summary>
public interface IRegistryReader
{
    /// <summary>Reads a string value under HKEY_CURRENT_USER.</summary>
    string? CurrentUser(string key, string value);

    /// <summary>Reads a string value under HKEY_LOCAL_MACHINE, 32-bit view.</summary>
    string? LocalMachine32(string key, string value);

    /// <summary>Reads a DWORD value under HKEY_CURRENT_USER; null if absent or wrong type.</summary>
    uint? CurrentUserDWord(string key, string value) => null;
}

/// <summary>The host registry, via <c>Microsoft.Win32</c>.</summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    /// <summary>Process-wide shared instance.</summary>
    public static readonly WindowsRegistryReader Instance = new();

    /// <inheritdoc/>
    public string? CurrentUser(string key, string value)
    {
        // On non-Windows hosts this returns null before touching Microsoft.Win32, so callers see
        // the same result as for an absent value.
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(key);
            // A missing key, a missing value and a value that is not a string all produce null.
            return k?.GetValue(value) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException
                                        or System.IO.IOException)
        {
            // Access and I/O failures read as absent. Any other exception still propagates.
            return null;
        }
    }

    /// <inheritdoc/>
    public uint? CurrentUserDWord(string key, string value)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(key);
            // REG_DWORD values come back boxed as int. The unchecked cast keeps the bit pattern,
            // so -1 becomes 4294967295. Any other value type returns null.
            return k?.GetValue(value) is int dword ? unchecked((uint)dword) : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException
                                        or System.IO.IOException)
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public string? LocalMachine32(string key, string value)
    {
        // The 32-bit view is opened explicitly, so a 64-bit process reads the same keys that a
        // 32-bit process would see under LocalMachine.
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey baseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using RegistryKey? k = baseKey.OpenSubKey(key);
            // A missing key, a missing value and a value that is not a string all produce null.
            return k?.GetValue(value) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException
                                        or System.IO.IOException)
        {
            return null;
        }
    }
}

/// <summary>An install found on this machine, before any release is identified.</summary>
/// <param name="Game">The game that was found.</param>
/// <param name="Source">Where it was found.</param>
/// <param name="Path">Game folder.</param>
public sealed record DetectedInstall(GameKind Game, InstallSource Source, string Path);
