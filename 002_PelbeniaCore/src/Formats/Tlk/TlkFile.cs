using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Tlk;

/// <summary>
/// A BioWare TLK V3.0 talk table — the localised string table game files reference by StrRef.
/// </summary>
/// <remarks>
/// <para>
/// Layout (little-endian): a 20-byte header (8-byte "TLK V3.0" signature, 4-byte language id,
/// 4-byte entry count, 4-byte absolute offset to the string-data section), a packed table of
/// 40-byte entries (4-byte flags — text/sound/sound-length present — a 16-byte null-padded sound
/// resref, two ignored ints, a 32-bit offset into the string data, a 32-bit byte length, and a
/// 4-byte float sound length), then the string data itself.
/// </para>
/// <para>
/// A <see cref="TlkFile"/> also holds an in-memory <i>table</i> of changes; <see
/// cref="WithOverlays"/> and <see cref="Gendered"/> build one. A changed entry lives only in the
/// table, and anything that would read the <i>file</i> must not see it: see
/// <see cref="FileEntry"/>.
/// </para>
/// <para>
/// The file is kept whole rather than copied into an object per string, and <see cref="WithOverlays"/>
/// returns a new table that shares that byte array with the one it was built from.
/// </para>
/// </remarks>
public sealed class TlkFile
{
    /// <summary>
    /// One packed entry: flags at +0, sound resref at +4 (16 bytes), string offset at +28, byte
    /// length at +32, sound length at +36.
    /// </summary>
    private const int HeaderSize = 20;
    private const int EntrySize = 40;

    private readonly byte[] _data;
    private readonly uint _stringsOffset;
    private readonly Encoding _encoding;
    private readonly TextCodePage _page;
    /// <summary>
    /// Only in-memory entries live here, keyed by StrRef; null until the first change, so a plain
    /// file has none.
    /// </summary>
    private Dictionary<uint, TlkEntry>? _changed;

    /// <summary>The table's code page — the one the strings in its own file are stored in.</summary>
    public TextCodePage Page => _page;

    /// <summary>The language id from the table's header.</summary>
    public int LanguageId { get; }

    /// <summary>
    /// Can exceed the file's own entry count once appended strings or a longer male fallback are
    /// counted.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>The raw string-data section of the file; empty when its offset lies past the end.</summary>
    public ReadOnlySpan<byte> StringData =>
        _stringsOffset < _data.Length ? _data.AsSpan((int)_stringsOffset) : ReadOnlySpan<byte>.Empty;

    /// <summary>
    /// The number of entries the file itself holds; unlike Count it never grows, so file reads stay
    /// inside the entry table.
    /// </summary>
    private int _fileCount;

    /// <summary>
    /// A bit of an entry's flags word. A gendered table does not take an entry of its own file that
    /// carries it, and reads its fallback's instead.
    /// </summary>
    public const uint UnusedFlag = 0x8000u;

    private TlkFile? _fallback;
    /// <summary>
    /// StrRefs where the male table's in-memory change outranks the female file's own entry.
    /// </summary>
    private HashSet<uint>? _maleFirst;

    private TlkFile(byte[] data, TextCodePage? page = null)
    {
        if (data.Length < HeaderSize || Encoding.ASCII.GetString(data, 0, 8) != "TLK V3.0")
        {
            throw new InvalidDataException("Not a TLK V3.0 file.");
        }

        _data = data;
        LanguageId = (int)U32(8);
        Count = _fileCount = (int)U32(12);
        _stringsOffset = U32(16);

        // A table stores its strings in its own code page, which may differ from the one its
        // language id implies.
        _page = page ?? TextCodePage.ForLanguage(LanguageId);
        _encoding = _page.Encoding;
        // Checked in long so a huge entry count cannot wrap around and pass; 100 entries need 20 +
        // 4000 = 4020 bytes.
        if (HeaderSize + (long)_fileCount * EntrySize > data.Length)
        {
            throw new InvalidDataException("TLK entry table is truncated.");
        }
    }

    /// <summary>A copy of <paramref name="file"/>, whose edits do not reach the original.</summary>
    private TlkFile(TlkFile file)
    {
        _data = file._data;
        _stringsOffset = file._stringsOffset;
        _encoding = file._encoding;
        _page = file._page;
        LanguageId = file.LanguageId;
        _fileCount = file._fileCount;
        Count = file.Count;
        // The change map is copied so edits to the copy leave the original's untouched; the file
        // bytes, fallback and male-first set stay shared.
        _changed = file._changed == null ? null : new(file._changed);
        _fallback = file._fallback;
        _maleFirst = file._maleFirst;
    }

