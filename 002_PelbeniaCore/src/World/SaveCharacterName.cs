using System.Collections.Concurrent;
using System.Threading;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The name a save is filed under.
///
/// `pcname` where a TSL save carries one, otherwise the name of the save's player character.
/// </summary>
public static class SaveCharacterName
{
    /// <summary>The controlled party member's id where none is controlled or the party table is absent.</summary>
    private const int NoControlledNpc = -1;

    /// <summary>Derived names keyed by full folder path, valid while the folder's stamp is unchanged.</summary>
    private static readonly ConcurrentDictionary<string, (SaveStamp Stamp, string Name)> s_cache = new(StringComparer.OrdinalIgnoreCase);

    private static int s_derivations;

    public static int Derivations => s_derivations;

    /// <summary>
    /// The name to file this save under.
    ///
    /// <paramref name="page"/> is the code page the save's own strings are stored in; where it
    /// is null, the one of <paramref name="tlk"/> is used.
    /// </summary>
    public static string For(string folder, GffStruct info, TlkFile? tlk, GameKind game = GameKind.K1,
        SaveNameIndex? index = null, TextCodePage? page = null)
    {
        // On TSL a stored pcname is taken as it stands, with no derivation and no caching.
        if (game == GameKind.TSL && info.Contains("PCNAME"))
        {
            return info.GetString("PCNAME", "");
        }

        // With no stamp for the folder, no name can be cached or derived, so it files under no
        // name.
        if (SaveStamp.Of(folder) is not { } stamp)
        {
            return "";
        }

        // The full path is the key, so relative and absolute spellings of one folder share an
        // entry.
        var key = Path.GetFullPath(folder);
        if (s_cache.TryGetValue(key, out var cached) && cached.Stamp == stamp)
        {
            return cached.Name;
        }

        // The persistent index, for names derived on an earlier run.
        if (index is not null && index.TryGet(key, stamp, out var indexed))
        {
            s_cache[key] = (stamp, indexed);
            return indexed;
        }

        // Counted only on a real derivation, so tests can tell a cache or index hit from a miss.
        Interlocked.Increment(ref s_derivations);

        string name;
        bool trustParty;
        // The header name is used only when the party table says no member is controlled;
        // otherwise the header may name a companion.
        if (info.Contains("PCNAME") && ControlledNpc(folder) is (NoControlledNpc, var partyTrust))
        {
            // With no party member controlled, the header's name is the player's own.
            name = info.GetString("PCNAME", "");
            trustParty = partyTrust;
        }
        else
        {
            (name, trustParty) = DeriveKept(folder, info, tlk, page);
        }

        // Cached for this run even when untrusted, while the index below keeps only trusted names.
        s_cache[key] = (stamp, name);

        // Only a name the party table vouches for is kept across runs.
        if (trustParty)
        {
            index?.Put(key, stamp, name);
        }

        return name;
    }

    public static void ClearCache() => s_cache.Clear();

    /// <summary>Uncached derivation, exposed for tests.</summary>
    public static string Derive(string folder, GffStruct info, TlkFile? tlk, TextCodePage? page = null)
        => DeriveKept(folder, info, tlk, page).name;

    /// <summary>
    /// The code page a TLK's strings are stored in.
    /// </summary>
    internal static TextCodePage? PageOf(TlkFile? tlk)
        => tlk?.Page;

