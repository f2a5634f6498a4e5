using Pelbenia.Core.Game;
using Microsoft.Win32;

namespace Pelbenia.Core.Install;

/// <summary>How the game was found.</summary>
public enum InstallSource { Steam, Gog, Retail, Folder }

/// <summary>A game install the detector found.</summary>
public sealed record DetectedInstall(GameKind Game, InstallSource Source, string Path);

/// <summary>Reads HKCU / HKLM values. A seam, so detection can be tested without a registry.</summary>
public interface IRegistryReader
{
    string? CurrentUser(string keyPath, string valueName);
    string? LocalMachine32(string keyPath, string valueName);
}

/// <summary>
/// A registry reader. HKLM values are tried in the 64-bit view, then in the 32-bit view, which is where
/// a 32-bit installer records GOG's and the retail installers' paths. Off Windows there is no registry,
/// and every value reads as missing.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsRegistryReader : IRegistryReader
{
    public static WindowsRegistryReader Instance { get; } = new();

    public string? CurrentUser(string keyPath, string valueName)
    {
        return ReadStringValue(RegistryView.Default, RegistryHive.CurrentUser, keyPath, valueName);
    }

    public string? LocalMachine32(string keyPath, string valueName)
    {
        // The 64-bit view is read first. The 32-bit view is tried only when the 64-bit one has no
        // string value.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            var value = ReadStringValue(view, RegistryHive.LocalMachine, keyPath, valueName);
            if (value != null)
            {
                return value;
            }
        }
        return null;
    }

    private static string? ReadStringValue(RegistryView view, RegistryHive hive, string keyPath, string valueName)
    {
        // Off Windows this returns before touching the registry, so the default reader is usable
        // on every platform.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(keyPath);
        if (key == null)
        {
            return null;
        }
        var value = key.GetValue(valueName);
        // A value of any other registry type reads as missing.
        return value is string s ? s : null;
    }
}