    /// <summary>A copy of this table with <paramref name="overlays"/> applied, in order.</summary>
    /// <param name="overlays">The overlays to apply; each appended string is numbered from the table's count at that point.</param>
    /// <param name="applied">Called once per overlay with its index and its result.</param>
    /// <param name="reread">
    /// Whether an entry's text is read back from the code page the language id implies into this
    /// table's own, where the two differ.
    /// </param>
    public TlkFile WithOverlays(
        IReadOnlyList<TlkOverlay> overlays,
        Action<int, TlkOverlayResult>? applied = null,
        bool reread = true)
    {
        var table = new TlkFile(this);
        // The page the language id implies, and so the one an overlay's text is taken to have been
        // read in.
        var misread = TextCodePage.ForLanguage(LanguageId);
        for (var i = 0; i < overlays.Count; i++)
        {
            var result = overlays[i].Apply(
                table.Count,
                (strRef, entry) => (table._changed ??= [])[(uint)strRef] = Reread(entry),
                entry =>
                {
                    // Count is read and then bumped, so each appended entry takes the next StrRef;
                    // 5 entries plus 2 appended gives StrRefs 5 and 6 and Count 7.
                    var strRef = table.Count++;
                    (table._changed ??= [])[(uint)strRef] = Reread(entry);
                });
            // Reported after each overlay, so a later overlay's count includes the strings earlier
            // ones appended.
            applied?.Invoke(i, result);
        }

        return table;

        TlkEntry Reread(TlkEntry entry) =>
            reread && misread != Page ? entry with { Text = Page.Reread(entry.Text, misread) } : entry;
    }

    /// <summary>Opens a TLK file's bytes in the code page its header implies (<see cref="TextCodePage.ForLanguage"/>).</summary>
    public static TlkFile Read(string path) => new(File.ReadAllBytes(path));

    /// <inheritdoc cref="Read(string)"/>
    public static TlkFile Read(byte[] data) => new(data);

    /// <summary>Opens a TLK file's bytes decoded as <paramref name="page"/> rather than per its header.</summary>
    /// <param name="page">The file's own code page, used instead of the one its language id implies.</param>
    public static TlkFile Read(string path, TextCodePage page) => new(File.ReadAllBytes(path), page);

    /// <inheritdoc cref="Read(string, TextCodePage)"/>
    public static TlkFile Read(byte[] data, TextCodePage page) => new(data, page);

