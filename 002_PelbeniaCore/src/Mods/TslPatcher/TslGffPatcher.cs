/*
 * Applies the GFF edits a changes.ini describes. Apply walks the files listed in [GFFList], and
 * ApplyFile checks each file's section, finds its source bytes, reads the GFF, runs the section's
 * edit lines against it and writes the result to a folder or an archive. An edit line either sets
 * an existing field by path (SetField, Walk, Parse) or builds new fields, nested to any depth
 * (AddField, Container). Numbered tokens and recorded field paths live in the shared context, so a
 * path one line records can be read by a later line of the same file. An edit error is reported
 * and skipped, while a key or value the patcher can't handle goes to context.Refuse.
 */
using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// GFFs.ini: every section names a GFF file and edits it field by field.
///
/// A field is named by a path - labels separated by backslashes, a list item by its
/// index, so "Equip_ItemList\0\EquippedRes" is a field of the first item of a
/// list. Keys starting with "!" say where the file is going; the AddField keys
/// grow the tree, and an added struct becomes a path a 2DAMEMORY key can name.
/// </summary>
internal static class TslGffPatcher
{
    /// <summary>
    /// Each file is patched on its own. An edit error stops only that file: it is reported, and the
    /// loop moves on to the next entry in the list.
    /// </summary>
    public static void Apply(TslPatchContext context)
    {
        IniSection? files = context.Ini.Section("GFFList");
        if (files == null)
            return;
        foreach (var (key, sectionName, replace) in TslPatchContext.FileKeys(files, "GFFList"))
        {
            try
            {
                ApplyFile(context, key, sectionName, replace);
            }
            catch (TslEditException e)
            {
                context.Report.Error($"[{sectionName}]: {e.Message}");
            }
            catch (TslPatchException e)
            {
                context.Refuse(e);
            }
        }
    }

