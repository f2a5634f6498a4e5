using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

/// <summary>A pair of mods that do not work together; Line is the localized warning.</summary>
public sealed record ModIncompatibility(string Id, string Other, string LineKey)
{
    /// <summary>
    /// The text is looked up on each read, so it follows the current language.
    /// </summary>
    public string Line => Strings.T(LineKey);
}

/// <summary>Incompatibilities seen across the mods the player has. A patch-only install also
/// counts: a fix stands in for the mod it belongs to, so k1-restoration plus k1cp second-hand
/// is the same conflict as k1r plus k1cp.</summary>
public static class ModIncompatibilities
{
    private static readonly ModIncompatibility[] Known =
    {
        new("k1-restoration", "k1-community-patch", "launcher.mod_incompatible.k1r_k1cp"),
    };

    public static IReadOnlyList<ModIncompatibility> Among(
        IEnumerable<string> modIds, IEnumerable<string>? patchIds = null)
    {
        var ids = modIds.ToHashSet(StringComparer.Ordinal);
        // With no patch ids, only the installed mods count; a patch whose managed mod is unknown
        // adds nothing.
        foreach (var patch in patchIds ?? [])
        {
            var managed = KnownPatches.ManagedIdOf(patch);
            if (managed != null) ids.Add(managed);
        }

        // A conflict is reported only when both sides are present, and once per known pair however
        // many patches map to the same mod.
        return Known.Where(k => ids.Contains(k.Id) && ids.Contains(k.Other)).ToList();
    }
}