    /// <summary>A table's language id, without decoding its strings — <c>null</c> when it is absent or is not a TLK at all.</summary>
    public static int? LanguageOf(string? path)
    {
        if (path == null || !File.Exists(path))
        {
            return null;
        }

        // Reads twelve bytes, never the table.
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> header = stackalloc byte[12];
            // A file shorter than twelve bytes or carrying another signature counts as not a TLK,
            // not as an error.
            if (file.ReadAtLeast(header, 12, throwOnEndOfStream: false) != 12
                || !header[..8].SequenceEqual("TLK V3.0"u8))
            {
                return null;
            }

            return BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Every entry, in StrRef order, as <see cref="GetEntry"/> resolves them.</summary>
    public List<TlkEntry> ReadAll()
    {
        var entries = new List<TlkEntry>(Count);
        for (uint strRef = 0; strRef < Count; strRef++)
        {
            // Every StrRef below Count resolves to an entry, directly, from the file or through
            // the fallback, so the null-forgiving operator holds.
            entries.Add(GetEntry(strRef)!);
        }

        return entries;
    }

    /// <summary>
    /// Writes a TLK V3.0 file from <paramref name="entries"/> in StrRef order. The inverse of
    /// <see cref="Read(string)"/>; entry text is encoded in the encoding <see cref="KotorEncoding"/>
    /// gives for <paramref name="languageId"/>. Used by test fixtures and by tools that author a talk table.
    /// </summary>
    public static byte[] Write(int languageId, IReadOnlyList<TlkEntry> entries)
    {
        var encoding = KotorEncoding.ForLanguage(languageId);
        var bytes = new byte[entries.Count][];
        long stringLength = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            bytes[i] = encoding.GetBytes(entries[i].Text);
            stringLength += bytes[i].Length;
        }

        // For 3 entries the strings start at 20 + 3 * 40 = 140; offsets in the entries count from
        // there.
        var stringsOffset = HeaderSize + entries.Count * EntrySize;
        // Checked so a total past int range throws instead of wrapping into a short buffer.
        var file = new byte[checked(stringsOffset + (int)stringLength)];
        Encoding.ASCII.GetBytes("TLK V3.0").CopyTo(file, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(8), (uint)languageId);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(12), (uint)entries.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)stringsOffset);

        var cursor = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var entryOffset = HeaderSize + i * EntrySize;
            // Only the three presence bits survive from the caller's flags; others, UnusedFlag
            // among them, are dropped.
            var flags = entry.Flags & (TlkEntryFlags.TextPresent | TlkEntryFlags.SoundPresent | TlkEntryFlags.SoundLengthPresent);
            // Presence is forced on by content but never cleared, so an entry flagged present with
            // empty text keeps the flag.
            if (bytes[i].Length > 0)
            {
                flags |= TlkEntryFlags.TextPresent;
            }

            if (entry.SoundResRef.Length > 0)
            {
                flags |= TlkEntryFlags.SoundPresent;
            }

            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(entryOffset), (uint)flags);
            var resref = Encoding.ASCII.GetBytes(entry.SoundResRef);
            // A resref past 16 bytes is cut off; a shorter one stays zero-padded by the fresh
            // array.
            Array.Copy(resref, 0, file, entryOffset + 4, Math.Min(resref.Length, 16));
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(entryOffset + 28), (uint)cursor);
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(entryOffset + 32), (uint)bytes[i].Length);
            BinaryPrimitives.WriteSingleLittleEndian(file.AsSpan(entryOffset + 36), entry.SoundLength);
            bytes[i].CopyTo(file, stringsOffset + cursor);
            cursor += bytes[i].Length;
        }

        return file;
    }

    /// <summary>
    /// A table that reads <paramref name="female"/>'s file and falls back to <paramref name="male"/>.
    /// </summary>
    /// <param name="female">The female table &#8212; a plain <see cref="TlkFile"/>.</param>
    /// <param name="male">The male table, consulted for every entry the female file lacks or flags as unused.</param>
    /// <remarks>
    /// A StrRef the male table changed in memory, where both files hold the same text, is read from
    /// the male table rather than from the female file.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="female"/> has in-memory changes or a fallback of its own.</exception>
    public static TlkFile Gendered(TlkFile female, TlkFile male)
    {
        // The gendered table copies the female's state, so a female with changes or its own
        // fallback would mix into the result.
        if (female._changed != null || female._fallback != null)
        {
            throw new ArgumentException("The female talk table is a plain file.", nameof(female));
        }

        // The gendered table reaches as far as the longer of the female file and the male table,
        // appended strings included.
        var table = new TlkFile(female) { _fallback = male, Count = Math.Max(female._fileCount, male.Count) };
        if (male._changed != null)
        {
            foreach (var strRef in male._changed.Keys)
            {
                // Only where both files held the same text did the female carry no text of its
                // own, so only there does the male change take over.
                if (strRef < male._fileCount && strRef < female._fileCount
                    && female.FileEntry(strRef).Text == male.FileEntry(strRef).Text)
                {
                    (table._maleFirst ??= []).Add(strRef);
                }
            }
        }

        return table;
    }

    /// <summary>The entry a StrRef denotes, or <c>null</c> past the end of the table.</summary>
    public TlkEntry? GetEntry(uint strRef)
    {
        // In-memory changes always come first, before either file.
        if (_changed != null && _changed.TryGetValue(strRef, out var changed))
        {
            return changed;
        }

        if (_fallback is { } male)
        {
            // An entry this file holds and does not flag as unused is this file's own, unless the
            // male table changed it where both files agreed (_maleFirst); anything else is the
            // male table's.
            if (strRef < (uint)_fileCount && (U32(HeaderSize + (int)strRef * EntrySize) & UnusedFlag) == 0
                && _maleFirst?.Contains(strRef) != true)
            {
                return FileEntry(strRef);
            }

            return male.GetEntry(strRef);
        }

        // Past the file's own entries with no fallback, the StrRef denotes nothing.
        return strRef < (uint)_fileCount ? FileEntry(strRef) : null;
    }

    /// <summary>An entry as this table's <i>file</i> spells it &#8212; never an in-memory change over it.</summary>
    private TlkEntry FileEntry(uint strRef)
    {
        var entryOffset = HeaderSize + (int)strRef * EntrySize;
        var flags = (TlkEntryFlags)U32(entryOffset);
        var resrefBytes = _data.AsSpan(entryOffset + 4, 16);
        // The resref ends at its first zero byte, or fills all 16 when there is none.
        var nul = resrefBytes.IndexOf((byte)0);
        var resref = Encoding.ASCII.GetString(nul < 0 ? resrefBytes : resrefBytes[..nul]);
        var offset = U32(entryOffset + 28);
        var length = U32(entryOffset + 32);
        var soundLength = BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(entryOffset + 36, 4));

        var text = flags.HasFlag(TlkEntryFlags.TextPresent) && length > 0
            ? _encoding.GetString(_data, checked((int)(_stringsOffset + offset)), (int)length)
            : string.Empty;

        return new TlkEntry(text, resref, soundLength, flags);
    }

    /// <summary>Convenience: the entry's text, or empty for a missing/out-of-range StrRef.</summary>
    public string GetString(uint strRef) => GetEntry(strRef)?.Text ?? string.Empty;

    private uint U32(int pos) => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(pos, 4));
}
