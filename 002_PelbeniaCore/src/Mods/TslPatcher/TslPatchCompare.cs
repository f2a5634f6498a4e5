/*
 * Compares three copies of a game folder (vanilla, the reference made by a real patcher run, and
 * Pelbenia's) and collects every difference into one TslCompareResult. Compare walks the reference
 * files and drops those still equal to vanilla. For each remaining file it either notes that
 * Pelbenia lacks it, counts it identical, or passes both byte arrays to CompareData, which picks a
 * format from the signature and calls the matching comparer. CompareErf feeds each differing
 * archive entry back into CompareData, so nested resources are compared the same way. A second
 * pass then reports files only Pelbenia changed.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Compares the install Pelbenia makes by running a mod's TSLPatchData, against the install of the same game
/// after a real TSLPatcher run. The real run is the reference and it can be either game: patch a K1 install and
/// run K1TSLPatcher, or patch a TSL install and run TSLPatcher; the first argument is the install that run
/// changed. The vanilla install says which files Pelbenia touched; where both installs changed a file, the parser
/// for its type says what differs, so an engine decision like a column order or a field order is named instead
/// of showing up as a byte.
/// </summary>
public static class TslPatchCompare
{
    /// <param name="referenceGame">The game folder after a real TSLPatcher run over a fresh vanilla copy.
    /// Either game: point it at the K1 install for a K1 mod and at TSL's for a TSL one.</param>
    /// <param name="vanillaInstall">The game before either patch. Needed to know which files patching changed.</param>
    /// <param name="pelbeniaGame">The same install after Pelbenia's run, on a fresh vanilla copy.</param>
    public static TslCompareResult Compare(string referenceGame, string vanillaInstall, string pelbeniaGame)
    {
        // Both passes below fill the result in place; the class itself keeps no state between
        // calls.
        TslCompareResult result = new();

        // Each map goes from a path relative to its root to the full path, with keys compared
        // case-insensitively, so the same relative path finds its counterpart in the other
        // installs even when the letter case differs.
        Dictionary<string, string> vanilla = FilesUnder(vanillaInstall);
        Dictionary<string, string> reference = FilesUnder(referenceGame);
        Dictionary<string, string> pelbenia = FilesUnder(pelbeniaGame);
        HashSet<string> touchedByReference = new(StringComparer.OrdinalIgnoreCase);

        // Sorting by path makes the differences come out in a stable alphabetical order rather
        // than in whatever order directory enumeration returned.
        foreach ((string file, string referenceFile) in reference.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A file the reference left equal to vanilla is skipped here even if Pelbenia changed
            // it; the second pass reports that case as "the reference left it vanilla". When
            // vanilla lacks the file, vanillaFile stays null, which the message below relies on.
            if (vanilla.TryGetValue(file, out string? vanillaFile) && SameFile(referenceFile, vanillaFile))
            {
                continue;
            }

            // This records every file the reference changed, so the Pelbenia pass below does not
            // report it a second time.
            touchedByReference.Add(file);
            result.ReferenceChanged++;

            // Pelbenia lacks a file the reference produced. No content can be compared, so only its
            // presence is reported.
            if (!pelbenia.TryGetValue(file, out string? pelbeniaFile))
            {
                result.Differences.Add(new("file.only-reference", file,
                    vanillaFile is null ? "added by the reference" : "changed by the reference"));
                continue;
            }

            // Both files are read whole into memory, and every comparer works on these byte
            // arrays.
            byte[] a = File.ReadAllBytes(referenceFile);
            byte[] b = File.ReadAllBytes(pelbeniaFile);
            // Byte-identical output counts as a match and needs no parsing.
            if (a.AsSpan().SequenceEqual(b))
            {
                result.Identical++;
                continue;
            }

            List<TslCompareDifference> found = [];
            // Backslashes become forward slashes so the reported name uses the same separator
            // CompareErf puts between an archive and its entries, as in modules/x.mod/y.utc.
            CompareData(file.Replace('\\', '/'), a, b, found);
            // After CompareData returns, found holds at least one entry: a kind mismatch, an
            // unreadable file, a byte difference, a format difference or a format's .layout
            // fallback. A file counts as layout-only only when every entry is a layout cause, such
            // as an ERF whose sole change is its build date; one content difference anywhere, even
            // in a nested entry, keeps it out.
            if (found.All(d => d.Cause.EndsWith(".layout", StringComparison.Ordinal)))
            {
                result.LayoutOnly++;
            }

            result.Differences.AddRange(found);
        }

        // This pass finds files Pelbenia changed that the reference did not touch. Files the
        // reference changed were already handled in the first loop.
        foreach ((string file, string pelbeniaFile) in pelbenia.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Files seen in the first pass were reported or counted there, whatever Pelbenia did
            // with them.
            if (touchedByReference.Contains(file))
            {
                continue;
            }

            // A file Pelbenia left equal to vanilla needs no report.
            if (vanilla.TryGetValue(file, out string? vanillaPelbenia) && SameFile(pelbeniaFile, vanillaPelbenia))
            {
                continue;
            }

            // The cause says why the reference has no changed counterpart: it kept the file
            // vanilla, it lacks a file vanilla has, or the file exists nowhere but in Pelbenia's
            // copy.
            string cause = reference.ContainsKey(file) ? "the reference left it vanilla"
                : vanilla.ContainsKey(file) ? "not in the reference copy"
                : "the reference has no such file";
            result.Differences.Add(new("file.only-pelbenia", file, cause));
        }

        return result;
    }

    /// <summary>
    /// Lists every file under root, recursing into all subdirectories, keyed by its path relative
    /// to root. A missing root gives an empty map rather than an error, so a missing vanilla folder
    /// makes Compare treat every reference file as added by the reference and report every Pelbenia
    /// file the reference lacks.
    /// </summary>
    private static Dictionary<string, string> FilesUnder(string root)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(root))
        {
            return map;
        }

        foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // On a case-sensitive file system, two files whose paths differ only in case share one
            // key, and the one enumerated last replaces the other.
            map[Path.GetRelativePath(root, path)] = path;
        }

        return map;
    }

    /// <summary>
    /// Decides whether two files hold the same bytes, cheapest test first. Unequal lengths mean
    /// different. Equal lengths with equal last-write times are taken as the same without opening
    /// either file. Only otherwise are both hashed with SHA-256 and the digests compared.
    /// </summary>
    private static bool SameFile(string a, string b)
    {
        FileInfo fa = new(a), fb = new(b);
        if (fa.Length != fb.Length)
        {
            return false;
        }

        if (fa.LastWriteTimeUtc == fb.LastWriteTimeUtc)
        {
            return true;
        }

        using FileStream sa = fa.OpenRead(), sb = fb.OpenRead();
        return SHA256.HashData(sa).AsSpan().SequenceEqual(SHA256.HashData(sb));
    }

    /// <summary>
    /// These are the format families KindOf can recognise; Bytes covers anything with no parser
    /// here, which CompareData reports only by size.
    /// </summary>
    private enum Kind { Bytes, TwoDA, Gff, Erf, Tlk, Ssf }

    private static Kind KindOf(byte[] data)
    {
        // Eight bytes is the length of the signature read below, so anything shorter is compared
        // as raw bytes.
        if (data.Length < 8)
        {
            return Kind.Bytes;
        }

        // The signature is a four-byte type followed by a four-byte version, read as ASCII.
        string signature = Encoding.ASCII.GetString(data, 0, 8);
        // The prefix match accepts both the text and the binary 2DA version strings; CompareTwoDA
        // reports which one each side uses.
        if (signature.StartsWith("2DA V2", StringComparison.Ordinal)) return Kind.TwoDA;
        if (signature == "TLK V3.0") return Kind.Tlk;
        if (signature == "SSF V1.1") return Kind.Ssf;
        // The type must be one of the four archive tags and the version V1.0; any other type with
        // V1.0 falls through to Bytes.
        if ((signature.EndsWith("V1.0", StringComparison.Ordinal) && signature[..4] is "ERF " or "MOD " or "SAV " or "HAK "))
        {
            return Kind.Erf;
        }

        // Any type tag with version V3.2 is taken as GFF, provided the data is at least 56 bytes,
        // the size of a GFF header; shorter data is compared as bytes.
        if (signature.EndsWith("V3.2", StringComparison.Ordinal) && data.Length >= 56)
        {
            return Kind.Gff;
        }

        return Kind.Bytes;
    }

    /// <summary>
    /// Compares two resources of the same name and appends what it finds to found. Compare calls it
    /// for loose files and CompareErf calls it for each archive entry whose bytes differ, so a
    /// nested archive is compared recursively.
    /// </summary>
    private static void CompareData(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        Kind ka = KindOf(a), kb = KindOf(b);
        // Different formats cannot be compared field by field, so one file.kind entry is all that
        // is reported, for example a GFF on one side and raw bytes on the other.
        if (ka != kb)
        {
            found.Add(new("file.kind", file, $"reference {ka}, Pelbenia {kb}"));
            return;
        }

        // Only InvalidDataException from the parsers is caught and turned into file.unreadable;
        // any other exception reaches the caller and ends the whole comparison.
        try
        {
            switch (ka)
            {
                case Kind.TwoDA: CompareTwoDA(file, a, b, found); break;
                case Kind.Gff: CompareGff(file, a, b, found); break;
                case Kind.Erf: CompareErf(file, a, b, found); break;
                case Kind.Tlk: CompareTlk(file, a, b, found); break;
                case Kind.Ssf: CompareSsf(file, a, b, found); break;
                default: found.Add(new("bytes", file, $"{a.Length} bytes against Pelbenia's {b.Length}")); break;
            }
        }
        catch (InvalidDataException ex)
        {
            found.Add(new("file.unreadable", file, ex.Message));
        }
    }

    /// <summary>
    /// Compares two 2DA tables by storage format, columns, row count, row labels and cells; both
    /// are parsed with GameKind.K1 whichever game the install is.
    /// </summary>
    private static void CompareTwoDA(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        TwoDATable ta = TwoDATable.Read(a, GameKind.K1), tb = TwoDATable.Read(b, GameKind.K1);
        // The count taken before comparing tells, at the end, whether this table added any
        // difference.
        int before = found.Count;

        if (ta.IsBinary != tb.IsBinary)
        {
            found.Add(new("2da.format", file, "reference " + (ta.IsBinary ? "binary" : "text")
                + ", Pelbenia " + (tb.IsBinary ? "binary" : "text")));
        }

        if (!ta.Columns.SequenceEqual(tb.Columns, StringComparer.Ordinal))
        {
            // Readers here index columns by name, so only the order is at stake; a missing column is the
            // real problem.
            bool sameColumns = ta.Columns.Order(StringComparer.OrdinalIgnoreCase)
                .SequenceEqual(tb.Columns.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            // Sorting both column lists case-insensitively separates a pure reorder from added or
            // removed columns. Reference [label name cost] against Pelbenia [label cost name]
            // gives 2da.column-order, while Pelbenia [label name] gives 2da.columns. Columns that
            // differ only in letter case also count as column-order.
            found.Add(new(sameColumns ? "2da.column-order" : "2da.columns", file,
                $"reference [{string.Join(' ', ta.Columns)}], Pelbenia [{string.Join(' ', tb.Columns)}]"));
        }

        if (ta.RowCount != tb.RowCount)
        {
            found.Add(new("2da.rows", file, $"reference {ta.RowCount} rows, Pelbenia {tb.RowCount}"));
        }

        // Rows are paired by position, not by label, so only rows both tables have are compared. A
        // row inserted in the middle shows up as cell differences on every row after it, and extra
        // rows appear only in the count above.
        int shared = Math.Min(ta.RowCount, tb.RowCount);
        for (int row = 0; row < shared; row++)
        {
            if (!string.Equals(ta.RowLabels[row], tb.RowLabels[row], StringComparison.Ordinal))
            {
                found.Add(new("2da.label", file, $"row {row}: reference '{ta.RowLabels[row]}', Pelbenia '{tb.RowLabels[row]}'"));
            }

            // Cells are compared by column name, so a column reorder does not make every cell
            // differ. Columns only Pelbenia's table has get no cell comparison here, since the
            // column difference above already names them.
            foreach (string column in ta.Columns)
            {
                int ib = tb.ColumnIndex(column);
                // A negative index means Pelbenia's table lacks this column.
                if (ib < 0)
                {
                    continue;
                }

                string? va = ta.GetString(row, ta.ColumnIndex(column));
                string? vb = tb.GetString(row, ib);
                // A null cell and an empty string count as the same value.
                if (!string.Equals(va ?? "", vb ?? "", StringComparison.Ordinal))
                {
                    found.Add(new("2da.cell", file, $"row {row} ({ta.RowLabels[row]}) {column}: reference '{va}', Pelbenia '{vb}'"));
                }
            }
        }

        // Nothing differed in content, yet the bytes did, so the difference lies only in how the
        // table was written; the .layout suffix lets Compare count the file as layout-only.
        if (found.Count == before)
        {
            found.Add(new("2da.layout", file, "same cells, different bytes"));
        }
    }

    private static void CompareGff(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        GffFile ga = GffFile.Read(a), gb = GffFile.Read(b);
        int before = found.Count;

        if (ga.FileType != gb.FileType)
        {
            found.Add(new("gff.filetype", file, $"reference '{ga.FileType}', Pelbenia '{gb.FileType}'"));
        }

        // The walk starts with an empty path, which CompareStruct shows as (root) and extends with
        // each field label.
        CompareStruct(file, "", ga.Root, gb.Root, found);
        // As with 2DA, equal fields with unequal bytes become gff.layout.
        if (found.Count == before)
        {
            found.Add(new("gff.layout", file, "same fields, different bytes"));
        }
    }

    /// <summary>
    /// Compares two structs in four steps: struct ids, each field by label in both directions, how
    /// often each shared label occurs, and the order of shared labels. Nested structs and lists
    /// recurse through CompareValue, and paths join labels and list indices with backslashes, for
    /// example ItemList\2\Tag.
    /// </summary>
    private static void CompareStruct(string file, string path, GffStruct a, GffStruct b, List<TslCompareDifference> found)
    {
        string where = path.Length == 0 ? "(root)" : path;
        if (a.StructType != b.StructType)
        {
            found.Add(new("gff.struct-id", file, $"{where}: reference {a.StructType}, Pelbenia {b.StructType}"));
        }

        // Labels are kept in field order, duplicates included, for the count and order checks at
        // the end.
        List<string> labelsA = a.Fields.Select(f => f.Label).ToList();
        List<string> labelsB = b.Fields.Select(f => f.Label).ToList();

        foreach (GffField field in a.Fields)
        {
            // A field is paired with whatever GetField returns for its label, so its position
            // plays no part here.
            GffField? other = b.GetField(field.Label);
            string name = path.Length == 0 ? field.Label : path + "\\" + field.Label;
            if (other is null)
            {
                found.Add(new("gff.only-reference", file, $"{name} ({field.Type}) = {Show(field.Value)}"));
                continue;
            }

            // CompareValue casts both values by one type, so a type mismatch is reported with both
            // values and the value comparison is skipped.
            if (field.Type != other.Type)
            {
                found.Add(new("gff.field-type", file, $"{name}: reference {field.Type} {Show(field.Value)}, Pelbenia {other.Type} {Show(other.Value)}"));
                continue;
            }

            CompareValue(file, name, field.Type, field.Value, other.Value, found);
        }

        foreach (GffField field in b.Fields)
        {
            // Labels only Pelbenia's struct has are reported with their type and value.
            if (a.GetField(field.Label) is null)
            {
                found.Add(new("gff.only-pelbenia", file, $"{(path.Length == 0 ? field.Label : path + "\\" + field.Label)} ({field.Type}) = {Show(field.Value)}"));
            }
        }

        // A label both sides have must always appear the same number of times. One that appears more often on
        // Pelbenia's side has had a field appended, even when the writer put the first one where the reference did,
        // because the layout order then holds on the prefix and nothing else catches it.
        Dictionary<string, int> countsA = labelsA.GroupBy(l => l, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal),
            countsB = labelsB.GroupBy(l => l, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Only labels both sides have are checked here; the loops above already reported any label
        // missing on one side.
        foreach ((string label, int countA) in countsA)
        {
            if (countsB.TryGetValue(label, out int countB) && countB != countA)
            {
                // The values gathered come from every field carrying this label in both structs,
                // matched by ordinal label equality like the grouping.
                List<object?> values = a.Fields.Concat(b.Fields)
                    .Where(f => f.Label == label)
                    .Select(f => f.Value)
                    .ToList();
                // Struct, list, localized-string and binary values are not compared by value here,
                // so any of them makes the case count as different values. For example, Tag once
                // in the reference and twice in Pelbenia's, all "foo", gives gff.duplicate-label.
                bool sameValues = values.All(v => v is not (GffStruct or GffList or LocString or byte[]) && v!.Equals(values[0]));
                found.Add(new(sameValues ? "gff.duplicate-label" : "gff.duplicate-label-value", file,
                    $"{where}: {label} given {countA} times in the reference, {countB} in Pelbenia's{(sameValues ? ", all the same value" : ", with different values")}"));
            }
        }

        // Order, over the labels the two structs share. A difference here but not above is a reordering that
        // changed no counts, and the counts check cannot see one.
        HashSet<string> shared = new(labelsA.Intersect(labelsB));
        // Distinct keeps each label at its first position, so duplicates do not shift the order.
        // Both lists hold the same set of shared labels and so have the same length.
        List<string> keptA = labelsA.Where(shared.Contains).Distinct().ToList(),
            keptB = labelsB.Where(shared.Contains).Distinct().ToList();
        // For example, reference x,y,z against Pelbenia x,z,y gives 1: the first field where the
        // order differs.
        int firstDifference = keptA.Zip(keptB).TakeWhile(p => p.First == p.Second).Count();
        // Reaching the end of keptA means the shared labels appear in the same order. The .layout
        // suffix lets a pure reordering count as layout-only, and the message shows up to four
        // labels from the point where the orders part.
        if (firstDifference < keptA.Count)
        {
            found.Add(new("gff.field-order.layout", file, $"{where}: from field {firstDifference}, reference {string.Join(',', keptA.Skip(firstDifference).Take(4))}..., Pelbenia {string.Join(',', keptB.Skip(firstDifference).Take(4))}..."));
        }
    }

    /// <summary>
    /// Compares two field values already known to share a type. It recurses into structs and lists
    /// and gives special handling to the types whose plain Equals would mislead.
    /// </summary>
    private static void CompareValue(string file, string path, GffFieldType type, object? a, object? b, List<TslCompareDifference> found)
    {
        switch (type)
        {
            case GffFieldType.Struct:
                CompareStruct(file, path, (GffStruct)a!, (GffStruct)b!, found);
                break;
            case GffFieldType.List:
                GffList la = (GffList)a!, lb = (GffList)b!;
                // Items are paired by index, so only the shorter list's length is walked and extra
                // items show only in the count; each item's path adds its index, as in ItemList\0.
                if (la.Count != lb.Count)
                {
                    found.Add(new("gff.list-count", file, $"{path}: reference {la.Count} items, Pelbenia {lb.Count}"));
                }

                for (int i = 0; i < Math.Min(la.Count, lb.Count); i++)
                {
                    CompareStruct(file, $"{path}\\{i}", la[i], lb[i], found);
                }

                break;
            case GffFieldType.LocString:
                LocString sa = (LocString)a!, sb = (LocString)b!;
                // A localized string differs when its string reference differs or any language's
                // text differs; substrings are matched by language id in both directions.
                if (sa.StringRef != sb.StringRef)
                {
                    found.Add(new("gff.locstring-strref", file, $"{path}: reference {(int)sa.StringRef}, Pelbenia {(int)sb.StringRef}"));
                }

                foreach ((int id, string text) in sa.Substrings)
                {
                    if (!sb.Substrings.TryGetValue(id, out string? other))
                    {
                        found.Add(new("gff.locstring-substring", file, $"{path} lang{id}: only the reference has \"{Clip(text)}\""));
                    }
                    else if (other != text)
                    {
                        found.Add(new("gff.locstring-substring", file, $"{path} lang{id}: reference \"{Clip(text)}\", Pelbenia \"{Clip(other)}\""));
                    }
                }
                foreach ((int id, string text) in sb.Substrings)
                {
                    if (!sa.Substrings.ContainsKey(id))
                    {
                        found.Add(new("gff.locstring-substring", file, $"{path} lang{id}: only Pelbenia has \"{Clip(text)}\""));
                    }
                }
                break;
            case GffFieldType.Binary:
                // Binary data is reported only as differing, without its bytes.
                if (!((byte[])a!).AsSpan().SequenceEqual((byte[])b!))
                {
                    found.Add(new("gff.value", file, path + ": binary data differs"));
                }
                break;
            case GffFieldType.Float:
                // Bit compare: NaN != NaN, and -0.0f == 0.0f would both lie about a float field.
                if (BitConverter.SingleToInt32Bits((float)a!) != BitConverter.SingleToInt32Bits((float)b!))
                {
                    found.Add(new("gff.value", file, $"{path}: reference {Show(a)}, Pelbenia {Show(b)}"));
                }
                break;
            case GffFieldType.Double:
                // Doubles get the same bitwise test as floats.
                if (BitConverter.DoubleToInt64Bits((double)a!) != BitConverter.DoubleToInt64Bits((double)b!))
                {
                    found.Add(new("gff.value", file, $"{path}: reference {Show(a)}, Pelbenia {Show(b)}"));
                }
                break;
            default:
                // Equals on a boxed number or string compares the value, not the box, so boxing
                // alone does not make two fields differ.
                if (!a!.Equals(b))
                {
                    found.Add(new("gff.value", file, $"{path} ({type}): reference {Show(a)}, Pelbenia {Show(b)}"));
                }
                break;
        }
    }

    /// <summary>
    /// Formats a value for a difference message. Strings are quoted and clipped, and floats and
    /// doubles use the round-trip format with the invariant culture, so the exact value prints the
    /// same on every locale. Compound values are summarised by counts instead of contents.
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "<null>",
        string s => "\"" + Clip(s) + "\"",
        float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        Vector3 v => $"{v.X}|{v.Y}|{v.Z}",
        Vector4 v => $"{v.X}|{v.Y}|{v.Z}|{v.W}",
        LocString l => $"strref {(int)l.StringRef}, {l.Substrings.Count} substrings",
        GffList l => $"list of {l.Count}",
        GffStruct s => $"struct {s.StructType} ({s.Fields.Count} fields)",
        byte[] b => b.Length + " bytes",
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Keeps a message on one line: text over 60 characters is cut to its first 60 plus "...", then
    /// carriage returns and line feeds become the escapes \r and \n. Escaping comes after the cut,
    /// so a long string with one newline in its first 60 characters shows as 61 characters plus the
    /// ellipsis.
    /// </summary>
    private static string Clip(string s)
    {
        string shown = s.Length > 60 ? s[..60] + "..." : s;
        return shown.Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// The header of an ERF or a module: its type, build date, description and localized strings.
    /// </summary>
    private sealed record ErfHeader(string FileType, uint BuildYear, uint BuildDay, uint DescriptionStrRef,
        List<ErfLocString> LocalizedStrings)
    {
        /// <summary>
        /// Reads the header fields at fixed little-endian offsets: the localized string count at 8,
        /// their start at 20, build year at 32, build day at 36 and description string reference at
        /// 40. Each localized string is a language id and a byte length, followed by that many
        /// bytes of text, which are decoded with KotorEncoding.Default and stripped of trailing
        /// NULs. Bounds failures throw InvalidDataException, which CompareData reports as
        /// file.unreadable.
        /// </summary>
        public static ErfHeader Read(byte[] d)
        {
            uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
            // 160 bytes is the fixed ERF header size, which covers every offset U reads below.
            if (d.Length < 160)
            {
                throw new InvalidDataException("ERF header is truncated.");
            }

            uint stringCount = U(8);
            uint offset = U(20);
            List<ErfLocString> localized = [];
            // The position is a long so that adding a 32-bit length cannot overflow before the
            // bounds checks compare it with the data length. For example, two strings at offset
            // 160 with lengths 5 and 3 occupy bytes 160 to 172 and 173 to 183, leaving the
            // position at 184.
            long position = offset;
            for (int i = 0; i < stringCount; i++)
            {
                if (position + 8 > d.Length)
                {
                    throw new InvalidDataException("ERF localized strings run past the end.");
                }

                uint language = U((int)position), length = U((int)position + 4);
                if (position + 8 + length > d.Length)
                {
                    throw new InvalidDataException("ERF localized string runs past the end.");
                }

                localized.Add(new(language, KotorEncoding.Default.GetString(d, (int)position + 8, (int)length).TrimEnd('\0')));
                position += 8 + length;
            }

            // FileType is the first four bytes as ASCII, trailing space included, as in "MOD ".
            return new(Encoding.ASCII.GetString(d, 0, 4), U(32), U(36), U(40), localized);
        }
    }

    /// <summary>
    /// The record's value equality is what lets CompareErf compare two header string lists with
    /// SequenceEqual.
    /// </summary>
    private sealed record ErfLocString(uint Language, string Text);

    /// <summary>
    /// Compares two archives in three steps: header fields, then entries matched by lowercased
    /// resref and resource type, then the order of the entries both hold. Differing entries go back
    /// through CompareData under a name of the form archive/resref.ext, so their differences carry
    /// the full path.
    /// </summary>
    private static void CompareErf(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        int before = found.Count;
        ErfHeader headerA = ErfHeader.Read(a), headerB = ErfHeader.Read(b);

        if (headerA.FileType != headerB.FileType)
        {
            found.Add(new("erf.filetype", file, $"reference '{headerA.FileType}', Pelbenia '{headerB.FileType}'"));
        }
        if (headerA.DescriptionStrRef != headerB.DescriptionStrRef)
        {
            found.Add(new("erf.description", file, $"DescriptionStrRef: reference {headerA.DescriptionStrRef}, Pelbenia {headerB.DescriptionStrRef}"));
        }
        // The message lists the reference's strings but only the number of Pelbenia's.
        if (!headerA.LocalizedStrings.SequenceEqual(headerB.LocalizedStrings))
        {
            found.Add(new("erf.locstrings", file, $"reference {headerA.LocalizedStrings.Count} ({string.Join("; ", headerA.LocalizedStrings.Select(l => $"{l.Language}:\"{Clip(l.Text)}\""))}), Pelbenia {headerB.LocalizedStrings.Count}"));
        }
        // The message adds 1900 to each stored year. A build date difference carries the .layout
        // suffix, so on its own it does not stop the file counting as layout-only.
        if (headerA.BuildYear != headerB.BuildYear || headerA.BuildDay != headerB.BuildDay)
        {
            found.Add(new("erf.build-date.layout", file, $"reference {1900u + headerA.BuildYear} day {headerA.BuildDay}, Pelbenia {1900u + headerB.BuildYear} day {headerB.BuildDay}"));
        }

        List<ErfEntry> entriesA = ErfWriter.Read(a), entriesB = ErfWriter.Read(b);
        Dictionary<(string ResRef, ResourceType Type), ErfEntry> byResource = new();
        foreach (ErfEntry entry in entriesB)
        {
            // Entries are keyed by lowercased resref and type. When Pelbenia's archive repeats a
            // key, the first entry wins.
            byResource.TryAdd((entry.ResRef.ToLowerInvariant(), entry.Type), entry);
        }

        HashSet<(string, ResourceType)> namedInA = [];
        foreach (ErfEntry entry in entriesA)
        {
            (string ResRef, ResourceType Type) key = (entry.ResRef.ToLowerInvariant(), entry.Type);
            // Lowercasing makes resref case irrelevant, so Tag and tag name the same entry, but
            // the resource type must match exactly.
            namedInA.Add(key);
            string name = $"{file}/{entry.ResRef.ToLowerInvariant()}.{ResourceTypes.GetExtension(entry.Type)}";
            // If the reference repeats a key, each copy is compared against Pelbenia's first entry
            // with that key.
            if (!byResource.TryGetValue(key, out ErfEntry? other))
            {
                found.Add(new("erf.only-reference", name, "entry only in the reference"));
                continue;
            }

            // Only unequal data is passed on, because CompareData always reports at least one
            // difference, even if only a layout one.
            if (!entry.Data.AsSpan().SequenceEqual(other.Data))
            {
                CompareData(name, entry.Data, other.Data, found);
            }
        }

        foreach (ErfEntry entry in entriesB)
        {
            if (!namedInA.Contains((entry.ResRef.ToLowerInvariant(), entry.Type)))
            {
                found.Add(new("erf.only-pelbenia", $"{file}/{entry.ResRef.ToLowerInvariant()}.{ResourceTypes.GetExtension(entry.Type)}",
                    "entry only in Pelbenia's"));
            }
        }

        // Resources both archives hold, in the order each lists them. The checks above name any that were added
        // or changed, so a reordering is reported here or not at all.
        List<(string ResRef, ResourceType Type)> orderA = entriesA.Select(e => (e.ResRef.ToLowerInvariant(), e.Type))
                .Where(byResource.ContainsKey).ToList(),
            orderB = entriesB.Select(e => (e.ResRef.ToLowerInvariant(), e.Type))
                .Where(namedInA.Contains).ToList();
        // orderA keeps the reference entries Pelbenia also has, and orderB keeps the Pelbenia
        // entries the reference also has, so added or missing entries cannot trip this test. For
        // example, reference a,b,c against Pelbenia a,c,b,d compares a,b,c with a,c,b and reports
        // a reordering.
        if (!orderA.SequenceEqual(orderB))
        {
            found.Add(new("erf.entry-order.layout", file, "entries in a different order"));
        }

        if (found.Count == before)
        {
            found.Add(new("erf.layout", file, "same entries, different bytes"));
        }
    }

    /// <summary>
    /// Compares two talk tables by language id and entry count, then checks text, sound resref,
    /// sound length and flags for each entry both tables have.
    /// </summary>
    private static void CompareTlk(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        TlkFile ta = TlkFile.Read(a), tb = TlkFile.Read(b);
        int before = found.Count;

        if (ta.LanguageId != tb.LanguageId)
        {
            found.Add(new("tlk.language", file, $"reference {ta.LanguageId}, Pelbenia {tb.LanguageId}"));
        }
        if (ta.Count != tb.Count)
        {
            found.Add(new("tlk.count", file, $"reference {ta.Count} entries, Pelbenia {tb.Count}"));
        }

        // Entries are paired by index, so entries past the shorter table appear only in the count
        // difference above.
        List<TlkEntry> ea = ta.ReadAll(), eb = tb.ReadAll();
        for (int i = 0; i < Math.Min(ea.Count, eb.Count); i++)
        {
            TlkEntry va = ea[i], vb = eb[i];
            if (va.Text != vb.Text)
            {
                found.Add(new("tlk.text", file, $"{i}: reference \"{Clip(va.Text)}\", Pelbenia \"{Clip(vb.Text)}\""));
            }

            // Sound resrefs are compared without regard to case, while text is compared exactly.
            if (!string.Equals(va.SoundResRef, vb.SoundResRef, StringComparison.OrdinalIgnoreCase))
            {
                found.Add(new("tlk.sound", file, $"{i}: reference '{va.SoundResRef}', Pelbenia '{vb.SoundResRef}'"));
            }

            // Sound length is compared bit for bit, like GFF floats, so NaN and signed zeros
            // cannot give a false result.
            if (BitConverter.SingleToInt32Bits(va.SoundLength) != BitConverter.SingleToInt32Bits(vb.SoundLength))
            {
                found.Add(new("tlk.sound-length", file, $"{i}: reference {va.SoundLength}, Pelbenia {vb.SoundLength}"));
            }

            if (va.Flags != vb.Flags)
            {
                found.Add(new("tlk.flags", file, $"{i}: reference {va.Flags}, Pelbenia {vb.Flags}"));
            }
        }

        if (found.Count == before)
        {
            found.Add(new("tlk.layout", file, "same entries, different bytes"));
        }
    }

    /// <summary>
    /// Compares the slot values of two sound sets position by position; slots past the shorter list
    /// show only in the count.
    /// </summary>
    private static void CompareSsf(string file, byte[] a, byte[] b, List<TslCompareDifference> found)
    {
        IReadOnlyList<uint> ea = SsfFile.Read(a).Entries, eb = SsfFile.Read(b).Entries;
        int before = found.Count;

        if (ea.Count != eb.Count)
        {
            found.Add(new("ssf.count", file, $"reference {ea.Count} slots, Pelbenia {eb.Count}"));
        }

        for (int i = 0; i < Math.Min(ea.Count, eb.Count); i++)
        {
            if (ea[i] != eb[i])
            {
                found.Add(new("ssf.slot", file, $"slot {i}: reference {(int)ea[i]}, Pelbenia {(int)eb[i]}"));
            }
        }

        // As in the other comparers, equal slots with unequal bytes become ssf.layout.
        if (found.Count == before)
        {
            found.Add(new("ssf.layout", file, "same slots, different bytes"));
        }
    }
}
