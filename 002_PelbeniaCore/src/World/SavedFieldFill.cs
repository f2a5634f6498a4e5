using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>Byte-parity finishing step for the save DELTA: the longtail GFF fields whose
///     canon value came from the source ARE (or a template the save's GFF never carried),
///     written onto the save's GIT object records. Additive and documented — the labels
///     already present on a record come from the save's own other source and are never
///     touched. Verbatim-GFF equivalence under the write layer, same contract as
///     ModuleGitMerge.</summary>
public static class SavedFieldFill
{
    public const string EncounterList = "Encounter List";
    public const string GuaranteedCountLabel = "GuaranteedCount";
    public const float MatchDistance = 1.0f;

    /// <summary>How a wanted label resolves against its objects and their templates: the
    ///     template first (K2's save-side GIT template is the authored UT* of that path),
    ///     the instance over it where the writer diverges.</summary>
    public enum Source
    {
        Template,
        InstanceOverTemplate,
    }

    /// <param name="Game">the save's own era: a wanted field applies only to objects of its
    ///     game (templates differ per era — K1 and K2 doors share resrefs)</param>
    /// <param name="Since">the first corpus save in which the label appears at all</param>
    public sealed record Field(
        string List,
        string Label,
        Source From,
        GameKind Game,
        string Since);

    public readonly record struct Result(int Fields, int Objects, int Unmatched);

    /// <summary>The wanted fields, computed off the canonical corpus: every label ABSENT
    ///     from a saved object, present in at least one saved object of its own era and
    ///     resolvable on its template.</summary>
    public static readonly Field[] Fields =
    {
        // K2 — Door List
        new("Door List", "NotBlastable", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Door List", "OpenLockDiff", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Door List", "OpenLockDiffMod", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Door List", "OwnerDemolitions", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Door List", "UseTweakColor", Source.InstanceOverTemplate, GameKind.TSL, "5ad93a7e"),
        new("Door List", "TweakColor", Source.InstanceOverTemplate, GameKind.TSL, "5ad93a7e"),
        new("Door List", "PCLevelAtSpawn", Source.Template, GameKind.TSL, "5ad93a7e"),
        // K2 — Placeable List
        new("Placeable List", "NotBlastable", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "OpenLockDiff", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "OpenLockDiffMod", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "OwnerDemolitions", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "UseTweakColor", Source.InstanceOverTemplate, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "TweakColor", Source.InstanceOverTemplate, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "PCLevelAtSpawn", Source.Template, GameKind.TSL, "5ad93a7e"),
        new("Placeable List", "OnFailToOpen", Source.Template, GameKind.TSL, "5ad93a7e"),
        // K2 — TriggerList
        new("TriggerList", "OwnerDemolitions", Source.Template, GameKind.TSL, "5ad93a7e"),
    };

    /// <summary>Fills the wanted fields across the save's GIT lists.</summary>
    /// <param name="moduleGit">the save's module GIT — supplies each object's template
    ///     resref, matched by tag + position (AreaPopulator.ModuleGitTag /
    ///     MatchDistance)</param>
    public static Result Apply(GameData data, GffStruct saved, Func<GffStruct?> moduleGit)
        => Apply(
            data.Install.Game,
            saved,
            moduleGit,
            (resRef, type) => data.TryReadGff(resRef, type)?.Root);

