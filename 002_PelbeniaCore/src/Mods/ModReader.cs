/*
 * Turns a mod folder into a validated Mod: the manifest is read first, then each patch file under
 * patches/ and under each submod's subfolder, and any bad key, value or reference throws
 * InvalidDataException naming the file and the place in it. Read drives everything. It checks the
 * manifest's own keys, then builds features, submods and requirements, and hands these to
 * ReadFixes. ReadFixes parses each patch file with ReadFix, checks its TSL-reading edits against
 * the requirements with Checked, and checks its submod conditions with Conditioned. ReadFix picks
 * a reader per edit from the keys the edit holds, and the small helpers at the end (Text, List,
 * CheckWords, Object, Value) give every reader the same error wording. No state is shared between
 * calls apart from the static word lists and options.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Updates;

namespace Pelbenia.Core.Mods;

/// <summary>
/// Reads a mod's mod.jsonc, its patch files (patches/*.jsonc) and the submods' (patches/NAME/*.jsonc) into a <see cref="Mod"/>. Everything the mod
/// names is checked as it's read, so a bad file stops install with the file and the mod named, and not a change half-written. Games and SemVer are
/// parsed with the engine's own readers; the manifest's "requires" entries and the patches' "addColumns" columns read in place.
/// </summary>
public static partial class ModReader
{
    /// <summary>The format version this build reads.</summary>
    public const int FormatVersion = 1;

    /// <summary>The manifest's name in a mod's folder.</summary>
    public const string ManifestName = "mod.jsonc";

    /// <summary>The folder of patch files in a mod's folder.</summary>
    public const string PatchesFolder = "patches";

    /// <summary>
    /// Patch and manifest files are .jsonc, so comments are skipped and trailing commas allowed;
    /// without these options a commented file would fail in Parse with a JsonException.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Each of these arrays is the complete set of keys CheckWords accepts for one kind of object,
    /// compared case-sensitively; adding a key to a reader without adding it here makes every file
    /// that uses it fail with "doesn't know".
    /// </summary>
    private static readonly string[] ManifestWords = { "format", "id", "game", "version", "title", "description", "default", "requires", "features", "submods" };
    /// <summary>
    /// The object form of a "requires" entry; the string form needs no key list.
    /// </summary>
    private static readonly string[] RequirementWords = { "mod", "version" };
    /// <summary>
    /// "formerly" is listed so a submod can carry old ids, which Submods then keeps from clashing
    /// with any other submod's id.
    /// </summary>
    private static readonly string[] SubmodWords = { "id", "title", "description", "saveLevel", "needs", "features", "requires", "formerly" };
    /// <summary>
    /// The top level of a patch file; any edit's own keys are checked separately by its reader.
    /// </summary>
    private static readonly string[] FixWords = { "title", "description", "saveLevel", "game", "ifSubmods", "unlessSubmods", "edits" };
    /// <summary>
    /// Keys of a GFF list entry edit; "within" is checked again with WithinWords when present.
    /// </summary>
    private static readonly string[] EntryWords = { "file", "list", "where", "set", "within", "if", "language" };
    private static readonly string[] EditWords = { "file", "node", "item", "set" };
    private static readonly string[] RowWords = { "file", "add", "rowLabel" };
    private static readonly string[] ListAddWords = { "file", "list", "add", "if" };
    private static readonly string[] RowChangeWords = { "file", "row", "was", "if", "set" };
    private static readonly string[] ColumnAddWords = { "file", "addColumns" };
    private static readonly string[] CopyWords = { "copy", "as", "set", "properties" };
    private static readonly string[] PropertyWords = { "from", "without", "plus" };
    private static readonly string[] HookWords = { "script", "after" };
    /// <summary>
    /// These key lists come from ModHookEdits, whose type also supplies the Key that ReadFix uses
    /// to pick the reader, so both stay in one place.
    /// </summary>
    private static readonly string[] RuleHookWords = ModHookEdits.Rule.Words;
    private static readonly string[] EventHookWords = ModHookEdits.Event.Words;
    private static readonly string[] CredentialWords = ModHookEdits.FeatCredential.Words;
    private static readonly string[] TargetFeatWords = ModHookEdits.TargetFeat.Words;
    private static readonly string[] FeatUseWords = ModHookEdits.FeatUse.Words;
    private static readonly string[] ActionEntryWords = ModHookEdits.ActionEntry.Words;
    private static readonly string[] LevelCapWords = ModHookEdits.LevelCap.Words;
    private static readonly string[] FeatGroupWords = ModHookEdits.FeatGroup.Words;
    /// <summary>
    /// "replaceAfter" is optional; the rest are read by ReadClipKeys through Text, FileName or
    /// GetProperty.
    /// </summary>
    private static readonly string[] ClipKeyWords = { "file", "clip", "node", "controller", "replaceAfter", "appendKeys" };
    private static readonly string[] DropWords = { "script", "drop", "expect" };
    private static readonly string[] CodeWords = { "script", "code", "with", "expect" };
    private static readonly string[] ClipsFromWords = { "file", "from", "clips" };
    /// <summary>
    /// A "from" table copy takes "addColumns" as a separate form, which ReadFrom enforces by
    /// rejecting the row-selection keys beside it.
    /// </summary>
    private static readonly string[] FromWords = { "file", "from", "rows", "by", "keep", "leaveOut", "disabled", "strings", "scripts", "columns", "wins", "addColumns" };
    private static readonly string[] WithinWords = { "list", "where" };
    /// <summary>
    /// Keys of a localized text object; "strref" and "strrefAtLeast" are accepted here but LocText
    /// only allows them inside a "where".
    /// </summary>
    private static readonly string[] LocTextWords = { "text", "strrefAtLeast", "strref" };

    /// <summary>A mod's ID (docs/archive.md "A mod's shape"): lowercase letters and digits joined by hyphens.</summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex IdPattern();

    /// <summary>An engine function's name (NWScript's rule: a letter or underscore, then letters, digits or underscores).</summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex FunctionPattern();

    /// <summary>A dialog node's name in a .dlg file: an R or an E and a number.</summary>
    [GeneratedRegex("^[ER][0-9]+$")]
    private static partial Regex NodePattern();

    /// <summary>
    /// Reads the mod at its folder -- mod.jsonc, then the folder's patch files -- or explains why the folder isn't an installable mod.
    /// </summary>
    /// <param name="shipped">The mod is Pelbenia's own (docs/archive.md "What ships with Pelbenia"): it's built from this build of the program, so
    /// its features are the engine's own switches (docs/installer.md "The engine's switches are Pelbenia's mods").</param>
    public static Mod Read(string folder, bool shipped = false)
    {
        // The manifest must exist before anything else is read; a folder without it is rejected
        // rather than read as an empty mod.
        var manifest = Path.Combine(folder, ManifestName);
        if (!File.Exists(manifest)) throw new InvalidDataException($"{folder}: no {ManifestName}.");
        // The document is disposed when Read returns, so no JsonElement from it may be kept;
        // everything is copied into strings, lists and Mod fields first.
        using var document = Parse(manifest);
        var root = Object(document.RootElement, manifest, "the file");
        // Unknown keys fail before any value is checked, so a misspelt key is reported as unknown
        // rather than as a missing required one.
        CheckWords(root, ManifestWords, manifest, "the manifest");
        // The format must be a JSON number that fits an int; a string "1" or 1.5 fails here.
        if (!root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.Number || !format.TryGetInt32(out var formatVersion))
            throw new InvalidDataException($"{manifest}: \"format\" must be a whole number.");
        // Only formats 1 through FormatVersion are read; with FormatVersion at 1, a manifest
        // saying 2 is refused as too new.
        if (formatVersion is < 1 or > FormatVersion)
            throw new InvalidDataException($"{manifest}: format {formatVersion} isn't one this build reads (1 to {FormatVersion}).");
        var id = Text(root, "id", manifest);
        // Example: "big-fix2" matches, while "Big-Fix", "big--fix" and "-fix" do not.
        if (!IdPattern().IsMatch(id)) throw new InvalidDataException($"{manifest}: id \"{id}\" must be lowercase letters and digits joined by hyphens.");
        // A mod id may not equal a capability name, since a plain string in "requires" is read as
        // a capability whenever its name is a known one.
        if (ModCapabilities.IsKnown(id)) throw new InvalidDataException($"{manifest}: id \"{id}\" is a capability's name (docs/installer.md \"Mod requirements\"); a mod can't take it.");
        // A mod is off by default unless "default" is present and true.
        var enabled = false;
        if (root.TryGetProperty("default", out var defaultElement))
        {
            // Only JSON true or false is taken; "true" as a string or 1 throws.
            enabled = defaultElement.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new InvalidDataException($"{manifest}: \"default\" must be true or false."),
            };
        }
        // An absent "version" becomes the empty string, but a present one must be non-empty text.
        var version = root.TryGetProperty("version", out _) ? Text(root, "version", manifest) : "";
        // The mod's games are read once here and passed down so every patch file's own "game" can
        // be checked to be a subset of them.
        var modGames = Games(root, manifest);
        var features = Features(root, manifest, "the manifest", shipped);
        // Submods are read before the patch files because ReadFixes needs their ids to accept
        // subfolders and "ifSubmods"/"unlessSubmods" names.
        var submods = Submods(root, manifest, shipped);
        // Only a non-shipped mod with no submods of its own that TslPatchCache reports as managed
        // takes its submods from its TSLPatcher options instead.
        if (submods.Count == 0 && !shipped && TslPatchCache.IsManaged(folder)) submods = TslOptions(id, folder);
        // The mod's requirements are read before the fixes, because Checked needs them to see
        // whether "tsl-install" is required.
        var requires = Requirements(root, manifest);
        // The patch files are read last, inside the constructor call, so a bad patch file stops
        // Read after the manifest has been fully checked.
        return new Mod(id, modGames, version, Text(root, "title", manifest), Text(root, "description", manifest), folder, ReadFixes(folder, modGames, submods, requires))
        {
            DefaultOn = enabled,
            Requires = requires,
            Shipped = shipped,
            Features = features,
            Submods = submods,
        };
    }

    /// <summary>A TSLPatcher mod's submods, built from its own tslpatchdata -- the way Read builds a mod's from its manifest's.</summary>
    private static List<ModSubmod> TslOptions(string id, string folder)
    {
        // Any TSLPatcher, IO or access failure becomes an InvalidDataException naming the folder,
        // so callers handle one exception type for every unreadable mod.
        try { return TslPatchSubmods.For(id, TslPatchCache.SourceOf(folder)).ToList(); }
        catch (Exception ex) when (ex is TslPatchException or IOException or UnauthorizedAccessException)
        { throw new InvalidDataException(folder + ": its TSLPatcher options can't be read: " + ex.Message); }
    }

    /// <summary>"features" (docs/installer.md "Gameplay switches become mods"): the engine switches a mod or a submod turns on. Pelbenia's own
    /// mods only; names the engine knows; each one once.</summary>
    private static List<string> Features(JsonElement element, string path, string where, bool shipped)
    {
        // An absent "features" gives an empty list for any mod, shipped or not.
        var found = new List<string>();
        if (!element.TryGetProperty("features", out var installed)) return found;
        // Presence alone is refused for a non-shipped mod, even an empty list.
        if (!shipped)
            throw new InvalidDataException(path + ": " + where + ": \"features\": only Pelbenia's own mods turn on engine features; require the Pelbenia mod or submod that turns it on instead (docs/installer.md \"Gameplay switches become mods\").");
        foreach (var value in List(installed, path, where, "features"))
        {
            // A non-string item is turned into the empty name, which is expected to fail the
            // IsKnown check and be reported with the list of known features.
            var name = value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            if (!EngineFeature.IsKnown(name))
                throw new InvalidDataException($"{path}: {where}: this build has no engine feature \"{name}\" (features: {string.Join(", ", EngineFeature.All)}).");
            // A repeated feature is kept once, in the order first given.
            if (!found.Contains(name)) found.Add(name);
        }
        return found;
    }

    /// <summary>"submods": the mod's parts, each a <see cref="ModSubmod"/> (docs/archive.md "What a submod is"); their ids are unique, a submod's
    /// "needs" name submods of the same mod, and the "needs" go round in no circle. A submod's own "requires" reads as the mod's.</summary>
    private static List<ModSubmod> Submods(JsonElement root, string path, bool shipped)
    {
        // An absent "submods" gives no submods; Read may then fill them from TSLPatcher options.
        var found = new List<ModSubmod>();
        if (!root.TryGetProperty("submods", out var installed)) return found;
        var i = 0;
        foreach (var value in List(installed, path, "the manifest", "submods"))
        {
            // Submods are counted from 1, and that number names the place in errors until the id
            // is known.
            i++;
            var where = $"submod {i}";
            var element = Object(value, path, where);
            CheckWords(element, SubmodWords, path, where);
            var id = Text(element, "id", path);
            if (!IdPattern().IsMatch(id)) throw new InvalidDataException($"{path}: {where}: id \"{id}\" must be lowercase letters and digits joined by hyphens.");
            // Duplicate ids are caught here against submods already read; the later check on
            // "formerly" names covers ids and former ids together.
            if (found.Any(s => s.Id == id)) throw new InvalidDataException($"{path}: {where}: a second submod \"{id}\".");
            where = "submod " + id;
            var needs = new List<string>();
            if (element.TryGetProperty("needs", out var needed))
                foreach (var item in List(needed, path, where, "needs"))
                {
                    // Each "needs" entry must look like an id; whether it names a real sibling is
                    // checked only after every submod is read.
                    var need = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
                    if (!IdPattern().IsMatch(need)) throw new InvalidDataException($"{path}: {where}: \"needs\" must hold its siblings' ids.");
                    if (!needs.Contains(need)) needs.Add(need);
                }
            var requires = Requirements(element, path);
            // Finds the first requirement that isn't a capability; a submod may only require
            // capabilities, so any mod or mod/submod requirement fails the submod.
            var capability = requires.FirstOrDefault(r => r.Kind != ModRequirementKind.Capability);
            if (capability is not null) throw new InvalidDataException($"{path}: {where}: requires {capability}: a submod requires capabilities only; a mod it needs goes in the mod's \"requires\".");
            var formerly = new List<string>();
            if (element.TryGetProperty("formerly", out var former))
                foreach (var item in List(former, path, where, "formerly"))
                {
                    // Former ids must be valid ids and are kept once each.
                    var old = item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
                    if (!IdPattern().IsMatch(old)) throw new InvalidDataException($"{path}: {where}: \"formerly\" must hold submod ids.");
                    if (!formerly.Contains(old)) formerly.Add(old);
                }
            // SaveLevel is required per submod; Text rejects a missing "saveLevel" before
            // SaveLevel sees it.
            found.Add(new ModSubmod(id, Text(element, "title", path), Text(element, "description", path), SaveLevel(Text(element, "saveLevel", path), path),
                needs, Features(element, path, where, shipped), requires) { Formerly = formerly });
        }
        // Every id and former id across all submods must be distinct. Example: if submod "a" was
        // formerly "b" and another submod has id "b", the second Add of "b" fails.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var submod in found)
            foreach (var name in submod.Formerly.Prepend(submod.Id))
                if (!taken.Add(name)) throw new InvalidDataException($"{path}: submod {submod.Id}: \"{name}\" is already another submod's id or former id.");
        // This check runs after all submods exist, so a submod may need a sibling listed after it.
        foreach (var submod in found)
            foreach (var need in submod.Needs)
            {
                if (need == submod.Id) throw new InvalidDataException($"{path}: submod {submod.Id} needs itself.");
                if (found.All(s => s.Id != need)) throw new InvalidDataException($"{path}: submod {submod.Id} needs \"{need}\", which isn't one of the mod's submods.");
            }
        // A circle such as a needs b and b needs a is reported as "a → b → a" or in whatever order
        // Cycle returns its ring.
        var ring = ModSubmods.Cycle(found);
        if (ring is not null) throw new InvalidDataException(path + ": the submods' needs go round in a circle: " + string.Join(" → ", ring) + ".");
        return found;
    }

    /// <summary>A manifest's (or a submod's) "requires": each entry a mod ID, a mod/submod or a capability as a string, or { "mod": ID, "version": SemVer }.</summary>
    private static List<ModRequirement> Requirements(JsonElement root, string path)
    {
        var requirements = new List<ModRequirement>();
        // No "requires" gives an empty list; a present one must be an array.
        if (!root.TryGetProperty("requires", out var requires)) return requirements;
        if (requires.ValueKind != JsonValueKind.Array) throw new InvalidDataException(path + ": \"requires\" must be a list.");
        // Entries are counted from 1 for error messages.
        var i = 0;
        foreach (var element in requires.EnumerateArray())
        {
            i++;
            ModRequirement requirement;
            if (element.ValueKind == JsonValueKind.String)
            {
                // String form: "mod/submod" first, then a plain id, which becomes a capability if
                // its name is known as one and otherwise a mod with no minimum version.
                var name = element.GetString()!;
                // Example: "base-fixes/extra" splits into mod "base-fixes" and submod "extra";
                // "base-fixes/Extra" doesn't split and then fails IdPattern because of the slash.
                if (SplitSubmod(name) is { Item1: { } onMod, Item2: { } onSubmod })
                    requirement = ModRequirement.OnMod(onMod, null, onSubmod);
                else if (!IdPattern().IsMatch(name)) throw new InvalidDataException($"{path}: requirement {i}: \"{name}\" isn't a mod id, a mod's submod (mod/submod) or a capability.");
                else requirement = ModCapabilities.IsKnown(name) ? ModRequirement.OnCapability(name) : ModRequirement.OnMod(name, null, null);
            }
            else if (element.ValueKind == JsonValueKind.Object)
            {
                // Object form: a mod (or mod/submod) with an optional minimum version; a
                // capability can't be named this way.
                var where = $"requirement {i}";
                CheckWords(element, RequirementWords, path, where);
                var mod = Text(element, "mod", path);
                string? submod = null;
                // The "mod" value may itself be mod/submod, and is split the same way as the
                // string form.
                if (SplitSubmod(mod) is { Item1: { } on, Item2: { } part }) { mod = on; submod = part; }
                if (!IdPattern().IsMatch(mod) || ModCapabilities.IsKnown(mod))
                    throw new InvalidDataException($"{path}: {where}: \"{mod}\" isn't a mod id.");
                string? min = null;
                if (element.TryGetProperty("version", out _))
                {
                    min = Text(element, "version", path);
                    // The version must parse as SemVer, e.g. "1.2.0"; it is stored as the text
                    // given.
                    if (!SemanticVersion.TryParse(min, out _))
                        throw new InvalidDataException($"{path}: {where}: version \"{min}\" isn't a version as SemVer (1.2.0).");
                }
                requirement = ModRequirement.OnMod(mod, min, submod);
            }
            else throw new InvalidDataException($"{path}: requirement {i} must be a mod id, a capability or {{ \"mod\": ID, \"version\": \"x.y.z\" }}.");
            // Contains drops an entry equal to one already read, so the list keeps first
            // occurrences in file order.
            if (!requirements.Contains(requirement)) requirements.Add(requirement);
        }
        return requirements;
    }

    /// <summary>A mod/submod name parsed: the mod and the submod, both IDs (docs/installer.md "A mod's name").</summary>
    internal static (string Mod, string Submod)? SplitSubmod(string name)
    {
        // Only the first slash splits, so "a/b/c" gives submod "b/c", which fails IdPattern and
        // makes the whole result null.
        var i = name.IndexOf('/');
        if (i < 0) return null;
        var mod = name[..i];
        var submod = name[(i + 1)..];
        // Both halves must be ids and the mod half must not be a capability name; otherwise null,
        // and callers fall back to reading the name as a whole.
        return IdPattern().IsMatch(mod) && IdPattern().IsMatch(submod) && !ModCapabilities.IsKnown(mod) ? (mod, submod) : null;
    }

    /// <summary>The patch files in patches/ (*.jsonc in filename order), each read and its edits checked -- a file at <see cref="ModSubmod.Id"/>/*.jsonc
    /// is a submod's own (tagged with the submod's id, checked against the mod's and the submod's own requirements); a folder of submod patches must
    /// name a submod of this mod.</summary>
    private static List<ModFix> ReadFixes(string folder, List<Pelbenia.Core.Game.GameKind> modGames, List<ModSubmod> submods, List<ModRequirement> requires)
    {
        var fixes = new List<ModFix>();
        var patches = Path.Combine(folder, PatchesFolder);
        // A mod without a patches folder has no fixes, and submod subfolders are then not looked
        // for either.
        if (!Directory.Exists(patches)) return fixes;
        // Files are taken in ordinal filename order, so "B.jsonc" comes before "a.jsonc"; the
        // order is stable across machines.
        foreach (var file in Directory.GetFiles(patches, "*.jsonc").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
            fixes.Add(Conditioned(Checked(ReadFix(file, modGames), file, requires), file, submods));
        // Every subfolder of patches must be a submod's id, so a misnamed folder fails instead of
        // being silently skipped.
        foreach (var subfolder in Directory.GetDirectories(patches).OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
        {
            var name = Path.GetFileName(subfolder);
            if (submods.All(s => s.Id != name)) throw new InvalidDataException(subfolder + ": a folder of patch files names a submod, and the manifest has no submod \"" + name + "\".");
        }
        // Submod files are added after all of the mod's own files, submod by submod in manifest
        // order.
        foreach (var submod in submods)
        {
            var folderOfIt = Path.Combine(patches, submod.Id);
            // A submod without its own folder simply adds no fixes.
            if (!Directory.Exists(folderOfIt)) continue;
            foreach (var file in Directory.GetFiles(folderOfIt, "*.jsonc").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
            {
                var itsFix = ReadFix(file, modGames);
                // A submod's fix gets the id "submod/file" and is tagged with its submod, and its
                // TSL reads may be covered by either the mod's or the submod's own requirements.
                fixes.Add(Conditioned(Checked(itsFix with { Id = submod.Id + "/" + itsFix.Id, Submod = submod.Id }, file,
                    new[] { requires, submod.Requires }.SelectMany(a => a).ToArray()), file, submods));
            }
        }
        return fixes;
    }

    /// <summary>A fix's "ifSubmods" and "unlessSubmods": submod ids of the mod's, a submod's own file naming sibling submods only, in neither list.</summary>
    private static ModFix Conditioned(ModFix fix, string path, List<ModSubmod> submods)
    {
        // Every named submod must exist in the manifest; the name is ordinal, as ids are lowercase
        // only.
        foreach (var name in fix.IfSubmods.Concat(fix.UnlessSubmods))
        {
            if (submods.All(s => s.Id != name))
                throw new InvalidDataException(path + ": \"" + name + "\" in \"ifSubmods\" or \"unlessSubmods\" isn't a submod of the mod.");
            // A submod's own file can't condition on itself; fix.Submod is null for the mod's own
            // files, so this check applies only to submod files.
            if (name == fix.Submod)
                throw new InvalidDataException(path + ": \"" + name + "\" is the patch file's own submod; a condition names a sibling.");
        }
        // A name in both lists could never be satisfied, so the first shared name is reported.
        var both = fix.IfSubmods.Intersect(fix.UnlessSubmods, StringComparer.Ordinal).FirstOrDefault();
        if (both is not null) throw new InvalidDataException(path + ": \"" + both + "\" is in both \"ifSubmods\" and \"unlessSubmods\".");
        return fix;
    }

    /// <summary>
    /// A fix's edits that read the TSL installation require the "tsl-install" capability -- through the mod's own "requires" for a mod's
    /// file, or through the submod's for a submod's own.
    /// </summary>
    private static ModFix Checked(ModFix fix, string path, IReadOnlyList<ModRequirement> requires)
    {
        // A fix reads the TSL installation if it has a table copy "from" TSL, TSL talk table
        // strings or string edits, or clips copied from a TSL model.
        var reads = fix.Rows.Any(r => r is ModTableFrom)
            || fix.TslStrings.Count > 0
            || fix.TslStringEdits.Count > 0
            || fix.ClipsFrom.Count > 0;
        // The capability must be among the requirements passed in; for a submod's file these are
        // the mod's and the submod's together.
        if (reads && !requires.Any(r => r.Kind == ModRequirementKind.Capability && r.Name == "tsl-install"))
            throw new InvalidDataException($"{path}: a \"from\" edit reads the TSL installation, so its {(fix.Submod is null ? "mod" : "submod")} must require \"tsl-install\".");
        return fix;
    }

    /// <summary>Reads one patch file into its ModFix: game (a subset of the mod's), title, description, saveLevel, "ifSubmods", "unlessSubmods" and
    /// edits, each edit read by the word it holds (docs/installer.md "Mod patch files"): a level cap, rule and event hooks, feat credentials, target
    /// feats, feat groups, feat uses, action entries, clip keys, script drops, code and hooks, GFF list entry edits, talk table strings and edits,
    /// clips and rows from TSL, .2da columns, rows and row changes, copies, list additions, or a .dlg node's or a .utc item's fields.</summary>
    private static ModFix ReadFix(string path, List<Pelbenia.Core.Game.GameKind> modGames)
    {
        using var document = Parse(path);
        // The root must be an object before its keys can be checked.
        var root = Object(document.RootElement, path, "the file");
        CheckWords(root, FixWords, path, "the patch file");
        var gameKinds = new List<GameKind>();
        // Without "game" the fix's game list stays empty; with it, each listed game must be one of
        // the mod's.
        if (root.TryGetProperty("game", out var subsetElement))
        {
            gameKinds = Games(root, path);
            foreach (var installed in gameKinds)
                if (!modGames.Contains(installed)) throw new InvalidDataException($"{path}: game \"{installed}\" isn't one of the mod's (mod.jsonc's \"game\").");
        }
        // A patch file must hold at least one edit; an absent, non-array or empty "edits" all fail
        // with the same message.
        if (!root.TryGetProperty("edits", out var edits) || edits.ValueKind != JsonValueKind.Array || edits.GetArrayLength() == 0)
            throw new InvalidDataException(path + ": \"edits\" must be a list with at least one edit.");
        var fieldEdits = new List<ModEdit>();
        var hooks = new List<ModHook>();
        var ruleHooks = new List<ModRuleHook>();
        var feats = new List<ModFeatCredential>();
        var targetFeats = new List<ModTargetFeat>();
        var featUses = new List<ModFeatUse>();
        var actionEntries = new List<ModActionEntry>();
        var featGroups = new List<ModFeatGroup>();
        var drops = new List<ModDrop>();
        var code = new List<ModCode>();
        var rows = new List<ModTableEdit>();
        var copies = new List<ModCopy>();
        var clipKeys = new List<ModClipKeys>();
        var clipsFrom = new List<ModClipsFrom>();
        // StrRefs go into one sorted set, so several "strrefs" edits in a file merge into one
        // ascending list with no repeats.
        var strings = new SortedSet<uint>();
        var stringEdits = new List<ModTextEdit>();
        int? levelCap = null;
        // Edits are counted from 1 so every reader can name "edit N" in its errors.
        var number = 0;
        foreach (var edit in edits.EnumerateArray())
        {
            number++;
            // Each edit goes to the first branch whose key it holds, so the order of this chain
            // decides ambiguous edits; for example "script" with "drop" is a drop, and "script"
            // alone a hook.
            if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.LevelCap.Key, out _))
            {
                // Only one level cap per patch file; a second one fails even if equal.
                if (levelCap is not null) throw new InvalidDataException($"{path}: edit {number}: a patch file gives \"levelCap\" once.");
                levelCap = ReadLevelCap(edit, path, number);
            }
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.Rule.Key, out _))
                ruleHooks.Add(ReadRuleHook(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.FeatCredential.Key, out _))
                feats.Add(ReadFeatCredential(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.TargetFeat.Key, out _))
                targetFeats.Add(ReadTargetFeat(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.FeatGroup.Key, out _))
            {
                var group = ReadFeatGroup(edit, path, number);
                // Feat group ids must be unique within a file, compared without regard to case.
                if (featGroups.Any(g => g.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"{path}: edit {number}: a patch file declares the feat group \"{group.Id}\" once.");
                featGroups.Add(group);
            }
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.FeatUse.Key, out _)) featUses.Add(ReadFeatUse(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.ActionEntry.Key, out _))
            {
                var entry = ReadActionEntry(edit, path, number);
                // Action entry ids must be unique within a file, compared ordinally.
                if (actionEntries.Any(e => e.Id == entry.Id)) throw new InvalidDataException($"{path}: edit {number}: a patch file gives the action entry \"{entry.Id}\" once.");
                actionEntries.Add(entry);
            }
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty(ModHookEdits.Event.Key, out _))
                ruleHooks.Add(ReadRuleHook(edit, path, number, isEvent: true));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("appendKeys", out _))
                clipKeys.Add(ReadClipKeys(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("script", out _) && edit.TryGetProperty("drop", out _))
                drops.Add(ReadDrop(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("script", out _) && edit.TryGetProperty("code", out _))
                code.Add(ReadCode(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("script", out _))
                hooks.Add(ReadHook(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("where", out _))
                fieldEdits.Add(ReadEntryEdit(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("removeNames", out _)) stringEdits.Add(ReadStringEdit(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("replace", out _)) stringEdits.Add(ReadStringReplace(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("strrefs", out _)) strings.UnionWith(ReadStrings(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("from", out _) && edit.TryGetProperty("clips", out _)) clipsFrom.Add(ReadClipsFrom(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("from", out _)) rows.Add(ReadFrom(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("addColumns", out _)) rows.Add(ReadColumnAdd(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("copy", out _)) copies.Add(ReadCopy(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("list", out _)) fieldEdits.Add(ReadListAdd(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("add", out _)) rows.Add(ReadRow(edit, path, number));
            else if (edit.ValueKind == JsonValueKind.Object && edit.TryGetProperty("row", out _)) rows.Add(ReadRowChange(edit, path, number));
            else fieldEdits.Add(ReadEdit(edit, path, number));
        }
        // Two key edits of the same file, clip, node and controller are refused, with clip and
        // node compared without regard to case, since they would append to the same track.
        var doubled = clipKeys
            .GroupBy(k => (k.File, Clip: k.Clip.ToLowerInvariant(), Node: k.Node.ToLowerInvariant(), k.Controller))
            .FirstOrDefault(g => g.Count() > 1);
        if (doubled is not null)
            throw new InvalidDataException($"{path}: two edits add keys to {doubled.Key.File} {doubled.Key.Clip} {doubled.Key.Node} {doubled.Key.Controller}; give them as one.");
        // The fix id is the file's name without .jsonc; title, description and saveLevel are
        // required at the top level of every patch file.
        return new ModFix(Path.GetFileNameWithoutExtension(path), Text(root, "title", path), Text(root, "description", path),
            SaveLevel(Text(root, "saveLevel", path), path), fieldEdits)
        { Hooks = hooks, RuleHooks = ruleHooks, FeatCredentials = feats, TargetFeats = targetFeats, FeatUses = featUses, ActionEntries = actionEntries,
            FeatGroups = featGroups, LevelCap = levelCap, Drops = drops, Codes = code, Rows = rows, Copies = copies, ClipKeys = clipKeys, ClipsFrom = clipsFrom, Games = gameKinds,
            TslStrings = strings.ToArray(), TslStringEdits = stringEdits,
            IfSubmods = Names(root, "ifSubmods", path), UnlessSubmods = Names(root, "unlessSubmods", path) };
    }

    /// <summary>A fix's submod ids under "ifSubmods" or "unlessSubmods" (every name a submod id -- what's missing or in excess is for install to say).</summary>
    private static List<string> Names(JsonElement root, string word, string path)
    {
        var names = new List<string>();
        // Reaching past this line means the key is present, so an empty list is an error rather
        // than no condition.
        if (!root.TryGetProperty(word, out var listed)) return names;
        foreach (var value in List(listed, path, "the patch file", word))
        {
            var name = value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            if (!IdPattern().IsMatch(name)) throw new InvalidDataException($"{path}: \"{word}\" holds submod ids, not \"{name}\".");
            // Repeated names are kept once, in order first given.
            if (!names.Contains(name, StringComparer.Ordinal)) names.Add(name);
        }
        if (names.Count == 0) throw new InvalidDataException(path + ": \"" + word + "\" must name at least one submod.");
        return names;
    }

    /// <summary>The StrRefs of a { "from": "tsl:dialog.tlk", "strrefs": [...] } string edit (docs/installer.md): strings of TSL's own talk table.</summary>
    private static IEnumerable<uint> ReadStrings(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, new[] { "from", "strrefs" }, path, where);
        // Only the TSL talk table is accepted as the source for strrefs.
        if (Text(element, "from", path) != "tsl:dialog.tlk")
            throw new InvalidDataException(path + ": " + @where + ": \"strrefs\" are TSL's talk table's: \"from\" must be \"tsl:dialog.tlk\".");
        // StrRefs use RowList, so ranges work here too: ["10-12", 20] gives 10, 11, 12 and 20.
        var refs = RowList(element.GetProperty("strrefs"), path, @where, "strrefs");
        if (refs.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"strrefs\" must hold at least one StrRef.");
        // RowList returns only numbers 0 or more, so the cast to uint can't wrap.
        return refs.Select(r => (uint)r);
    }

    /// <summary>A { "from": "tsl:dialog.tlk", "lines": TEXT, "removeNames": [NAME, ...] } string edit (docs/installer.md): the names to strip from
    /// the matching lines of TSL's talk table.</summary>
    private static ModStringEdit ReadStringEdit(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, new[] { "from", "lines", "removeNames" }, path, @where);
        if (Text(element, "from", path) != "tsl:dialog.tlk")
            throw new InvalidDataException(path + ": " + @where + ": \"removeNames\" edits TSL's talk table's strings: \"from\" must be \"tsl:dialog.tlk\".");
        // The "lines" text is trimmed before it is stored.
        var lines = Text(element, "lines", path).Trim();
        var names = new List<string>();
        foreach (var value in List(element.GetProperty("removeNames"), path, @where, "removeNames"))
        {
            // Names are trimmed, a name that is empty after trimming fails, and repeats are
            // compared without regard to case.
            var name = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
            if (name.Length == 0) throw new InvalidDataException(path + ": " + @where + ": \"removeNames\" holds non-empty names.");
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
        }
        if (names.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"removeNames\" must name at least one name.");
        return new ModStringEdit(lines, names);
    }

    /// <summary>A { "from": "tsl:dialog.tlk", "strref": REF, "replace": { TEXT: TEXT, ... } } string edit (docs/installer.md): the replacements
    /// to make in the TSL string at REF.</summary>
    private static ModStringReplace ReadStringReplace(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, new[] { "from", "strref", "replace" }, path, @where);
        if (Text(element, "from", path) != "tsl:dialog.tlk")
            throw new InvalidDataException(path + ": " + @where + ": \"replace\" edits a TSL talk table string: \"from\" must be \"tsl:dialog.tlk\".");
        // A StrRef must be a whole number fitting a uint, with uint.MaxValue refused.
        if (!element.TryGetProperty("strref", out var refElement) || refElement.ValueKind != JsonValueKind.Number
                || !refElement.TryGetUInt32(out var strref) || strref == uint.MaxValue)
            throw new InvalidDataException(path + ": " + @where + ": \"replace\" needs the \"strref\" of the TSL string it edits.");
        // GetProperty is safe here because ReadFix only sends edits holding "replace".
        var replace = element.GetProperty("replace");
        if (replace.ValueKind != JsonValueKind.Object) throw new InvalidDataException(path + ": " + @where + ": \"replace\" maps each text to its replacement.");
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var pair in replace.EnumerateObject())
        {
            // Every replaced text must be non-empty and its replacement a string, which may be
            // empty.
            if (pair.Name.Length == 0 || pair.Value.ValueKind != JsonValueKind.String)
                throw new InvalidDataException(path + ": " + @where + ": \"replace\" maps non-empty texts to texts.");
            pairs.Add(new KeyValuePair<string, string>(pair.Name, pair.Value.GetString()!));
        }
        // An empty "replace" object fails after the loop.
        if (pairs.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"replace\" must give at least one text.");
        return new ModStringReplace(strref, pairs);
    }

    /// <summary>A { "file": NAME.mdl, "clip": NAME, "node": NAME, "controller": position | orientation, "replaceAfter": TIME, "appendKeys": [[TIME,
    /// VALUES...], ...] } clip edit (docs/installer.md) -- each key's time later than the last's and than TIME.</summary>
    private static ModClipKeys ReadClipKeys(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, ClipKeyWords, path, @where);
        var file = FileName(element, "file", ResourceType.Mdl, path, @where);
        // Only position and orientation controllers are supported; anything else throws with the
        // given name.
        var kind = Text(element, "controller", path) switch
        {
            "position" => MdlControllerType.Position,
            "orientation" => MdlControllerType.Orientation,
            var value => throw new InvalidDataException($"{path}: {@where}: controller \"{value}\" must be position or orientation."),
        };
        float? replaceAfter = null;
        if (element.TryGetProperty("replaceAfter", out var afterElement))
        {
            // A negative or non-numeric "replaceAfter" fails; 0 is allowed.
            if (afterElement.ValueKind != JsonValueKind.Number || afterElement.GetDouble() < 0)
                throw new InvalidDataException(path + ": " + @where + ": \"replaceAfter\" must be a time in seconds, 0 or more.");
            replaceAfter = (float)afterElement.GetDouble();
        }
        // A position key has 3 values and an orientation key 4, each preceded by its time, so a
        // key array holds 4 or 5 numbers.
        var valuesPerKey = kind == MdlControllerType.Orientation ? 4 : 3;
        var keys = new List<float[]>();
        foreach (var item in List(element.GetProperty("appendKeys"), path, @where, "appendKeys"))
        {
            if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != valuesPerKey + 1 || item.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number))
                throw new InvalidDataException($"{path}: {@where}: each of \"appendKeys\" must be a list of {valuesPerKey + 1} numbers: the time, then the {kind.ToString().ToLowerInvariant()}.");
            // Numbers are narrowed to float, and a double beyond float's range becomes infinity,
            // which the next line catches.
            var key = item.EnumerateArray().Select(v => (float)v.GetDouble()).ToArray();
            if (key.Any(v => !float.IsFinite(v))) throw new InvalidDataException(path + ": " + @where + ": \"appendKeys\" holds a number too large.");
            // The first key must be later than "replaceAfter", or than -1 when there is none.
            // Example: replaceAfter 1.0 with keys at 1.5 then 2.0 passes; a first key at 1.0
            // fails.
            var latest = keys.Count > 0 ? keys[^1][0] : replaceAfter ?? -1f;
            if (key[0] < 0 || key[0] <= latest)
                throw new InvalidDataException($"{path}: {@where}: key times must rise, each later than the one before (and than \"replaceAfter\"): {key[0]}.");
            // An orientation key whose four values are all near zero, with squared length under
            // 1e-6, is refused since it describes no rotation.
            if (valuesPerKey == 4 && key[1] * key[1] + key[2] * key[2] + key[3] * key[3] + key[4] * key[4] < 1e-6f)
                throw new InvalidDataException($"{path}: {@where}: an orientation key at {key[0]} has no rotation (x, y, z, w all 0).");
            keys.Add(key);
        }
        // "appendKeys" must hold at least one key.
        if (keys.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"appendKeys\" must hold at least one key.");
        return new ModClipKeys(file, Text(element, "clip", path), Text(element, "node", path), kind, replaceAfter, keys);
    }

    /// <summary>A { "script": NAME, "after": NAME } edit: a script hook; both names are script names of 16 characters or fewer.</summary>
    private static ModHook ReadHook(JsonElement hook, string path, int number)
    {
        // Text below already rejects empty names, so only the 16-character limit is checked in the
        // loop.
        CheckWords(hook, HookWords, path, $"edit {number}");
        var script = Text(hook, "script", path);
        var after = Text(hook, "after", path);
        foreach (var name in new[] { script, after })
        {
            if (name.Length > 16) throw new InvalidDataException($"{path}: edit {number}: \"{name}\" isn't a script name.");
        }
        return new ModHook(script, after);
    }

    /// <summary>A { "rule"|"event": NAME, "script": NAME } edit (docs/installer.md): the script runs on the rule's or the event's slot.</summary>
    private static ModRuleHook ReadRuleHook(JsonElement hook, string path, int number, bool isEvent = false)
    {
        var @where = $"edit {number}";
        // Rule and event hooks share this reader; isEvent picks the key list, the key holding the
        // name and the wording of errors.
        CheckWords(hook, isEvent ? EventHookWords : RuleHookWords, path, @where);
        var name = Text(hook, isEvent ? "event" : "rule", path);
        var script = Text(hook, "script", path);
        // Rule and event names follow the function-name pattern: a letter or underscore, then
        // letters, digits or underscores.
        if (!FunctionPattern().IsMatch(name)) throw new InvalidDataException($"{path}: {@where}: \"{name}\" isn't {(isEvent ? "an event's" : "a rule's")} name.");
        if (script.Length == 0 || script.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{script}\" isn't a script name.");
        return new ModRuleHook(name, script) { IsEvent = isEvent };
    }

    /// <summary>An element is a feat.2da row: a whole number, 0 or more.</summary>
    internal static bool IsFeatRow(JsonElement e, out int row) => FeatRow(e, out row);

    /// <summary>
    /// Row starts at -1 so a failed read never leaves a valid-looking row behind; TryGetInt32 fails
    /// on fractions and values past int range.
    /// </summary>
    private static bool FeatRow(JsonElement e, out int row) { row = -1; return e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out row) && row >= 0; }

    /// <summary>A { "targetFeat": [feat.2da row, ...], "weapons"? } edit (docs/installer.md "Changes to the game's rules"): one feat of the listed
    /// rows can be chosen against the target, with weapons of the listed kind; best choice first.</summary>
    private static ModTargetFeat ReadTargetFeat(JsonElement edit, string path, int number)
    {
        var where = $"edit {number}";
        CheckWords(edit, TargetFeatWords, path, where);
        // GetProperty can't throw here, since ReadFix only calls this for edits holding
        // "targetFeat".
        var rows = edit.GetProperty("targetFeat");
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
            throw new InvalidDataException($"{path}: {where}: \"targetFeat\" is a list of feat.2da rows, best first.");
        var feats = new List<int>();
        foreach (var element in rows.EnumerateArray())
        {
            // Rows must be distinct; the list keeps the given order, which ranks best choice
            // first.
            if (!FeatRow(element, out var row) || feats.Contains(row))
                throw new InvalidDataException($"{path}: {where}: \"targetFeat\" holds feat.2da rows, each once.");
            feats.Add(row);
        }
        // Without "weapons", the feats apply to any weapon.
        var weapons = ModTargetWeapons.Any;
        if (edit.TryGetProperty("weapons", out _))
            weapons = Text(edit, "weapons", path) switch
            {
                "melee" => ModTargetWeapons.Melee,
                "ranged" => ModTargetWeapons.Ranged,
                "any" => ModTargetWeapons.Any,
                var kind => throw new InvalidDataException($"{path}: {where}: \"weapons\" is \"melee\", \"ranged\" or \"any\", not \"{kind}\".")
            };
        return new ModTargetFeat(feats, weapons);
    }

    /// <summary>A { "featUse": feat.2da row, "script": SCRIPT } edit (docs/installer.md): the script that runs when the feat is used.</summary>
    private static ModFeatUse ReadFeatUse(JsonElement edit, string path, int number)
    {
        var where = $"edit {number}";
        CheckWords(edit, FeatUseWords, path, where);
        // The feat must be a whole number row of 0 or more.
        if (!FeatRow(edit.GetProperty("featUse"), out var row)) throw new InvalidDataException(path + ": " + @where + ": \"featUse\" is a feat.2da row.");
        var script = Text(edit, "script", path);
        if (script.Length == 0 || script.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{script}\" isn't a script name.");
        return new ModFeatUse(row, script);
    }

    /// <summary>An { "actionEntry": ID, "box": 0|1|2|3, "name": STRREF|text, "icon"?, "script": SCRIPT, "shownIf"?: SCRIPT } edit (docs/installer.md "A
    /// personal action menu"): one slot of the party's personal action menu.</summary>
    private static ModActionEntry ReadActionEntry(JsonElement edit, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(edit, ActionEntryWords, path, @where);
        var id = Text(edit, "actionEntry", path);
        if (!FunctionPattern().IsMatch(id)) throw new InvalidDataException($"{path}: {@where}: \"{id}\" isn't an action entry's id (letters, digits and _).");
        // The box must be a whole number from 0 to 3.
        if (!edit.TryGetProperty("box", out var boxElement) || boxElement.ValueKind != JsonValueKind.Number || !boxElement.TryGetInt32(out var box) || box is < 0 or >= 4)
            throw new InvalidDataException($"{path}: {@where}: \"box\" is a personal box, 0 to 3.");
        if (!edit.TryGetProperty("name", out var nameElement))
            throw new InvalidDataException(path + ": " + @where + ": an action entry needs a \"name\" (a dialog.tlk StrRef or a text).");
        uint? nameStrRef = null;
        string? name = null;
        // A "name" is either a StrRef that fits a uint or a non-empty string; a negative number or
        // an empty string falls through and throws, and exactly one of the two results is set.
        if (nameElement.ValueKind == JsonValueKind.Number && nameElement.TryGetUInt32(out var strref)) nameStrRef = strref;
        else if (nameElement.ValueKind == JsonValueKind.String && nameElement.GetString() is { Length: > 0 } text) name = text;
        else throw new InvalidDataException(path + ": " + @where + ": \"name\" is a dialog.tlk StrRef or a text.");
        // An optional icon must be a ResRef of 1 to 16 characters; Text already rejects the empty
        // one.
        var icon = edit.TryGetProperty("icon", out _) ? Text(edit, "icon", path) : null;
        if (icon is not null && (icon.Length == 0 || icon.Length > 16)) throw new InvalidDataException($"{path}: {@where}: \"{icon}\" isn't an icon's ResRef.");
        var script = Text(edit, "script", path);
        var shownIf = edit.TryGetProperty("shownIf", out _) ? Text(edit, "shownIf", path) : null;
        // The required script and the optional "shownIf" script share the 16-character rule; a
        // missing "shownIf" is null and skipped.
        foreach (var scriptName in new[] { script, shownIf })
            if (scriptName is not null && (scriptName.Length == 0 || scriptName.Length > 16)) throw new InvalidDataException($"{path}: {@where}: \"{scriptName}\" isn't a script name.");
        return new ModActionEntry(id, box, nameStrRef, name, icon, script, shownIf);
    }

    /// <summary>A { "featCredential": feat.2da row, "grantedBy": [feat.2da row, ...] } edit (docs/installer.md): the credential counts as owned while any
    /// one of the listed feats is owned.</summary>
    private static ModFeatCredential ReadFeatCredential(JsonElement edit, string path, int number)
    {
        var where = $"edit {number}";
        CheckWords(edit, CredentialWords, path, where);
        // The credential must be a valid feat row before the grants are checked against it.
        if (!FeatRow(edit.GetProperty("featCredential"), out var credential))
            throw new InvalidDataException(path + ": " + where + ": \"featCredential\" is a feat.2da row.");
        if (!edit.TryGetProperty("grantedBy", out var grants) || grants.ValueKind != JsonValueKind.Array || grants.GetArrayLength() == 0)
            throw new InvalidDataException(path + ": " + where + ": \"grantedBy\" is a list of feat.2da rows.");
        var feats = new List<int>();
        foreach (var element in grants.EnumerateArray())
        {
            // A feat can't grant itself as its own credential; each granting row must also be a
            // whole number of 0 or more.
            if (!FeatRow(element, out var row) || row == credential)
                throw new InvalidDataException(path + ": " + where + ": \"grantedBy\" holds feat.2da rows other than the credential's.");
            feats.Add(row);
        }
        return new ModFeatCredential(credential, feats);
    }

    /// <summary>A { "levelCap": LEVEL } edit (docs/installer.md): the highest character level, 1 to 50.</summary>
    private static int ReadLevelCap(JsonElement edit, string path, int number)
    {
        CheckWords(edit, LevelCapWords, path, $"edit {number}");
        var element = edit.GetProperty("levelCap");
        // The cap must be a whole number from 1 to 50; 0 or 51 fails.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var cap) || cap < 1 || cap > 50)
            throw new InvalidDataException($"{path}: edit {number}: \"levelCap\" is a whole number from 1 to 50.");
        return cap;
    }

    /// <summary>A { "featGroup": ID, "caption": STRREF|text, "order"?, "picks"?, "exclusive"? } edit (docs/installer.md): a category of feats the
    /// character screen files its feats under -- its caption, its rank in the list, its number of picks and whether its feats are taken only
    /// with them.</summary>
    private static ModFeatGroup ReadFeatGroup(JsonElement edit, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(edit, FeatGroupWords, path, @where);
        var id = Text(edit, "featGroup", path);
        // Feat group ids follow the function-name pattern, e.g. "Force_Feats".
        if (!FunctionPattern().IsMatch(id)) throw new InvalidDataException($"{path}: {@where}: \"{id}\" isn't a feat group's id (letters, digits and _).");
        if (!edit.TryGetProperty("caption", out var captionElement))
            throw new InvalidDataException(path + ": " + @where + ": a feat group needs a \"caption\" (a dialog.tlk StrRef or a text).");
        string? caption = null;
        uint? captionStrRef = null;
        // As with action entry names, a caption is a StrRef fitting a uint or a non-empty text.
        if (captionElement.ValueKind == JsonValueKind.Number && captionElement.TryGetUInt32(out var strRef)) captionStrRef = strRef;
        else if (captionElement.ValueKind == JsonValueKind.String && captionElement.GetString() is { Length: > 0 } text) caption = text;
        else throw new InvalidDataException(path + ": " + @where + ": \"caption\" is a dialog.tlk StrRef or a text.");
        // An absent "order" ranks the group at 0.
        var order = 0;
        // A present "order" must be a whole number; when absent, TryGetInt32 isn't called and
        // order stays 0.
        if (edit.TryGetProperty("order", out var orderElement) && (orderElement.ValueKind != JsonValueKind.Number || !orderElement.TryGetInt32(out order)))
            throw new InvalidDataException(path + ": " + @where + ": \"order\" is a whole number.");
        // A missing "picks" stays null, meaning no count was given, which differs from an explicit
        // 0.
        int? picks = null;
        if (edit.TryGetProperty("picks", out var picksElement))
        {
            if (picksElement.ValueKind != JsonValueKind.Number || !picksElement.TryGetInt32(out var count) || count < 0)
                throw new InvalidDataException(path + ": " + @where + ": \"picks\" is a whole number, 0 or more.");
            picks = count;
        }
        var exclusive = false;
        if (edit.TryGetProperty("exclusive", out var exclusiveElement))
        {
            if (exclusiveElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException(path + ": " + @where + ": \"exclusive\" is true or false.");
            exclusive = exclusiveElement.GetBoolean();
        }
        // An exclusive group must give "picks", since its feats are taken only through them.
        if (exclusive && picks is null) throw new InvalidDataException(path + ": " + @where + ": an exclusive feat group needs \"picks\": its feats are taken only with them.");
        return new ModFeatGroup(id, captionStrRef, caption, order, picks, exclusive);
    }

    /// <summary>One field edit of a GFF list's entry (docs/installer.md): { "file": NAME, "list": FIELD, "where": { FIELD: VALUE, ... }, "set":
    /// { FIELD: VALUE, ... }, "within"?: { "list": FIELD, "where": {...} }, "if"?: { ... }, "language"?: ID } changes those fields of the list's
    /// entries whose fields have those values -- or of an entry within the WITHIN list's matching entry -- where the "if" fields match and, with
    /// "language", the entry speaks that language.
    /// </summary>
    private static ModEdit ReadEntryEdit(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, EntryWords, path, @where);
        var file = Text(element, "file", path);
        // The file must be a game file name whose type is a GFF type.
        if (!TryParseGameFile(file, out var id) || !ResourceTypes.IsGff(id.Type))
            throw new InvalidDataException($"{path}: {@where}: \"{file}\" isn't the name of a GFF file (.git, .utc, .dlg, ...).");
        // The outer "list"/"where" are read first; "within" then adds the inner entry to look in.
        var entry = ReadEntry(element, path, @where);
        if (element.TryGetProperty("within", out var withinElement))
        {
            if (withinElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(path + ": " + @where + ": \"within\" must be an object with \"list\" and \"where\".");
            // "within" takes only "list" and "where"; a "set" or "if" nested there fails.
            CheckWords(withinElement, WithinWords, path, @where + ": \"within\"");
            entry = entry with { Within = ReadEntry(withinElement, path, @where + ": \"within\"") };
        }
        // An "if" is read like a "where": plain values, localized texts or "has" conditions.
        IReadOnlyDictionary<string, object>? condition = element.TryGetProperty("if", out var conditionElement)
            ? WhereFields(conditionElement, path, @where, "if") : null;
        int? language = null;
        if (element.TryGetProperty("language", out var languageElement))
        {
            // A language id must be a whole number, 0 or more.
            if (languageElement.ValueKind != JsonValueKind.Number || !languageElement.TryGetInt32(out var existing) || existing < 0)
                throw new InvalidDataException(path + ": " + @where + ": \"language\" is a language id, 0 or more (0 English).");
            language = existing;
        }
        // The entry's text form stands in the ModEdit's node slot, and "set" accepts localized
        // texts.
        return new ModEdit(id, entry.ToString(), Fields(element, path, @where, "set", locText: true)) { Entry = entry, If = condition, Language = language };
    }

    /// <summary>An entry of a list: { "list": FIELD, "where": { FIELD: VALUE, ... } }.</summary>
    private static ModListEntry ReadEntry(JsonElement element, string path, string @where)
    {
        var list = Text(element, "list", path);
        // A list field's name may be at most 16 characters; Text already refuses the empty one.
        if (list.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{list}\" isn't a field's name.");
        if (!element.TryGetProperty("where", out var match)) throw new InvalidDataException(path + ": " + @where + ": \"where\" must name at least one field.");
        return new ModListEntry(list, WhereFields(match, path, @where, "where"));
    }

    /// <summary>A "where" (or "if") object: each field's value text, a number, true/false, a localized text, or { "has": [...] } -- entries its
    /// list must hold.</summary>
    private static Dictionary<string, object> WhereFields(JsonElement match, string path, string @where, string word)
    {
        // Both a non-object and an empty object fail, so every "where" or "if" constrains at least
        // one field.
        if (match.ValueKind != JsonValueKind.Object || !match.EnumerateObject().Any())
            throw new InvalidDataException($"{path}: {@where}: \"{word}\" must name at least one field.");
        var fields = new Dictionary<string, object>(StringComparer.Ordinal);
        // An object holding "has" is a list condition, any other object a localized text with
        // StrRef matching allowed, and a scalar a plain value. A repeated field name keeps its
        // last value.
        foreach (var field in match.EnumerateObject())
            fields[field.Name] = field.Value.ValueKind == JsonValueKind.Object
                ? field.Value.TryGetProperty("has", out _)
                    ? ListHas(field.Value, path, @where, field.Name)
                    : LocText(field.Value, path, @where, field.Name, true)
                : Value(field.Value, path, @where, field.Name);
        return fields;
    }

    /// <summary>A { "has": [{ FIELD: VALUE, ... }, ...] } condition: the list field holds an entry matching each of them.</summary>
    private static ModListHas ListHas(JsonElement element, string path, string @where, string @field)
    {
        // A "has" object takes no other key.
        CheckWords(element, new[] { "has" }, path, @where + ": \"" + @field + "\"");
        var entries = element.GetProperty("has");
        if (entries.ValueKind != JsonValueKind.Array || entries.GetArrayLength() == 0)
            throw new InvalidDataException($"{path}: {@where}: \"{@field}\": \"has\" must list at least one entry.");
        // Each listed entry is a full where-object, so "has" conditions can nest.
        return new ModListHas(entries.EnumerateArray()
            .Select(e => (IReadOnlyDictionary<string, object>)WhereFields(e, path, @where + ": \"" + @field + "\"", "has"))
            .ToList());
    }

    /// <summary>A { "script": NAME, "drop": FUNCTION, "expect": COUNT } edit: the script's calls of an engine function to drop, COUNT of them.</summary>
    private static ModDrop ReadDrop(JsonElement drop, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(drop, DropWords, path, @where);
        var script = Text(drop, "script", path);
        var function = Text(drop, "drop", path);
        // The script name is limited to 16 characters; the function name must follow the engine's
        // identifier pattern.
        if (script.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{script}\" isn't a script name.");
        if (!FunctionPattern().IsMatch(function)) throw new InvalidDataException($"{path}: {@where}: \"{function}\" isn't an engine function's name.");
        // "expect" is the exact number of calls the script must hold, at least 1.
        if (!drop.TryGetProperty("expect", out var expectElement) || expectElement.ValueKind != JsonValueKind.Number || !expectElement.TryGetInt32(out var expect) || expect < 1)
            throw new InvalidDataException(path + ": " + @where + ": \"expect\" must be the number of calls the script holds, 1 or more.");
        return new ModDrop(script, function, expect);
    }

    /// <summary>A { "script": NAME|"*", "code": HEX, "with": HEX, "expect": COUNT } edit: bytes of the script's code replaced by as many others,
    /// found COUNT times.</summary>
    private static ModCode ReadCode(JsonElement code, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(code, CodeWords, path, @where);
        var script = Text(code, "script", path);
        // "*" stands for any script; otherwise the name must be 1 to 16 characters.
        if (script != "*" && (script.Length == 0 || script.Length > 16))
            throw new InvalidDataException($"{path}: {@where}: \"{script}\" isn't a script name or \"*\".");
        var original = Hex(Text(code, "code", path), "code");
        var replacement = Hex(Text(code, "with", path), "with");
        // "code" must hold at least 4 bytes.
        if (original.Length < 4) throw new InvalidDataException(path + ": " + @where + ": \"code\" must be at least 4 bytes.");
        // The replacement must match the original's length exactly, so offsets in the script don't
        // move.
        if (replacement.Length != original.Length)
            throw new InvalidDataException($"{path}: {@where}: \"with\" must be as long as \"code\" ({original.Length} bytes), so the script's jumps stay right.");
        // A replacement equal to the original is refused as an edit that changes nothing.
        if (original.AsSpan().SequenceEqual(replacement)) throw new InvalidDataException(path + ": " + @where + ": \"with\" is the same as \"code\".");
        // "expect" is the exact number of times the bytes must occur, at least 1.
        if (!code.TryGetProperty("expect", out var expectElement) || expectElement.ValueKind != JsonValueKind.Number || !expectElement.TryGetInt32(out var expect) || expect < 1)
            throw new InvalidDataException(path + ": " + @where + ": \"expect\" must be the number of times the script holds the code, 1 or more.");
        return new ModCode(script, original, replacement, expect);

        // Spaces are dropped before decoding, so "0A 0B" and "0A0B" give the same 2 bytes; an odd
        // digit count skips the decode, and both that and a FormatException end at the same error.
        byte[] Hex(string text, string word)
        {
            var digits = text.Replace(" ", "");
            try
            {
                if (digits.Length % 2 == 0) return Convert.FromHexString(digits);
            }
            catch (FormatException)
            {
            }
            throw new InvalidDataException($"{path}: {@where}: \"{word}\" must be bytes as pairs of hex digits.");
        }
    }

    /// <summary>A field edit of a .dlg node ({ "file": NAME.dlg, "node": R1|E0, "set": {...} }) or of a .utc's item ({ "file": NAME.utc,
    /// "item": NAME, "set": {...} }).</summary>
    private static ModEdit ReadEdit(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        // ReadFix sends any unmatched element here, so this rejects non-object edits.
        var edit = Object(element, path, @where);
        CheckWords(edit, EditWords, path, @where);
        var file = Text(edit, "file", path);
        if (!TryParseGameFile(file, out var id)) throw new InvalidDataException($"{path}: {@where}: \"{file}\" isn't a game file name.");
        // A .utc edit names an item and uses plain field values; a .dlg edit names a node and may
        // set localized texts.
        if (id.Type == ResourceType.Utc)
        {
            var item = Text(edit, "item", path);
            if (item.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{item}\" isn't an item's name.");
            return new ModEdit(id, "", Fields(edit, path, @where)) { Item = item };
        }
        // Every game file type other than .utc and .dlg is refused here.
        if (id.Type != ResourceType.Dlg) throw new InvalidDataException($"{path}: {@where}: this build edits only .dlg and .utc files, not \"{file}\".");
        var node = Text(edit, "node", path);
        // Node names are an R or an E followed by digits, e.g. "R12" or "E0".
        if (!NodePattern().IsMatch(node)) throw new InvalidDataException($"{path}: {@where}: node \"{node}\" must be like R1 or E0.");
        return new ModEdit(id, node, Fields(edit, path, @where, locText: true));
    }

    /// <summary>A localized text: "text" (text or null) and, in a "where", the "strref" the string has or the "strrefAtLeast" it reaches.</summary>
    private static ModLocText LocText(JsonElement element, string path, string @where, string @field, bool inWhere)
    {
        CheckWords(element, LocTextWords, path, @where + ": \"" + @field + "\"");
        // "text" may be present and null, which differs from absent: hasText is true and the text
        // null.
        var hasText = element.TryGetProperty("text", out var text);
        if (hasText && text.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            throw new InvalidDataException($"{path}: {@where}: \"{@field}\": \"text\" must be text or null.");
        var atLeast = StrRefWord("strrefAtLeast");
        var strRef = StrRefWord("strref");
        // At least one of "text", "strref" or "strrefAtLeast" must be given; in a "set" only
        // "text" is allowed.
        if (!hasText && atLeast is null && strRef is null)
            throw new InvalidDataException($"{path}: {@where}: \"{@field}\" must give \"text\"{(inWhere ? ", \"strref\" or \"strrefAtLeast\"" : "")}.");
        return new ModLocText(hasText, hasText ? text.GetString() : null, atLeast) { StrRef = strRef };

        // Returns null when the key is absent; a present key outside a "where" fails, and a value
        // must fit a uint other than uint.MaxValue.
        uint? StrRefWord(string word)
        {
            if (!element.TryGetProperty(word, out var value)) return null;
            if (!inWhere) throw new InvalidDataException($"{path}: {@where}: \"{@field}\": \"{word}\" is for a \"where\", not a \"set\".");
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out var reference) || reference == uint.MaxValue)
                throw new InvalidDataException($"{path}: {@where}: \"{@field}\": \"{word}\" must be a string reference, 0 or more.");
            return reference;
        }
    }

    /// <summary>A game file's name parsed: a name of 16 characters or fewer and a resource type's extension.</summary>
    private static bool TryParseGameFile(string file, out ResourceId id)
    {
        id = default;
        // The base name is limited to 16 characters before the extension is parsed into a resource
        // type.
        return Path.GetFileNameWithoutExtension(file).Length <= 16
            && ResourceId.TryParseFileName(file, out id);
    }

    /// <summary>The file NAME a "file" word names, which must be of the given resource type.</summary>
    private static ResourceId FileName(JsonElement element, string word, ResourceType type, string path, string @where)
    {
        var file = Text(element, word, path);
        // Both the name and its type must match; e.g. "spells.2da" passes for TwoDA while
        // "spells.dlg" fails.
        return TryParseGameFile(file, out var id) && id.Type == type
            ? id
            : throw new InvalidDataException($"{path}: {@where}: \"{file}\" isn't a .{ResourceTypes.GetExtension(type)} file name.");
    }

    /// <summary>A new row at the .2da's end: { "file": NAME.2da, "add": { COLUMN: VALUE, ... }, "rowLabel"?: LABEL } (docs/installer.md).</summary>
    private static ModRowAdd ReadRow(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, RowWords, path, @where);
        var file = FileName(element, "file", ResourceType.TwoDA, path, @where);
        // An optional row label must be non-empty; Text already enforces this, so the check below
        // is a second guard.
        string? rowLabel = element.TryGetProperty("rowLabel", out var labelElement) ? Text(element, "rowLabel", path) : null;
        if (rowLabel is not null && rowLabel.Length == 0)
            throw new InvalidDataException(path + ": " + @where + ": \"rowLabel\" must not be empty.");
        // "add" is required and must give at least one column as text.
        return new ModRowAdd(file, Cells(element, "add", path, @where, required: true)) { RowLabel = rowLabel };
    }

    /// <summary>New columns at the end of every row: { "file": NAME.2da, "addColumns": [COLUMN, ...] } (docs/installer.md).</summary>
    private static ModColumnAdd ReadColumnAdd(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, ColumnAddWords, path, @where);
        var file = FileName(element, "file", ResourceType.TwoDA, path, @where);
        // Column names are kept once each in given order, compared without regard to case.
        var columns = Columns(element, "addColumns", path, @where);
        if (columns.Count == 0)
            throw new InvalidDataException(path + ": " + @where + ": \"addColumns\" must name at least one column.");
        return new ModColumnAdd(file, columns);
    }

    /// <summary>A 2DA copy from TSL's installation (docs/installer.md): { "file": NAME.2da, "from": "tsl:NAME.2da", "rows": "all" | "missing" | [row, ...],
    /// "by"?: "index" | "label" (rows "missing"), "keep"?, "leaveOut"?, "disabled"? (rows "all"; "leaveOut" also rows "missing" by index), "strings"?,
    /// "scripts"?, "columns"? and "wins"?: "mods" | "tsl" (a list of rows) } -- or, with "addColumns": [COLUMN, ...], the TSL table's columns on every row.</summary>
    private static ModTableFrom ReadFrom(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, FromWords, path, @where);
        var file = FileName(element, "file", ResourceType.TwoDA, path, @where);
        var from = Text(element, "from", path);
        // "from" must be "tsl:" followed by a .2da file name, e.g. "tsl:appearance.2da".
        var separator = from.IndexOf(':');
        if (separator < 0 || from[..separator] != "tsl") throw new InvalidDataException($"{path}: {@where}: \"from\" must name the other game's file as tsl:NAME.2da, not \"{from}\".");
        var other = from[(separator + 1)..];
        if (!TryParseGameFile(other, out var source) || source.Type != ResourceType.TwoDA)
            throw new InvalidDataException($"{path}: {@where}: \"{from}\" isn't a .2da file of the other game.");
        // The "addColumns" form adds TSL's columns on every row, so no key choosing rows or
        // columns may stand beside it.
        if (element.TryGetProperty("addColumns", out _))
        {
            foreach (var word in new[] { "rows", "by", "keep", "leaveOut", "disabled", "strings", "scripts", "columns", "wins" })
                if (element.TryGetProperty(word, out _))
                    throw new InvalidDataException($"{path}: {@where}: \"addColumns\" takes no \"{word}\" (it adds the columns on every row).");
            var addedColumns = Columns(element, "addColumns", path, @where);
            if (addedColumns.Count == 0)
                throw new InvalidDataException(path + ": " + @where + ": \"addColumns\" must name at least one column.");
            return new ModTableFrom(file, source, ModFromRows.AddColumns) { Columns = addedColumns };
        }
        // Every other form needs "rows": "all", "missing" or a list.
        if (!element.TryGetProperty("rows", out var rows))
            throw new InvalidDataException(path + ": " + @where + ": \"rows\" must be \"all\", \"missing\" or a list of rows.");
        var mode = ModFromRows.Listed;
        var listed = new List<int>();
        if (rows.ValueKind == JsonValueKind.String)
        {
            var value = rows.GetString();
            mode = value switch
            {
                "all" => ModFromRows.All,
                "missing" => ModFromRows.Missing,
                _ => throw new InvalidDataException($"{path}: {@where}: \"rows\" \"{value}\" must be \"all\", \"missing\" or a list of rows.")
            };
        }
        else
        {
            // A list of rows becomes the Listed mode; ranges are allowed and the rows come back
            // sorted and distinct.
            listed = RowList(rows, path, @where, "rows");
            if (listed.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"rows\" must hold at least one row.");
        }
        var byLabel = false;
        if (element.TryGetProperty("by", out _))
        {
            // "by" only applies to "missing", choosing whether missing rows are found by index or
            // by label.
            if (mode != ModFromRows.Missing) throw new InvalidDataException(path + ": " + @where + ": \"by\" is for \"rows\": \"missing\".");
            byLabel = Text(element, "by", path) switch
            {
                "index" => false,
                "label" => true,
                var value => throw new InvalidDataException($"{path}: {@where}: \"by\" \"{value}\" must be index or label.")
            };
        }
        // Reads "keep", "leaveOut" or "disabled" as a set of rows. They apply to "all"; "leaveOut"
        // also applies to "missing" matched by index. Anything else with one of them present
        // throws.
        HashSet<int> Set(string word)
        {
            if (!element.TryGetProperty(word, out var value)) return new HashSet<int>();
            if (mode != ModFromRows.All && !(word == "leaveOut" && mode == ModFromRows.Missing && !byLabel))
                throw new InvalidDataException($"{path}: {@where}: \"{word}\" is for \"rows\": \"all\"{(word == "leaveOut" ? " or \"missing\" by index" : "")}.");
            return new HashSet<int>(RowList(value, path, @where, word));
        }
        var keep = Set("keep");
        var leaveOut = Set("leaveOut");
        var disabled = Set("disabled");
        // -1 marks no overlap, as rows are never negative. Example: keep [3] and disabled [3-5]
        // share 3, which is reported.
        var shared = keep.Intersect(leaveOut).Concat(keep.Intersect(disabled)).Concat(leaveOut.Intersect(disabled)).DefaultIfEmpty(-1).First();
        if (shared >= 0)
            throw new InvalidDataException($"{path}: {@where}: row {shared} is in two of \"keep\", \"leaveOut\" and \"disabled\".");
        var strings = Columns(element, "strings", path, @where);
        var scripts = Columns(element, "scripts", path, @where);
        var columns = Columns(element, "columns", path, @where);
        // "columns" limits a listed-row copy to those columns, and every "strings" or "scripts"
        // column must then be among them.
        if (element.TryGetProperty("columns", out _))
        {
            if (mode != ModFromRows.Listed) throw new InvalidDataException(path + ": " + @where + ": \"columns\" is for a list of \"rows\".");
            if (columns.Count == 0)
                throw new InvalidDataException(path + ": " + @where + ": \"columns\" must name at least one column.");
            // The comparison ignores case, as column names do elsewhere.
            var unknown = strings.Concat(scripts).FirstOrDefault(c => !columns.Contains(c, StringComparer.OrdinalIgnoreCase));
            if (unknown is not null)
                throw new InvalidDataException($"{path}: {@where}: \"{unknown}\" is a string or script column the edit doesn't take (\"columns\").");
        }
        var tslWins = false;
        // "wins" is only for a list of rows and says whether TSL's cells or the mods' prevail; it
        // defaults to mods.
        if (element.TryGetProperty("wins", out _))
        {
            if (mode != ModFromRows.Listed) throw new InvalidDataException(path + ": " + @where + ": \"wins\" is for a list of \"rows\".");
            tslWins = Text(element, "wins", path) switch
            {
                "mods" => false,
                "tsl" => true,
                var value => throw new InvalidDataException($"{path}: {@where}: \"wins\" \"{value}\" must be mods or tsl.")
            };
        }
        return new ModTableFrom(file, source, mode)
        {
            ByLabel = byLabel, Listed = listed, Keep = keep, LeaveOut = leaveOut, Disabled = disabled,
            Strings = strings, Scripts = scripts, Columns = columns, TslWins = tslWins,
        };
    }

    /// <summary>A { "file": NAME, "from": "tsl:NAME.mdl", "clips": [CLIP, ...] } edit (docs/installer.md): clips copied from TSL's model.</summary>
    private static ModClipsFrom ReadClipsFrom(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, ClipsFromWords, path, @where);
        var file = FileName(element, "file", ResourceType.Mdl, path, @where);
        var from = Text(element, "from", path);
        var separator = from.IndexOf(':');
        // As with table copies, the source is "tsl:" followed by a .mdl file name.
        if (separator < 0 || from[..separator] != "tsl") throw new InvalidDataException($"{path}: {@where}: \"from\" must name the other game's file as tsl:NAME.mdl, not \"{from}\".");
        var other = from[(separator + 1)..];
        if (!TryParseGameFile(other, out var source) || source.Type != ResourceType.Mdl)
            throw new InvalidDataException($"{path}: {@where}: \"{from}\" isn't a .mdl file of the other game.");
        var clips = new List<string>();
        foreach (var clip in List(element.GetProperty("clips"), path, @where, "clips"))
        {
            // A non-string clip becomes the empty name and fails; repeats are dropped without
            // regard to case.
            var name = clip.ValueKind == JsonValueKind.String ? clip.GetString()! : "";
            if (name.Length == 0) throw new InvalidDataException(path + ": " + @where + ": \"clips\" holds clip names.");
            if (!clips.Contains(name, StringComparer.OrdinalIgnoreCase)) clips.Add(name);
        }
        if (clips.Count == 0) throw new InvalidDataException(path + ": " + @where + ": \"clips\" must name at least one clip.");
        return new ModClipsFrom(file, source, clips);
    }

    /// <summary>A list of rows, each a whole number or a range of them ("258-268"): the distinct rows, in order (docs/installer.md).</summary>
    private static List<int> RowList(JsonElement element, string path, string @where, string word)
    {
        // A sorted set makes the result ascending and distinct whatever the input order.
        var found = new SortedSet<int>();
        foreach (var value in List(element, path, @where, word))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var row) && row >= 0) found.Add(row);
            else if (value.ValueKind == JsonValueKind.String && value.GetString()!.Split('-') is { Length: 2 } parts
                     && int.TryParse(parts[0], out var from) && int.TryParse(parts[1], out var to) && from >= 0 && from <= to) found.UnionWith(Enumerable.Range(from, to - from + 1));
            else throw new InvalidDataException($"{path}: {@where}: \"{word}\" holds row numbers (0 or more) or ranges such as \"258-268\".");
        }
        // The returned list is ascending and holds each row once.
        return found.ToList();
    }

    /// <summary>A list of column names: the mod's own columns, in the order given, each once.</summary>
    private static List<string> Columns(JsonElement element, string word, string path, string @where)
    {
        var columns = new List<string>();
        // An absent key gives an empty list, and callers that need at least one column check that
        // themselves.
        if (!element.TryGetProperty(word, out var listed)) return columns;
        foreach (var value in List(listed, path, @where, word))
        {
            var name = value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            if (name.Length == 0) throw new InvalidDataException($"{path}: {@where}: \"{word}\" holds column names.");
            // The first spelling of a column wins; "Label" then "label" keeps "Label" only.
            if (!columns.Contains(name, StringComparer.OrdinalIgnoreCase)) columns.Add(name);
        }
        return columns;
    }

    /// <summary>A { "file": NAME.2da, "row": N, "was"?: { COLUMN: VALUE, ... } | [{ ... }, ...], "if"?: { COLUMN: VALUE, ... }, "set": { COLUMN: VALUE, ... } }
    /// row change (docs/installer.md): "was" is the row's contents before the change, or a list of alternatives it may be one of; an absent "was"
    /// changes the row whatever it was. WasAny is the alternatives, null for the single form.</summary>
    private static ModRowChange ReadRowChange(JsonElement edit, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(edit, RowChangeWords, path, @where);
        var file = FileName(edit, "file", ResourceType.TwoDA, path, @where);
        var rowElement = edit.GetProperty("row");
        if (rowElement.ValueKind != JsonValueKind.Number || !rowElement.TryGetInt32(out var row) || row < 0)
            throw new InvalidDataException(path + ": " + @where + ": \"row\" must be a row's number, 0 or more.");
        // An array "was" is a list of alternatives; an object "was" is the single form; with no
        // "was" the row is changed whatever it holds.
        var multi = edit.TryGetProperty("was", out var wasElement) && wasElement.ValueKind == JsonValueKind.Array;
        // With alternatives, the single "was" is an empty dictionary and WasAny holds them;
        // otherwise WasAny is null.
        return new ModRowChange(file, row, multi ? new Dictionary<string, string>() : Cells(edit, "was", path, @where, required: false),
                Cells(edit, "set", path, @where, required: true))
            {
                If = edit.TryGetProperty("if", out _) ? Cells(edit, "if", path, @where, required: true) : null,
                WasAny = multi ? WasAlternatives(wasElement, path, @where) : null,
            };
    }

    /// <summary>A { "file": NAME, "list": FIELD, "add": { FIELD: VALUE, ... }, "if"?: { FIELD: VALUE, ... } } addition of an entry to a GFF file's
    /// list (docs/installer.md), made where the "if" fields match.</summary>
    private static ModEdit ReadListAdd(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, ListAddWords, path, @where);
        var file = Text(element, "file", path);
        // The target must be a GFF file by name and type.
        if (!TryParseGameFile(file, out var id) || !ResourceTypes.IsGff(id.Type))
            throw new InvalidDataException($"{path}: {@where}: \"{file}\" isn't the name of a GFF file (.utc, .uti, .dlg, ...).");
        var list = Text(element, "list", path);
        if (list.Length > 16) throw new InvalidDataException($"{path}: {@where}: \"{list}\" isn't a field's name.");
        // Unlike an entry edit's "if", this one takes only plain values, with no localized texts
        // or "has".
        IReadOnlyDictionary<string, object>? condition = element.TryGetProperty("if", out var conditionElement)
            ? Fields(element, path, @where, "if") : null;
        // The added entry's fields are plain values; the list name goes in List and the node slot
        // stays empty.
        return new ModEdit(id, "", Fields(element, path, @where, "add")) { List = list, If = condition };
    }

    /// <summary>Named fields (docs/installer.md): field name to value -- text, a number or true/false, or with locText a localized text.</summary>
    private static Dictionary<string, object> Fields(JsonElement edit, string path, string @where, string word = "set", bool locText = false)
    {
        // An absent, non-object or empty key all fail the same way.
        if (!edit.TryGetProperty(word, out var set) || set.ValueKind != JsonValueKind.Object || !set.EnumerateObject().Any())
            throw new InvalidDataException($"{path}: {@where}: \"{word}\" must name at least one field.");
        var fields = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var value in set.EnumerateObject())
            fields[value.Name] = locText && value.Value.ValueKind == JsonValueKind.Object
                ? LocText(value.Value, path, @where, value.Name, false)
                : Value(value.Value, path, @where, value.Name);
        return fields;
    }

    /// <summary>A 2DA "was" list's alternatives (docs/installer.md): each an object of the mod's own columns by their contents.</summary>
    private static List<IReadOnlyDictionary<string, string>> WasAlternatives(JsonElement list, string path, string @where)
    {
        var alternatives = new List<IReadOnlyDictionary<string, string>>();
        foreach (var value in list.EnumerateArray())
        {
            // Alternatives are numbered from 1 in errors.
            var @this = $"{@where}, \"was\" alternative {alternatives.Count + 1}";
            if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Any())
                throw new InvalidDataException(path + ": " + @this + " must name at least one column.");
            // Column names are case-insensitive, so "Label" and "label" in one alternative
            // collapse to the last one given.
            var cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in value.EnumerateObject())
                cells[cell.Name] = cell.Value.ValueKind == JsonValueKind.String ? cell.Value.GetString()! : throw new InvalidDataException($"{path}: {@this}: column \"{cell.Name}\" must be text.");
            alternatives.Add(cells);
        }
        // A "was" that is an empty array fails here.
        if (alternatives.Count <= 0) throw new InvalidDataException(path + ": " + @where + ": \"was\" must hold at least one alternative.");
        return alternatives;
    }

    /// <summary>An object of the mod's own column names to their cell texts.</summary>
    private static Dictionary<string, string> Cells(JsonElement element, string word, string path, string @where, bool required)
    {
        // Column keys ignore case, like the table columns they name.
        var cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!element.TryGetProperty(word, out var row))
        {
            // An absent optional key gives an empty dictionary; a present one must hold at least
            // one column.
            if (!required) return cells;
            throw new InvalidDataException($"{path}: {@where}: \"{word}\" must name at least one column.");
        }
        if (row.ValueKind != JsonValueKind.Object || !row.EnumerateObject().Any())
            throw new InvalidDataException($"{path}: {@where}: \"{word}\" must name at least one column.");
        foreach (var cell in row.EnumerateObject())
            cells[cell.Name] = cell.Value.ValueKind == JsonValueKind.String ? cell.Value.GetString()! : throw new InvalidDataException($"{path}: {@where}: column \"{cell.Name}\" must be text.");
        return cells;
    }

    /// <summary>A { "copy": NAME, "as": NAME, "set": { FIELD: VALUE, ... }, "properties"? } copy of a .uti, .utp or .utc (docs/installer.md "Adding items not in the base game").</summary>
    private static ModCopy ReadCopy(JsonElement element, string path, int number)
    {
        var @where = $"edit {number}";
        CheckWords(element, CopyWords, path, @where);
        var from = Text(element, "copy", path);
        // The type comes from the "copy" name's extension: .utp or .utc, else .uti, and FileName
        // then makes both "copy" and "as" that type, so a .dlg name fails as not a .uti.
        var type = from.EndsWith(".utp", StringComparison.OrdinalIgnoreCase) ? ResourceType.Utp
                 : from.EndsWith(".utc", StringComparison.OrdinalIgnoreCase) ? ResourceType.Utc : ResourceType.Uti;
        var copied = FileName(element, "copy", type, path, @where);
        var added = FileName(element, "as", type, path, @where);
        // Item properties only apply to a copied .uti.
        if (type != ResourceType.Uti && element.TryGetProperty("properties", out _))
            throw new InvalidDataException(path + ": " + @where + ": \"properties\" is for a copied item (.uti).");
        if (!element.TryGetProperty("set", out var setElement) || setElement.ValueKind != JsonValueKind.Object || !setElement.EnumerateObject().Any())
            throw new InvalidDataException(path + ": " + @where + ": \"set\" must name at least one field.");
        var fields = new Dictionary<string, object>(StringComparer.Ordinal);
        // An object value is a reference to a .2da row by label; anything else is a plain value.
        foreach (var field in setElement.EnumerateObject())
            fields[field.Name] = field.Value.ValueKind == JsonValueKind.Object
                ? RowOf(field.Value, path, @where, field.Name)
                : Value(field.Value, path, @where, field.Name);
        return new ModCopy(copied, added, fields, element.TryGetProperty("properties", out var source) ? ReadProperties(source, path, @where) : null);
    }

    /// <summary>A field's value as a .2da row (docs/installer.md): { "rowOf": NAME.2da, "label": LABEL }.</summary>
    private static ModRowOf RowOf(JsonElement element, string path, string @where, string @field)
    {
        CheckWords(element, new[] { "rowOf", "label" }, path, @where + ": \"" + @field + "\"");
        var label = Text(element, "label", path);
        // Text already refuses an empty label; this check repeats that rule with a field-specific
        // message.
        if (label.Length == 0) throw new InvalidDataException($"{path}: {@where}: \"{@field}\": \"label\" must name the row.");
        return new ModRowOf(FileName(element, "rowOf", ResourceType.TwoDA, path, @where), label);
    }

    /// <summary>An item's properties (docs/installer.md): { "from": NAME.uti, "without": [N, ...], "plus": [{ FIELD: N, ... }, ...] }.</summary>
    private static ModProperties ReadProperties(JsonElement element, string path, string @where)
    {
        var properties = Object(element, path, @where + ": \"properties\"");
        // Unknown keys are checked against the properties object that Object has just confirmed.
        CheckWords(properties, PropertyWords, path, @where);
        var without = new List<int>();
        // "without" holds property numbers as whole numbers that fit an int.
        if (properties.TryGetProperty("without", out var dropped)) foreach (var value in List(dropped, path, @where, "without"))
            without.Add(value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var propertyIndex) ? propertyIndex : throw new InvalidDataException(path + ": " + @where + ": \"without\" holds property numbers."));
        var plus = new List<IReadOnlyDictionary<string, long>>();
        if (properties.TryGetProperty("plus", out var added)) foreach (var value in List(added, path, @where, "plus"))
        {
            var recipe = new Dictionary<string, long>(StringComparer.Ordinal);
            // Each "plus" entry is an object mapping field names to whole numbers that fit a long.
            foreach (var field in Object(value, path, @where + ": a \"plus\" entry").EnumerateObject())
                recipe[field.Name] = field.Value.ValueKind == JsonValueKind.Number && field.Value.TryGetInt64(out var amount) ? amount : throw new InvalidDataException($"{path}: {@where}: \"{field.Name}\" must be a whole number.");
            plus.Add(recipe);
        }
        // "from" is required and must name a .uti file.
        return new ModProperties(FileName(properties, "from", ResourceType.Uti, path, @where), without, plus);
    }

    /// <summary>An element's items, the element being a list.</summary>
    private static JsonElement.ArrayEnumerator List(JsonElement element, string path, string @where, string word)
    {
        // The enumerator reads the live document, so callers must finish with it while the
        // JsonDocument is open.
        if (element.ValueKind != JsonValueKind.Array) throw new InvalidDataException($"{path}: {@where}: \"{word}\" must be a list.");
        return element.EnumerateArray();
    }

    /// <summary>A where/set value (docs/installer.md): text, a number or true/false.</summary>
    private static object Value(JsonElement value, string path, string @where, string @field) =>
        value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt64(out var number) ? number : value.GetDouble(),
            _ => throw new InvalidDataException($"{path}: {@where}: \"{@field}\" must be text, a number or true/false."),
        };

    /// <summary>The file's games -- K1, TSL or both -- each once.</summary>
    private static List<Pelbenia.Core.Game.GameKind> Games(JsonElement root, string path)
    {
        // "game" is required wherever this is called, and must be a non-empty array.
        if (!root.TryGetProperty("game", out var element) || element.ValueKind != JsonValueKind.Array || element.GetArrayLength() == 0)
            throw new InvalidDataException(path + ": \"game\" must be a list with K1, TSL or both.");
        var games = new List<Pelbenia.Core.Game.GameKind>();
        foreach (var value in element.EnumerateArray())
        {
            // Each item must be the exact string "K1" or "TSL"; a non-string fails with its own
            // message.
            var game = value.ValueKind == JsonValueKind.String ? value.GetString() switch
            {
                "K1" => Pelbenia.Core.Game.GameKind.K1,
                "TSL" => Pelbenia.Core.Game.GameKind.TSL,
                var word => throw new InvalidDataException(path + ": game \"" + word + "\" must be K1 or TSL."),
            } : throw new InvalidDataException(path + ": \"game\" must hold K1 or TSL.");
            // A repeated game is kept once.
            if (!games.Contains(game)) games.Add(game);
        }
        return games;
    }

    /// <summary>
    /// Callers pass Text's result, which is never null or empty, so only the three words pass and
    /// any other text throws naming it.
    /// </summary>
    private static ModSaveLevel SaveLevel(string? level, string path) =>
        level switch
        {
            "any" => ModSaveLevel.Any,
            "partial" => ModSaveLevel.Partial,
            "new-game" => ModSaveLevel.NewGame,
            _ => throw new InvalidDataException(path + ": saveLevel \"" + level + "\" must be any, partial or new-game.")
        };

    /// <summary>
    /// The whole file is read into memory, and JSON syntax errors are rewrapped with the path in
    /// front so every failure in a mod has the same exception type.
    /// </summary>
    private static JsonDocument Parse(string path)
    {
        try { return JsonDocument.Parse(File.ReadAllText(path), JsonOptions); }
        catch (JsonException ex) { throw new InvalidDataException(path + ": " + ex.Message, ex); }
    }

    /// <summary>
    /// Returns the element unchanged when it's an object, so a call can check and use it in one
    /// expression.
    /// </summary>
    private static JsonElement Object(JsonElement element, string path, string what)
        => element.ValueKind == JsonValueKind.Object ? element : throw new InvalidDataException(path + ": " + what + " must be an object.");

    /// <summary>
    /// Keys are matched case-sensitively, so "Title" fails even though "title" is known.
    /// </summary>
    private static void CheckWords(JsonElement element, string[] words, string path, string @where)
    {
        foreach (var property in element.EnumerateObject())
            if (!words.Contains(property.Name, StringComparer.Ordinal))
                throw new InvalidDataException($"{path}: {@where}: this build doesn't know \"{property.Name}\".");
    }

    /// <summary>
    /// Missing keys, non-strings and empty strings all fail with one message, so callers can rely
    /// on a non-empty result.
    /// </summary>
    private static string Text(JsonElement element, string word, string path)
    {
        if (!element.TryGetProperty(word, out var value) || value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 } text)
            throw new InvalidDataException(path + ": \"" + word + "\" must be non-empty text.");
        return text;
    }
}
