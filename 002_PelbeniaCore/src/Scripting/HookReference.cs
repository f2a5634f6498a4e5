/*
 * Builds the mod hook reference in two forms, a JSON document and a markdown page, from the same
 * sources: the patch edits, the script functions, the rule, event and dispatch points, the shared
 * enums and the behaviour table. Json streams everything through one Utf8JsonWriter, and
 * WritePoints emits each point list. Markdown fills a StringBuilder and renders each point list
 * with PointTable. Both forms share TypeName, GameTag and InputDetail, so types and enum
 * references read the same in each. Both normalise line endings to "\n", so the output does not
 * depend on the platform.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.Scripting;

/// <summary>Generates the hook reference, for the website's Mod Hooks page and mod authors.</summary>
public static class HookReference
{
    /// <summary>The reference's format version.</summary>
    public const int Format = 1;

    public const string JsonName = "hooks.json";
    public const string MarkdownName = "mod-hooks-reference.md";

    /// <summary>What gets appended to nwscript.nss: the constants, then the declarations.</summary>
    public static string NwscriptAppend =>
        string.Join('\n', PelbeniaScriptFunctions.Constants) + "\n\n" +
        string.Join('\n', PelbeniaScriptFunctions.Functions.Select(f => f.Declaration));

    /// <summary>
    /// Writes keys in a fixed order: format, edits, functions, nwscriptAppend, k1Fix, rules,
    /// events, dispatches, enums, behaviour. Points refer to enums only by id, and the enums array
    /// carries their values.
    /// </summary>
    public static string Json()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);

            w.WriteStartArray("edits");
            foreach (var edit in ModHookEdits.All)
            {
                w.WriteStartObject();
                w.WriteString("kind", edit.Key);
                w.WriteString("example", edit.Example);
                // An absent note omits the key rather than writing null.
                if (edit.Note != null) w.WriteString("note", edit.Note);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("functions");
            // The index doubles as the function's position, and Number turns it into each game's
            // function number, so the order of Functions matters.
            for (var i = 0; i < PelbeniaScriptFunctions.Functions.Count; i++)
            {
                var (comment, declaration) = PelbeniaScriptFunctions.Functions[i];
                w.WriteStartObject();
                w.WriteNumber("k1", PelbeniaScriptFunctions.Number(GameKind.K1, i));
                w.WriteNumber("tsl", PelbeniaScriptFunctions.Number(GameKind.TSL, i));
                w.WriteString("declaration", declaration);
                w.WriteString("comment", comment);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteString("nwscriptAppend", NwscriptAppend);

            // These two declarations are repeated as literals in Markdown, and both places must
            // stay identical.
            w.WriteStartObject("k1Fix");
            w.WriteNumber("function", 767);
            w.WriteString("shipped", "void SetAvailableNPCId(INT nNPC, OBJECT_ID oidNPC);");
            w.WriteString("fixed", "void SetAvailableNPCId(int nNPC, object oidNPC);");
            w.WriteEndObject();

            // Written as three separate arrays rather than HookCatalog.Points, which concatenates
            // the same lists.
            WritePoints(w, "rules", RuleNames.Points);
            WritePoints(w, "events", EventNames.Points);
            WritePoints(w, "dispatches", HookCatalog.Dispatches);

            w.WriteStartArray("enums");
            // Enums is rebuilt on every access: tabled enums first, then the ones points use
            // inline, deduplicated by Id.
            foreach (var e in HookCatalog.Enums)
            {
                w.WriteStartObject();
                w.WriteString("id", e.Id);
                w.WriteString("title", e.Title);
                w.WriteBoolean("table", e.Table);
                w.WriteBoolean("inline", e.Inline);
                w.WriteStartArray("values");
                foreach (var (value, label) in e.Values)
                {
                    w.WriteStartObject();
                    w.WriteNumber("value", value);
                    w.WriteString("label", label);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("behaviour");
            foreach (var (label, text) in HookCatalog.Behaviour)
            {
                w.WriteStartObject();
                w.WriteString("label", label);
                w.WriteString("text", text);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteEndObject();
        }
        // The indented writer may emit "\r\n" on some platforms. Replacing it and adding a final
        // newline keeps the file byte-identical everywhere.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n") + "\n";
    }

    /// <summary>
    /// "value" is written for every rule and for any point with ValueValues, so events and
    /// dispatches without values omit it. "game" and "runsAs" appear only when set. "inputs" is
    /// always present, possibly empty.
    /// </summary>
    private static void WritePoints(Utf8JsonWriter w, string name, IReadOnlyList<HookPoint> points)
    {
        w.WriteStartArray(name);
        foreach (var point in points)
        {
            w.WriteStartObject();
            w.WriteString("name", point.Name);
            w.WriteString("description", point.Description);
            if (point.Kind == HookPointKind.Rule || point.ValueValues != null)
                w.WriteString("value", TypeName(point.Value));
            if (point.ValueValues != null)
                w.WriteString("values", point.ValueValues.Id);
            if (point.Game is { } game) w.WriteString("game", GameTag(game));
            if (point.RunsAs != null) w.WriteString("runsAs", point.RunsAs);
            w.WriteStartArray("inputs");
            foreach (var input in point.Inputs)
            {
                w.WriteStartObject();
                w.WriteString("name", input.Name);
                w.WriteString("type", TypeName(input.Type));
                if (input.Note != null) w.WriteString("note", input.Note);
                if (input.Values != null) w.WriteString("values", input.Values.Id);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>The markdown for mod authors, checked in and checked against the JSON.</summary>
    public static string Markdown()
    {
        var md = new StringBuilder();
        // Appends '\n' explicitly instead of AppendLine, so the markdown never picks up "\r\n".
        void Line(string text = "") => md.Append(text).Append('\n');

        Line("# Mod hooks reference");
        Line();
        Line("Generated from the code (`dotnet run --project tools/Pelbenia.Inspect -- hooks docs`; HookReferenceTests fails when it is stale).");
        Line("The long-form spec: [installer.md](installer.md) \"Rule hooks\"; the map: [mod-hooks.md](mod-hooks.md). The website's Rule Hooks");
        Line("page renders the same data from each release's hooks.json.");
        Line();
        Line("## Patch edits");
        Line();
        Line("```jsonc");
        foreach (var edit in ModHookEdits.All)
        {
            if (edit.Note != null) Line("// " + edit.Note);
            Line(edit.Example);
        }
        Line("```");
        Line();
        Line("## Functions");
        Line();
        Line("| K1 | TSL | Declaration |");
        Line("| --- | --- | --- |");
        for (var i = 0; i < PelbeniaScriptFunctions.Functions.Count; i++)
            Line($"| {PelbeniaScriptFunctions.Number(GameKind.K1, i)} | {PelbeniaScriptFunctions.Number(GameKind.TSL, i)} | `{PelbeniaScriptFunctions.Functions[i].Declaration}` |");
        Line();
        Line("### Append to nwscript.nss");
        Line();
        Line("```c");
        Line(NwscriptAppend);
        Line("```");
        Line();
        Line("### K1 only: fix function 767 in place");
        Line();
        Line("```c");
        // Pads both declarations to the longer length plus 3 so the two "//" comments line up. The
        // first is 51 characters and the second 48, so width is 54, and they get 3 and 6 trailing
        // spaces.
        var width = Math.Max("void SetAvailableNPCId(INT nNPC, OBJECT_ID oidNPC);".Length,
            "void SetAvailableNPCId(int nNPC, object oidNPC);".Length) + 3;
        Line("void SetAvailableNPCId(INT nNPC, OBJECT_ID oidNPC);".PadRight(width) + "// as shipped");
        Line("void SetAvailableNPCId(int nNPC, object oidNPC);".PadRight(width) + "// compiles");
        Line("```");
        Line();

        // The rule column header says int, and Describe adds " (float)" to float rules.
        PointTable(md, "Rules", "Rule", "Value (int)", RuleNames.Points);
        PointTable(md, "Events", "Event", "When", EventNames.Points);
        PointTable(md, "Dispatches", "Dispatch", "When", HookCatalog.Dispatches);

        Line("## Values");
        Line();
        // Only tabled enums get a section here; the others appear inside input cells through
        // InputDetail.
        foreach (var e in HookCatalog.Enums.Where(e => e.Table))
        {
            Line("### " + e.Title);
            Line();
            var inline = e.Inline;
            // Inline enums get one value/label pair per row, others two. In TableRows a null entry
            // renders as an empty pair of cells, e.g. to fill a short last row.
            Line(inline ? "| Value | |" : "| Value | | Value | |");
            Line(inline ? "| --- | --- |" : "| --- | --- | --- | --- |");
            foreach (var row in e.TableRows)
                Line("| " + string.Join(" | ", row.Select(v =>
                    v == null ? " | " : $"{v.Value.Value} | {v.Value.Label}")) + " |");
            Line();
        }

        Line("## Behaviour");
        Line();
        Line("| | |");
        Line("| --- | --- |");
        foreach (var (label, text) in HookCatalog.Behaviour)
            Line($"| {label} | {text} |");
        return md.ToString();
    }

    private static void PointTable(StringBuilder md, string title, string nameHeader,
        string valueHeader, IReadOnlyList<HookPoint> points)
    {
        // Whether a list is a dispatch list is judged by its first point alone. An empty list gets
        // the three-column header. Dispatch tables add an OBJECT_SELF column filled from RunsAs.
        var dispatch = points.Count > 0 && points[0].Kind == HookPointKind.Dispatch;
        md.Append($"## {title}\n\n");
        md.Append(dispatch
            ? $"| {nameHeader} | {valueHeader} | OBJECT_SELF | Inputs |\n| --- | --- | --- | --- |\n"
            : $"| {nameHeader} | {valueHeader} | Inputs |\n| --- | --- | --- |\n");
        foreach (var point in points)
        {
            // A point tied to one game shows its tag after the name, e.g. "`name` K1".
            var game = point.Game is { } g ? " " + GameTag(g) : "";
            var name = $"`{point.Name}`{game}";
            // All inputs share one cell, separated by <br>. The shared feat input, for example,
            // renders as "`feat` int (-1 none)".
            var inputs = string.Join("<br>", point.Inputs.Select(i =>
                $"`{i.Name}` {TypeName(i.Type)}{InputDetail(i.Note, i.Values)}"));
            md.Append($"| {name} | {Describe(point)} |" +
                      (dispatch ? " " + point.RunsAs + " |" : "") +
                      $" {inputs} |\n");
        }
        md.Append('\n');
    }

    /// <summary>
    /// A null or unlisted game gives an empty tag.
    /// </summary>
    private static string GameTag(GameKind? game) => game switch
    {
        GameKind.K1 => "K1",
        GameKind.TSL => "TSL",
        _ => "",
    };

    /// <summary>
    /// The enum member name lowercased, so Int becomes "int".
    /// </summary>
    private static string TypeName(HookType type) => type.ToString().ToLowerInvariant();

    private static string Describe(HookPoint p) =>
        p.Description + (p.Kind == HookPointKind.Rule && p.Value == HookType.Float ? " (float)" : "") +
        InputDetail(null, p.ValueValues);

    /// <summary>
    /// Joins the note and the enum reference in that order. An inline enum contributes its
    /// InlineText, any other its Title. Note "-1 none" with a non-inline enum titled "X" gives "
    /// (-1 none; X)", and neither gives "".
    /// </summary>
    private static string InputDetail(string? note, HookEnum? values)
    {
        var parts = new List<string>();
        if (note != null) parts.Add(note);
        if (values != null) parts.Add(values.Inline ? values.InlineText : values.Title);
        return parts.Count == 0 ? "" : " (" + string.Join("; ", parts) + ")";
    }
}