    /// <summary>Fills the wanted fields: a match that carries the label in the instance
    ///     record takes that value before the template is consulted.</summary>
    /// <param name="moduleGit">returns null when there is no GIT of the save's own
    ///     module — the matchable list is then empty and every object counts unmatched</param>
    /// <param name="readTemplate">resolves a template resref to its GFF root by the save's
    ///     era; null for a resref with no file</param>
    public static Result Apply(
        GameKind game,
        GffStruct saved,
        Func<GffStruct?> moduleGit,
        Func<string, ResourceType, GffStruct?> readTemplate)
    {
        int unmatched = 0, fields = 0, objects = 0;
        var templates = new Dictionary<(string Resref, ResourceType Type), GffStruct?>();
        foreach (IGrouping<string, Field> byList in Fields.Where(f => f.Game == game).GroupBy(f => f.List))
            FillList(byList.Key, byList.ToList());

        // Encounter entries of TSL saves only get their missing GuaranteedCount rows.
        if (game == GameKind.TSL)
            FillList(EncounterList, new List<Field>());

        return new Result(fields, objects, unmatched);

        void FillList(string list, List<Field> wanted)
        {
            ResourceType type = TemplateType(list);
            List<(GffStruct U, string Tag, Vector3 At)>? moduleObjects = null;

            foreach (GffStruct obj in saved.GetList(list))
            {
                bool fillCounts = list == EncounterList
                    && obj.GetList("CreatureList").Any(e => !e.Contains(GuaranteedCountLabel));
                var miss = wanted.Where(f => !obj.Contains(f.Label)).ToList();
                if (miss.Count == 0 && !fillCounts) continue;
                // The module list is built lazily and at most once per list, so a save whose
                // objects already carry every wanted label never calls moduleGit or reads a
                // template.
                moduleObjects ??= ModuleObjects(list, type);
                GffStruct? m = Match(obj, list, moduleObjects);
                // An object with no module copy within MatchDistance counts as unmatched and keeps
                // all its missing labels; nothing is guessed from the template alone.
                if (m is null) { unmatched++; continue; }   // not this area's module copy

                GffStruct? tpl = Template(m.GetString("TemplateResRef"), type);
                int before = fields;
                foreach (Field f in miss)
                {
                    // InstanceOverTemplate prefers the module instance's own value and falls back
                    // to the template; Template-sourced labels ignore the instance even when it
                    // carries the label.
                    GffField? field = (f.From == Source.InstanceOverTemplate ? m.GetField(f.Label) : null)
                        ?? tpl?.GetField(f.Label);
                    // A label neither copy carries is skipped without counting, so fields counts
                    // only labels actually written.
                    if (field is null) continue;            // neither copy carries it — not ours
                    obj.Set(f.Label, field.Type, field.Value);
                    fields++;
                }
                if (fillCounts)
                    fields += FillGuaranteedCounts(obj, m.Contains("CreatureList") ? m : tpl);
                // An object counts as filled only if at least one field or count was written;
                // matched objects that gained nothing add to neither objects nor unmatched.
                if (fields > before) objects++;
            }
        }

        List<(GffStruct U, string Tag, Vector3 At)> ModuleObjects(string list, ResourceType type)
        {
            var result = new List<(GffStruct U, string Tag, Vector3 At)>();
            foreach (GffStruct u in moduleGit()?.GetList(list) ?? new GffList())
            {
                string tag = AreaPopulator.ModuleGitTag(game, Kind(list), u, Template(u.GetString("TemplateResRef"), type));
                result.Add((u, tag, Position(u, list)));
            }
            return result;
        }

        GffStruct? Template(string resRef, ResourceType type)
        {
            // An empty TemplateResRef never reaches readTemplate and resolves to no template.
            if (resRef.Length == 0) return null;
            // Template resrefs are cached case-insensitively per resource type, so "Door01" and
            // "door01" share one read; a null result is cached too, so a missing file is only
            // looked up once.
            var key = (resRef.ToLowerInvariant(), type);
            if (!templates.TryGetValue(key, out GffStruct? t))
                templates[key] = t = readTemplate(resRef, type);
            return t;
        }

        /// <summary>Stamps each saved encounter entry's GuaranteedCount from the source
        ///     creature row, matching a saved row resref + CR first, else resref alone.
        ///     "Additive only": saved labels are never touched.</summary>
        static int FillGuaranteedCounts(GffStruct obj, GffStruct? source)
        {
            if (source is null) return 0;
            var ceL = source.GetList("CreatureList").ToList();
            int n = 0;
            foreach (GffStruct e in obj.GetList("CreatureList"))
            {
                if (e.Contains(GuaranteedCountLabel)) continue;
                string res = e.GetString("ResRef");
                float cr = e.GetFloat("CR");
                // Exact CR match is tried first so two source rows with the same resref but
                // different CR pair with the right saved rows; only then does resref alone decide.
                int j = ceL.FindIndex(c => string.Equals(c.GetString("ResRef"), res, StringComparison.OrdinalIgnoreCase) && c.GetFloat("CR") == cr);
                if (j < 0) j = ceL.FindIndex(c => string.Equals(c.GetString("ResRef"), res, StringComparison.OrdinalIgnoreCase));
                if (j < 0) continue;
                GffField? g = ceL[j].GetField(GuaranteedCountLabel);
                // Only rows that received a value are counted.
                if (g is not null) { e.Set(GuaranteedCountLabel, g.Type, g.Value); n++; }
                // Each source row is consumed once even when it has no GuaranteedCount, so
                // duplicate saved rows pair with successive source rows in order rather than all
                // taking the first.
                ceL.RemoveAt(j);
            }
            return n;
        }

        ResourceType TemplateType(string list) => list switch
        {
            "Door List" => ResourceType.Utd,
            "Placeable List" => ResourceType.Utp,
            "TriggerList" => ResourceType.Utt,
            EncounterList => ResourceType.Ute,
            _ => throw new ArgumentException($"No template type for GIT list '{list}'.", nameof(list)),
        };
    }

    /// <summary>
    /// Any list not named here, including Encounter List, maps to Encounter.
    /// </summary>
    private static GitObjectKind Kind(string list) => list switch
    {
        "Door List" => GitObjectKind.Door,
        "Placeable List" => GitObjectKind.Placeable,
        "TriggerList" => GitObjectKind.Trigger,
        _ => GitObjectKind.Encounter,
    };

    private static GffStruct? Match(GffStruct obj, string list, List<(GffStruct U, string Tag, Vector3 At)> mods)
    {
        string tag = obj.GetString("Tag");
        Vector3 at = Position(obj, list);
        GffStruct? best = null;
        // Starting the best distance at MatchDistance means a candidate must lie within 1.0 units;
        // with ties at equal distance the later module object wins because the comparison is <=.
        float bestD = MatchDistance;
        foreach ((GffStruct u, string t, Vector3 uAt) in mods)
        {
            // Tags compare case-insensitively; the module side's tag is the one
            // AreaPopulator.ModuleGitTag derived, which may come from the template rather than the
            // instance.
            if (!string.Equals(tag, t, StringComparison.OrdinalIgnoreCase)) continue;
            float d = Vector3.Distance(at, uAt);
            if (d <= bestD) { best = u; bestD = d; }
        }
        return best;
    }

    /// <summary>
    /// Doors and placeables store position as X/Y/Z, triggers and encounters as
    /// XPosition/YPosition/ZPosition; reading the wrong set gives zero-origin positions and breaks
    /// matching.
    /// </summary>
    private static Vector3 Position(GffStruct s, string list) => list is "Door List" or "Placeable List"
        ? new Vector3(s.GetFloat("X"), s.GetFloat("Y"), s.GetFloat("Z"))
        : new Vector3(s.GetFloat("XPosition"), s.GetFloat("YPosition"), s.GetFloat("ZPosition"));
}