    private static void ApplyFile(TslPatchContext context, string key, string sectionName, bool replace)
    {
        // The section an entry names must exist; the second argument says which list line pointed
        // at it, for the error message.
        IniSection ops = context.Section(sectionName, $"[GFFList] {key}");
        // A section without !Destination patches into the override folder. The name comes from
        // !Filename, then !SaveAs, then the section's own name.
        var destination = TslDestination.Parse(ops.Get("!Destination") ?? "override");
        string filename = ops.Get("!Filename") ?? ops.Get("!SaveAs") ?? sectionName;
        // !ReplaceFile overrides the flag from [GFFList]. Only "1", after trimming, turns
        // replacement on; any other value turns it off.
        if (ops.Get("!ReplaceFile") is { } r)
            replace = r.Trim() == "1";
        // This first pass only validates keys, so a bad "!" key, a GFFMEMORY key or a malformed
        // token line refuses the whole file before any bytes are read or written.
        foreach (var (name, _) in ops.Entries)
        {
            if (name.StartsWith('!')
                && !name.Equals("!Destination", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("!Filename", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("!SaveAs", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("!ReplaceFile", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("!SourceFile", StringComparison.OrdinalIgnoreCase))
                throw new TslPatchException($"[{sectionName}] has a key Pelbenia doesn't know: {name}");
            // "GFFMEMORY<n>" tokens aren't supported, so a mod that stores one is refused
            // rather than half-applied.
            if (name.StartsWith("GFFMEMORY", StringComparison.OrdinalIgnoreCase))
                throw new TslPatchException(
                    $"[{sectionName}] stores a token from a GFF ({name}), which Pelbenia doesn't support yet.");
            // MemoryLine is called here only so that it can throw on a malformed "2DAMEMORY" key
            // or value; its result is dropped until the second pass.
            if (name.StartsWith("2DAMEMORY", StringComparison.OrdinalIgnoreCase))
                MemoryLine(sectionName, name, ops.Get(name), false);
        }
        // Only the archive branch uses the id later. For a folder the name still has to parse, so
        // a name that isn't a resource name fails before reading.
        ResourceId id = default;
        if (destination.Archive != null)
            id = TslInstallList.ArchiveId(context, filename, destination);
        else if (!ResourceId.TryParseFileName(filename, out id))
            throw new TslEditException($"{filename} isn't a resource name");

        if (destination.Archive != null && !context.State.ArchiveExists(destination))
            throw new TslEditException($"{destination} doesn't exist, so {filename} can't be patched into it");
        byte[]? source = null;
        string from = "tslpatchdata";
        // Without replacement the copy already at the destination is edited, so earlier patches to
        // it survive. When that read gives null, the tslpatchdata copy becomes the base instead.
        if (!replace)
        {
            source = destination.Archive == null
                ? context.State.Read(destination.Folder, filename)
                : context.State.ReadFromArchive(destination, id);
            from = destination.ToString();
        }
        if (source == null)
        {
            // The tslpatchdata file is looked up by !SourceFile or the filename first, and then by
            // the section name.
            string? sourcePath = context.DataFile(ops.Get("!SourceFile") ?? filename) ?? context.DataFile(sectionName);
            source = sourcePath == null ? null : File.ReadAllBytes(sourcePath);
            from = "tslpatchdata";
        }
        if (source == null)
            throw new TslEditException($"{filename} is neither at {destination} nor in tslpatchdata");

        GffFile file;
        try
        {
            file = GffFile.Read(source);
        }
        catch (InvalidDataException e)
        {
            // A parse failure becomes an edit error. The message names where the bytes came from,
            // the destination or tslpatchdata.
            throw new TslEditException($"{filename} ({from}) isn't a GFF: {e.Message}");
        }

        // Lines run in the section's order, so a token path recorded by one line is visible to
        // every later line.
        foreach (var (name, raw) in ops.Entries)
        {
            if (name.StartsWith('!'))
                continue;
            try
            {
                // "AddField" followed by digits is an instruction; the "AddField" section it
                // points at holds the kind, label, value and destination.
                if (name.StartsWith("AddField", StringComparison.OrdinalIgnoreCase)
                    && name[8..].All(char.IsAsciiDigit))
                    AddField(context, file.Root, null, [], context.Section(raw, $"[{sectionName}] {name}"));
                // A "2DAMEMORY<n>=!FieldPath" line takes its path from the GFF it is patching,
                // so it has to reach the walk that knows that path.
                else if (MemoryLine(sectionName, name, raw, false) is { } token)
                {
                    // A "!FieldPath" line outside an AddField names the file itself, so the token
                    // gets an empty path, which Assign and ValueAtPath later refuse. The continue
                    // skips the edit count.
                    if (token.Source is not { } sourceToken)
                    {
                        context.SetFieldPath(token.Token, []);
                        continue;
                    }
                    // "2DAMEMORY5=2DAMEMORY26" writes token 26's value into the field whose path
                    // token 5 recorded earlier.
                    Assign(context, file.Root, token.Token, sourceToken);
                }
                else
                    SetField(context, file.Root, name, raw);
                // Only a line that didn't throw is counted.
                context.Report.Count("gff.edits");
            }
            catch (TslEditException e)
            {
                context.Report.Error($"{filename} at {destination} ({sectionName}) {name}: {e.Message}");
            }
            catch (TslPatchException e)
            {
                context.Refuse(e);
            }
        }

        // The file is written whether or not every line applied, because a failed line is only
        // reported.
        byte[] data = file.Write();
        if (destination.Archive == null)
            context.State.Write(destination.Folder, filename, data);
        else
            TslInstallList.Insert(context.State.Archive(destination), id, data);
        context.Report.Info($"{filename}: patched from {from} into {destination}");
        context.Report.Count("gff.files");
    }

    /// <summary>
    /// Walks "Waypoint_List\0\Tag" to the struct and label at the end.
    /// </summary>
    private static (GffStruct Struct, string Label) Walk(GffStruct root, string[] parts)
    {
        // Every part but the last must lead into a struct or a list item. For
        // "Equip_ItemList\0\EquippedRes": i=0 finds the list, ++i makes i=1, "0" parses and
        // selects item 0, and the loop ends with label "EquippedRes".
        var s = root;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var field = Field(s, parts[i]) ?? throw new TslEditException($"no field {parts[i]}");
            switch (field.Value)
            {
                case GffStruct inner:
                    s = inner;
                    break;
                // ++i runs whenever the field is a list, even if the guard fails. The next case
                // then reads the list's name from parts[i - 1], and prints "?" when the path stops
                // at the list.
                case GffList list when ++i < parts.Length
                    && int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                    && n < list.Count:
                    if (i == parts.Length - 1)
                        throw new TslEditException("the path ends at a list item, not a field");
                    s = list[n];
                    break;
                case GffList list:
                    throw new TslEditException($"list {parts[i - 1]} has no item {(i < parts.Length ? parts[i] : "?")} (it has {list.Count})");
                default:
                    throw new TslEditException($"{parts[i]} is a {field.Type}, not a struct or list");
            }
        }
        return (s, parts[^1]);
    }

    /// <summary>
    /// An exact label match is tried first; a case-insensitive scan is the fallback.
    /// </summary>
    private static GffField? Field(GffStruct s, string label)
        => s.GetField(label) ?? s.Fields.FirstOrDefault(f => f.Label.Equals(label, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both separators are accepted. Empty parts are kept here, so a doubled separator yields an
    /// empty label.
    /// </summary>
    private static string[] Split(string path) => path.Split('\\', '/');

    /// <summary>A line naming a "2DAMEMORY<n>" target token: one carrying the path of the
    /// GFF being patched ("!FieldPath"), one copying an earlier token ("2DAMEMORY26").
    /// In an AddField section the same token may hold "ListIndex" instead.</summary>
    private sealed record TokenLine(int Token, int? Source, bool ListIndex);

    /// <summary>
    /// Returns null for any key that isn't a token line, so callers can test every key.
    /// "2DAMEMORY5=!FieldPath" gives (5, null, false), and "2DAMEMORY5=2DAMEMORY26" gives (5, 26,
    /// false).
    /// </summary>
    private static TokenLine? MemoryLine(string section, string key, string? value, bool inAddField)
    {
        if (!key.StartsWith("2DAMEMORY", StringComparison.OrdinalIgnoreCase))
            return null;
        // NumberStyles.None accepts only digits. "2DAMEMORY", "2DAMEMORY-1" or "2DAMEMORY 5" is
        // refused as an unknown key.
        if (!int.TryParse(key[9..], NumberStyles.None, CultureInfo.InvariantCulture, out int token))
            throw new TslPatchException($"[{section}] has a key Pelbenia doesn't know: {key}");
        if (value.Equals("!FieldPath", StringComparison.OrdinalIgnoreCase))
            return new(token, null, false);
        // ListIndex is accepted only inside an AddField section; elsewhere it falls through to the
        // refusal below.
        if (inAddField && value.Equals("ListIndex", StringComparison.OrdinalIgnoreCase))
            return new(token, null, true);
        if (value.StartsWith("2DAMEMORY", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value[9..], NumberStyles.None, CultureInfo.InvariantCulture, out int source))
            return new(token, source, false);
        throw new TslPatchException($"[{section}] {key}={value}: a GFF section's token holds !FieldPath"
            + (inAddField ? ", ListIndex" : "") + " or another 2DAMEMORY token, which this isn't.");
    }

    /// <summary>
    /// Sets the field "target" names to the value token "source" holds. The GFF field
    /// keeps its own kind and the string is parsed into it.
    /// </summary>
    private static void Assign(TslPatchContext context, GffStruct root, int target, int source)
    {
        // A target token that never recorded a path only warns, and the file is left as it is.
        if (!context.FieldPaths.TryGetValue(target, out string[]? path))
        {
            context.Report.Warn($"2DAMEMORY{target}=2DAMEMORY{source}: 2DAMEMORY{target} holds no GFF field path, so nothing is assigned (as HoloPatcher)");
            return;
        }
        if (path.Length == 0)
            throw new TslEditException($"2DAMEMORY{target} holds the file's root, not a field");
        // The source token's value is looked up as a string, then parsed into the target field's
        // own kind, so "7" becomes a byte in a Byte field or an int in an Int field.
        string value = context.Value($"2DAMEMORY{source}");
        var (parent, label) = Walk(root, path);
        var field = Field(parent, label)
            ?? throw new TslEditException($"2DAMEMORY{target} names {string.Join('\\', path)}, which this file hasn't got");
        if (field.Type is GffFieldType.Struct or GffFieldType.List)
            throw new TslEditException($"2DAMEMORY{target} names a {field.Type}, which can't take a value");
        // field.Label is used rather than the path's label, so a case-insensitive match keeps the
        // spelling stored in the file.
        parent.Set(field.Label, field.Type, Parse(field.Type, value, label));
        context.Report.Info($"{string.Join('\\', path)} set to {value} (2DAMEMORY{target}=2DAMEMORY{source})");
    }

    /// <summary>The value a "Value=2DAMEMORY<n>" line names, when that token holds a
    /// field's path - the field is copied rather than parsed from the string.</summary>
    private static object? ValueAtPath(TslPatchContext context, GffStruct root, string raw, GffFieldType type, string label)
    {
        // Null means raw isn't a token holding a path, and the caller then parses raw as text
        // instead.
        if (context.FieldPathOf(raw) is not { } path)
            return null;
        if (path.Length == 0)
            throw new TslEditException($"{raw} holds the file's root, not a field");
        var (parent, fieldLabel) = Walk(root, path);
        var source = Field(parent, fieldLabel)
            ?? throw new TslEditException($"{raw} names {string.Join('\\', path)}, which this file hasn't got");
        // A LocString, struct or list has no single string form, so only plain values are copied.
        if (source.Type is GffFieldType.LocString or GffFieldType.Struct or GffFieldType.List
            || type is GffFieldType.LocString or GffFieldType.Struct or GffFieldType.List)
            throw new TslEditException($"{raw} names a {source.Type} field; only plain values are copied");
        // With matching kinds the value object is returned as it is. Otherwise it goes through its
        // invariant string form: a Float 1.5 copied into an Int fails long parsing, parses as a
        // double, and becomes 1.
        if (source.Type == type)
            return source.Value;
        return Parse(type, Convert.ToString(source.Value, CultureInfo.InvariantCulture) ?? "", label);
    }

    private static void SetField(TslPatchContext context, GffStruct root, string path, string rawValue)
    {
        string? sub = null;
        // "LocName(strref)" splits into path "LocName" and part "strref". The ix > 0 check leaves
        // a key that starts with "(" unsplit.
        if (path.EndsWith(')') && path.LastIndexOf('(') is > 0 and int ix)
        {
            sub = path[(ix + 1)..^1];
            path = path[..ix];
        }
        var (parent, label) = Walk(root, Split(path));
        var field = Field(parent, label) ?? throw new TslEditException($"no field {label}");

        // A copy by path is tried only for whole fields; a "(strref)" or "(langN)" part always
        // takes the resolved string.
        if (sub == null && ValueAtPath(context, root, rawValue, field.Type, label) is { } copied)
        {
            parent.Set(field.Label, field.Type, copied);
            return;
        }
        string value = context.Value(rawValue);
        if (sub != null)
        {
            // A part suffix makes sense only on a LocString; on any other kind of field it is an
            // edit error.
            if (field.Value is not LocString text)
                throw new TslEditException($"({sub}) on a {field.Type} field");
            ApplyLocPart(text, sub, value);
            return;
        }
        // The field keeps its kind, and the string is parsed into it.
        parent.Set(field.Label, field.Type, Parse(field.Type, value, label));
    }

    /// <summary>"(strref)" or "(lang17)" on a LocString's value points a key into its
    /// inside; "<#CR#>" and "<#LF#>" in a substring become real line breaks.</summary>
    private static void ApplyLocPart(LocString loc, string part, string value)
    {
        // Each call changes one piece of the LocString, the StrRef or one language's text, and
        // leaves the rest as it was.
        if (part.Equals("strref", StringComparison.OrdinalIgnoreCase))
        {
            loc.StringRef = StrRef(value);
            return;
        }
        if (part.StartsWith("lang", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(part[4..], NumberStyles.None, CultureInfo.InvariantCulture, out int lang))
        {
            // "lang17" sets Substrings[17], replacing any text already held for that key. A bare
            // "lang" fails to parse and is refused below.
            loc.Substrings[lang] = value.Replace("<#CR#>", "\r").Replace("<#LF#>", "\n");
            return;
        }
        throw new TslPatchException($"changes.ini has a LocString part Pelbenia doesn't know: ({part})");
    }

    /// <summary>A StrRef in changes.ini is a number, or a negative one for "none".</summary>
    private static uint StrRef(string value)
    {
        // NumberStyles.Integer allows a sign and surrounding whitespace. "-1" gives uint.MaxValue,
        // and "1234" gives 1234.
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
            throw new TslEditException($"'{value}' isn't a StrRef");
        return n < 0 ? uint.MaxValue : (uint)n;
    }

    private static long Integer(string value, string label)
    {
        // "42" parses directly. "3.9" fails long parsing, parses as a double, and becomes 3;
        // "-3.9" becomes -3.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
            return n;
        // A float value typed into an integer field is truncated.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return (long)d;
        throw new TslEditException($"'{value}' isn't a number ({label})");
    }

    private static float[] Floats(string value, int count, string label)
    {
        // Vectors are written as "1|2|3" and orientations as four numbers. The count must match
        // exactly, and each part is parsed invariantly.
        var parts = value.Split('|');
        if (parts.Length != count)
            throw new TslEditException($"'{value}' isn't {count} numbers joined by | ({label})");
        return parts.Select(p =>
        {
            if (!float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                throw new TslEditException($"'{p}' isn't a number ({label})");
            return f;
        }).ToArray();
    }

    /// <summary>
    /// A value in changes.ini has no kind of its own, so the GFF field's is used and
    /// the string parsed into it.
    /// </summary>
    private static object Parse(GffFieldType type, string value, string label) => type switch
    {
        GffFieldType.Byte => (byte)Integer(value, label),
        GffFieldType.Char => (sbyte)Integer(value, label),
        GffFieldType.Word => (ushort)Integer(value, label),
        GffFieldType.Short => (short)Integer(value, label),
        GffFieldType.DWord => (uint)Integer(value, label),
        GffFieldType.Int => (int)Integer(value, label),
        GffFieldType.DWord64 => (ulong)Integer(value, label),
        GffFieldType.Int64 => Integer(value, label),
        GffFieldType.Float => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
            ? f : throw new TslEditException($"'{value}' isn't a number ({label})"),
        GffFieldType.Double => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            ? d : throw new TslEditException($"'{value}' isn't a number ({label})"),
        GffFieldType.String => value.Replace("<#CR#>", "\r").Replace("<#LF#>", "\n"),
        GffFieldType.ResRef => value.Length <= 16 ? value : value[..16].TrimEnd(),
        GffFieldType.Vector => Floats(value, 3, label) is var v3 ? new Vector3(v3[0], v3[1], v3[2]) : throw new InvalidOperationException(),
        GffFieldType.Orientation => Floats(value, 4, label) is var v4 ? new Vector4(v4[0], v4[1], v4[2], v4[3]) : throw new InvalidOperationException(),
        GffFieldType.StrRef => StrRef(value),
        // A LocString set through "Value" takes only a StrRef.
        GffFieldType.LocString => new LocString { StringRef = StrRef(value) },
        // Structs, lists and voids hold no single value.
        _ => throw new TslPatchException($"changes.ini sets a {type} field ({label}), which Pelbenia doesn't support.")
    };

    /// <summary>
    /// Type names match without regard to case. "exostring" maps to String and "position" to
    /// Vector, and Struct and List are used only as containers by AddField.
    /// </summary>
    private static GffFieldType FieldType(string name) => name.ToLowerInvariant() switch
    {
        "byte" => GffFieldType.Byte,
        "char" => GffFieldType.Char,
        "word" => GffFieldType.Word,
        "short" => GffFieldType.Short,
        "dword" => GffFieldType.DWord,
        "int" => GffFieldType.Int,
        "dword64" => GffFieldType.DWord64,
        "int64" => GffFieldType.Int64,
        "float" => GffFieldType.Float,
        "double" => GffFieldType.Double,
        "exostring" => GffFieldType.String,
        "resref" => GffFieldType.ResRef,
        "exolocstring" => GffFieldType.LocString,
        "position" => GffFieldType.Vector,
        "orientation" => GffFieldType.Orientation,
        "struct" => GffFieldType.Struct,
        "list" => GffFieldType.List,
        "strref" => GffFieldType.StrRef,
        _ => throw new TslPatchException($"changes.ini adds a field of a type Pelbenia doesn't know: {name}"),
    };

    /// <summary>
    /// An added field's own keys. A key that is none of these, nor an AddField, a "lang"
    /// substring or a token line, is reported and ignored.
    /// </summary>
    private static readonly string[] AddFieldKeys =
        ["FieldType", "Label", "Path", "Value", "StrRef", "TypeId"];

    /// <summary>
    /// Adds one field described by an AddField section, then runs its token lines, then recurses
    /// into its own AddField keys with the new field as container. container and containerPath
    /// carry the parent's node and path down the recursion, so nested sections need no Path.
    /// </summary>
    private static void AddField(TslPatchContext context, GffStruct root,
        object? container, string[] containerPath, IniSection op)
    {
        foreach (var (name, raw) in op.Entries)
        {
            // MemoryLine may throw here, so a malformed token line refuses the patch even during
            // this check.
            bool handled = AddFieldKeys.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase))
                || (name.StartsWith("AddField", StringComparison.OrdinalIgnoreCase) && name[8..].All(char.IsAsciiDigit))
                || (name.StartsWith("lang", StringComparison.OrdinalIgnoreCase) && name[4..].All(char.IsAsciiDigit) && name.Length > 4)
                || MemoryLine(op.Name, name, raw, true) != null;
            // A digit-only key such as "0=Hello" is warned about, because only "lang0" sets a
            // substring.
            if (!handled)
                context.Report.Warn($"[{op.Name}] {name}: a key an added field doesn't take, ignored as HoloPatcher ignores it" +
                    (name.All(char.IsAsciiDigit) ? $" (a LocString's substring is lang{name}, so the field gets no text)" : ""));
        }
        // An explicit Path, read from the root, overrides the container passed down from a parent
        // section.
        string? path = op.Get("Path");
        if (path != null)
        {
            container = Container(root, path);
            // Empty parts are dropped, so "List\" and "List" record the same path.
            containerPath = [.. Split(path).Where(p => p.Length > 0)];
        }
        // A top-level section with no Path adds to the root struct.
        container ??= root;
        var type = FieldType(op.Get("FieldType") ?? throw new TslEditException($"[{op.Name}] has no FieldType"));
        // The label defaults to empty: a list item needs none, but a struct field is refused
        // without one.
        string label = op.Get("Label") ?? "";

        object value;
        int? listIndex = null;
        // A list takes only structs, and the new struct goes at the end.
        if (container is GffList list)
        {
            if (type != GffFieldType.Struct)
                throw new TslEditException($"[{op.Name}] adds a {type} to a list");
            string id = op.Get("TypeId") ?? "0";
            uint typeId;
            // TypeId "ListIndex" uses the count before the add, which is the new item's index: a
            // list of 3 gives type id 3 at index 3.
            if (id.Equals("ListIndex", StringComparison.OrdinalIgnoreCase))
                typeId = (uint)list.Count;
            else if (!uint.TryParse(context.Value(id), NumberStyles.None, CultureInfo.InvariantCulture, out typeId))
                throw new TslEditException($"[{op.Name}] TypeId '{id}' isn't a number");
            var added = new GffStruct(typeId);
            list.Add(added);
            value = added;
            // A ListIndex token takes the added struct's index in the list.
            listIndex = list.Count - 1;
            // The recorded path ends in the item's index, such as "Equip_ItemList\3".
            containerPath = [.. containerPath, listIndex.Value.ToString(CultureInfo.InvariantCulture)];
        }
        else
        {
            var s = (GffStruct)container;
            if (label.Length == 0)
                throw new TslEditException($"[{op.Name}] adds a field with no Label to a struct");
            containerPath = [.. containerPath, label];
            // The lookup is exact, with no case-insensitive fallback.
            var existing = s.GetField(label);
            switch (type)
            {
                case GffFieldType.Struct:
                    // An existing struct or list under the label is reused rather than replaced,
                    // so its fields are kept and nested sections add to it.
                    if (existing?.Value is GffStruct existingStruct)
                    {
                        value = existingStruct;
                        break;
                    }
                    string structId = op.Get("TypeId") ?? "0";
                    if (!uint.TryParse(context.Value(structId), NumberStyles.None, CultureInfo.InvariantCulture, out uint structTypeId))
                        throw new TslEditException($"[{op.Name}] TypeId '{structId}' isn't a number");
                    value = new GffStruct(structTypeId);
                    s.Set(label, type, value);
                    break;
                case GffFieldType.List:
                    if (existing?.Value is GffList existingList)
                    {
                        value = existingList;
                        break;
                    }
                    value = new GffList();
                    s.Set(label, type, value);
                    break;
                case GffFieldType.LocString:
                    // A LocString is always built new, replacing any field of that label.
                    var loc = new LocString();
                    // StrRef goes first, then the "lang" keys.
                    if (op.Get("StrRef") is { } strRef)
                        loc.StringRef = StrRef(context.Value(strRef));
                    // Lang keys apply in the section's order, so a later key for the same language
                    // overwrites an earlier one.
                    foreach (var (name, raw) in op.Entries)
                        if (name.StartsWith("lang", StringComparison.OrdinalIgnoreCase))
                            ApplyLocPart(loc, name, context.Value(raw));
                    s.Set(label, type, loc);
                    value = loc;
                    break;
                default:
                    // A missing Value parses as an empty string.
                    string valueRaw = op.Get("Value") ?? "";
                    // A value copied from another field by path is tried before the string is parsed.
                    value = ValueAtPath(context, root, valueRaw, type, label) ?? Parse(type, context.Value(valueRaw), label);
                    s.Set(label, type, value);
                    break;
            }
        }

        // Token lines run once the field is in place, so the path they record is complete.
        foreach (var (name, raw) in op.Entries)
            if (MemoryLine(op.Name, name, raw, true) is { } token)
            {
                // A ListIndex token stores the new item's index as the token's value, not as a
                // path.
                if (token.ListIndex)
                {
                    if (listIndex is { } at)
                        context.SetMemory(token.Token, at.ToString(CultureInfo.InvariantCulture));
                    else
                        context.Report.Warn($"[{op.Name}] {name}={raw}: the section adds no struct to a list, " +
                            $"so the token is left as it was (as HoloPatcher leaves it)");
                }
                else if (token.Source is not { } source)
                    context.SetFieldPath(token.Token, containerPath);
                else
                    Assign(context, root, token.Token, source);
            }
        // Nested sections run after the token lines, so their recorded paths extend this field's
        // path.
        foreach (var (name, raw) in op.Entries)
            if (name.StartsWith("AddField", StringComparison.OrdinalIgnoreCase))
            {
                // Only a struct or list can take nested fields; an Int or a LocString with an
                // AddField key is an edit error.
                if (value is not (GffStruct or GffList))
                    throw new TslEditException($"[{op.Name}] adds fields into a {type}");
                AddField(context, root, value, containerPath,
                    context.Section(raw, $"[{op.Name}] {name}"));
            }
    }

    /// <summary>A struct or list named by a path.</summary>
    private static object Container(GffStruct root, string path)
    {
        // The walk starts at the root, and each part steps from a struct into a field or from a
        // list into an item.
        object node = root;
        foreach (var part in Split(path).Where(p => p.Length > 0))
        {
            switch (node)
            {
                // Unlike Walk, a path may end at a list. "Equip_ItemList" returns the list itself,
                // so AddField appends a struct to it.
                case GffStruct s:
                    var field = Field(s, part) ?? throw new TslEditException($"no field {part} on the path {path}");
                    node = field.Value switch
                    {
                        GffStruct inner => inner,
                        GffList list => list,
                        _ => throw new TslEditException($"{part} on the path {path} is not a struct or list")
                    };
                    break;
                case GffList list:
                    // Only plain digits are accepted, and an index at or past the count fails.
                    // Example: item "3" of a three-item list.
                    if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n >= list.Count)
                        throw new TslEditException($"list on the path {path} has no item {part} (it has {list.Count})");
                    node = list[n];
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }
        return node;
    }
}