    /// <summary>
    /// The name read from the save's own files, and whether the party table could be read, so the
    /// name may be kept. Tried in turn: the save's pc.utc, the autosave's pifo.ifo, then the player
    /// list of the last module's saved module info.
    /// </summary>
    private static (string name, bool trustParty) DeriveKept(string folder, GffStruct info, TlkFile? tlk, TextCodePage? page)
    {
        // An explicit page wins; the TLK's page is only the fallback.
        page ??= PageOf(tlk);
        try
        {
            var sav = PathUtil.FileIn(folder, "SAVEGAME.sav");
            using var nested = File.Exists(sav) ? ErfFile.Open(sav) : null;

            var (controlledNp, trustParty) = ControlledNpc(folder);

            // pc.utc, the player's own character, is written only while a member is controlled, so it
            // is read only then.
            if (nested is not null && controlledNp != NoControlledNpc)
            {
                // The save's own pc.utc.
                if (nested.TryRead(new ResourceId("pc", ResourceType.Utc)) is { } pc)
                {
                    var pcCreature = GffFile.Read(pc, page).Root;
                    var name = NameOf(pcCreature, tlk);
                    if (name is not null && name.Length > 0)
                    {
                        // A name resolved through the TLK depends on the language loaded, so it is
                        // not trusted for the index.
                        return (name, trustParty && !UsesTlk(pcCreature));
                    }
                }
            }

            // Autosaves carry their party in pifo.ifo. Gated on PCAUTOSAVE so that a manual save
            // does not inherit whoever made the autosave before it.
            if (info.GetInt("PCAUTOSAVE") != 0 && File.Exists(PathUtil.FileIn(folder, "pifo.ifo")))
            {
                var pifo = GffFile.Read(File.ReadAllBytes(PathUtil.FileIn(folder, "pifo.ifo")), page).Root;
                if (Primary(pifo) is { } pifoPrimary)
                {
                    var name = NameOf(pifoPrimary, tlk);
                    if (name is not null && name.Length > 0)
                    {
                        return (name, trustParty && !UsesTlk(pifoPrimary));
                    }
                }
            }

            if (nested is not null)
            {
                // The player list of the last module's saved module info.
                string module = info.GetString("LASTMODULE");
                if (module.Length > 0
                    && nested.TryReadNested(new ResourceId(module, ResourceType.Sav), ResourceType.Ifo) is { } ifoBytes)
                {
                    var primary = Primary(GffFile.Read(ifoBytes, page).Root);
                    if (primary is not null)
                    {
                        // The last source, so an empty name is returned here rather than falling
                        // through.
                        return (NameOf(primary, tlk) ?? "", trustParty && !UsesTlk(primary));
                    }
                }
            }

            return ("", trustParty);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
            or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // A damaged save gives no name and is never written to the index.
            return ("", false);
        }
    }

    /// <summary>
    /// The controlled party member's id, or <see cref="NoControlledNpc"/> where none is, and
    /// whether the party table could be read.
    /// </summary>
    private static (int controlledNp, bool trustParty) ControlledNpc(string folder)
    {
        try
        {
            var path = PathUtil.FileIn(folder, "PARTYTABLE.res");
            return File.Exists(path)
                ? (GffFile.Read(File.ReadAllBytes(path), null).Root.GetInt("PT_CONTROLLED_NP", NoControlledNpc), true)
                : (NoControlledNpc, true);
        }
        // A read failure means we do not know which member is controlled.
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
            or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Untrusted, so no name derived alongside this result is kept across runs.
            return (NoControlledNpc, false);
        }
    }

    /// <summary>
    /// The creature's first and last name joined, each resolved through <paramref name="tlk"/>
    /// where it is a string reference.
    /// </summary>
    public static string NameOf(GffStruct creature, TlkFile? tlk)
    {
        string? first = creature.GetLocString("FirstName")?.Resolve(tlk);
        string? last = creature.GetLocString("LastName")?.Resolve(tlk);
        return Campaign.JoinName(first ?? "", last ?? "");
    }

    /// <summary>A raw strref with no substring to shadow it, so the name comes from the TLK.</summary>
    private static bool UsesTlk(GffStruct creature)
        => UsesTlk(creature.GetLocString("FirstName"))
        || UsesTlk(creature.GetLocString("LastName"));

    private static bool UsesTlk(LocString? name)
        => name is not null && !name.HasSubstring(0) && name.StringRef != uint.MaxValue;

    /// <summary>The primary player's row, else the first.</summary>
    private static GffStruct? Primary(GffStruct ifo)
    {
        GffList party = ifo.GetList("Mod_PlayerList");
        // When no row is flagged primary, the first row stands in; with an empty list the result
        // is null.
        return party.FirstOrDefault(p => p.GetInt("Mod_IsPrimaryPlr") != 0) ?? party.FirstOrDefault();
    }

    /// <summary>
    /// The name the running game files its save under: `pcname` on TSL, else the swapped-out
    /// player's saved name, else the live player's first and last name joined.
    /// </summary>
    public static string ForWorld(GameWorld world)
    {
        if (world.IsTsl)
        {
            return SaveGameWriter.PcNameFor(world);
        }

        Campaign campaign = world.Campaign;
        if (campaign.Party.PlayerSwappedOut && campaign.SwappedOutPlayer is { } bic)
        {
            // A swapped-out player has no live object, only its saved creature.
            var name = NameOf(bic, world.Data.Tlk);
            if (name.Length > 0)
            {
                return name;
            }
        }

        if (world.Player is not { } player)
        {
            return "";
        }
        // Without separate parts, the whole name is treated as the first name.
        var (first, last) = player.NameParts ?? (player.Name, "");
        return Campaign.JoinName(first, last);
    }
}
