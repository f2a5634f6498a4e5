using System.Security.Cryptography;

namespace Pelbenia.Core.IO.Git;

/// <summary>
/// Reads a git pack held in memory: indexes its objects by id, rebuilds the ones stored as deltas, and walks the trees a commit names.
/// </summary>
public sealed class GitPack
{
    private const int Commit = 1;
    private const int Tree = 2;
    private const int Blob = 3;
    private const int Tag = 4;
    private const int OffsetDelta = 6;
    private const int RefDelta = 7;

    private readonly byte[] _pack;

    // A delta names its base either by where it sits in the file or by its id, so objects are indexed by both.
    private readonly List<Entry> _entries = [];
    private readonly Dictionary<string, int> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<long, int> _byOffset = [];

    private GitPack(byte[] pack) => _pack = pack;

    /// <summary>Gets how many objects the pack holds.</summary>
    public int Count => _entries.Count;

    /// <summary>Reads a pack, taking both of what git writes - a whole object and a delta against one - and checking the whole file before trusting a byte of it.</summary>
    public static GitPack Read(byte[] pack, CancellationToken ct = default)
    {
        // Twelve bytes of header and twenty of trailing hash are the least a pack can be, so
        // anything shorter is refused before an offset is read.
        if (pack.Length < 32 || !pack.AsSpan(0, 4).SequenceEqual("PACK"u8))
        {
            throw new InvalidDataException("not a git pack");
        }
        // The version is a big-endian word straight after the magic; git writes 2, and 3 is read
        // the same way here.
        uint version = ReadBE(pack, 4);
        if (version is not (2 or 3))
        {
            throw new InvalidDataException("unsupported git pack version");
        }

        // The last twenty bytes are a hash of all that came before, so one that does not match is a stream that lost its place.
        if (!SHA1.HashData(pack.AsSpan(0, pack.Length - 20)).SequenceEqual(pack.AsSpan(pack.Length - 20)))
        {
            throw new InvalidDataException("git pack checksum mismatch");
        }
        // The object count comes from the header, not from scanning, so a file holding fewer
        // objects than it claims is caught by the end-of-data check in the loop.
        int count = (int)ReadBE(pack, 8);
        GitPack index = new(pack);
        index.Index(count, ct);
        index.Resolve(ct);
        return index;
    }

    /// <summary>
    /// Pack header fields are big-endian: bytes 00 00 00 02 read as 2.
    /// </summary>
    private static uint ReadBE(byte[] b, int at) => (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];

    /// <summary>Steps through the objects once, taking the kind, size and where an object's zlib stream starts - and for a delta, which object it is built on top of.</summary>
    private void Index(int count, CancellationToken ct)
    {
        // Objects start after the four-byte magic, the version and the count.
        int at = 12;
        // The trailing hash is not object data, so no header may start inside it.
        int end = _pack.Length - 20;
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (at >= end)
            {
                throw new InvalidDataException("git pack cut short");
            }
            Entry entry = new() { Offset = at };

            // The header is the kind and the size, in bits at seven to the byte, least significant first, with the top bit of a byte asking for another.
            int first = _pack[at++];
            // The kind is three bits of the first byte and the size its low four: 0x95 0x0A is
            // kind 1, size 5 | 10 << 4 = 165.
            entry.Kind = (first >> 4) & 7;
            long size = first & 0xF;
            for (int shift = 4; (first & 0x80) != 0; shift += 7)
            {
                first = _pack[at++];
                size |= (long)(first & 0x7F) << shift;
            }
            // Entry.Size is an int, so a size past that range is refused rather than wrapped.
            if (size > int.MaxValue)
            {
                throw new InvalidDataException("git object too large");
            }
            entry.Size = (int)size;

            // A delta names its base rather than carrying it: as the distance back to it within this pack, or as its id.
            if (entry.Kind == OffsetDelta)
            {
                first = _pack[at++];
                long distance = first & 0x7F;
                while ((first & 0x80) != 0)
                {
                    first = _pack[at++];
                    // Each continuation byte adds one before shifting, so two bytes never spell
                    // the same distance as one: 0x80 0x00 is 128, not 0.
                    distance = (distance + 1 << 7) | (first & 0x7F);
                }
                // An offset delta's base always lies earlier in the file, so it must already be
                // indexed; a distance landing anywhere but an object's start is refused.
                if (!_byOffset.TryGetValue(entry.Offset - distance, out entry.Base))
                {
                    throw new InvalidDataException("git delta base not in the pack");
                }
            }
            else if (entry.Kind == RefDelta)
            {
                entry.BaseId = Convert.ToHexString(_pack, at, 20).ToLowerInvariant();
                at += 20;
            }
            else if (entry.Kind is < Commit or > Tag)
            {
                throw new InvalidDataException($"git object kind {entry.Kind}");
            }

            entry.DataOffset = at;
            // Inflating here only finds where the stream ends; the bytes are thrown away and
            // inflated again when the object is resolved.
            GitInflate.Zlib(_pack, at, entry.Size, out int consumed);
            at += consumed;
            // An offset delta further on can only find its base through this map.
            _byOffset[entry.Offset] = _entries.Count;
            _entries.Add(entry);
        }
    }

    /// <summary>Works out every object's kind and id, each delta after the one it is built on.</summary>
    private void Resolve(CancellationToken ct)
    {
        // Counts how many deltas stand directly on each object, so a base's bytes are kept only
        // until its last delta has used them.
        int[] uses = new int[_entries.Count];
        foreach (Entry entry in _entries)
        {
            if (entry.Base >= 0)
            {
                uses[entry.Base]++;
            }
        }
        Dictionary<int, byte[]> held = [];

        // A delta named by id can come before its base, so pack order is not always an order to resolve in. Most are there already; the rest are worked out once the others are.
        List<int> waiting = [];
        for (int at = 0; at < _entries.Count; at++)
        {
            ct.ThrowIfCancellationRequested();
            Entry entry = _entries[at];
            if (entry.Kind == RefDelta)
            {
                if (_byId.TryGetValue(entry.BaseId, out int found))
                {
                    entry.Base = found;
                }
                else
                {
                    waiting.Add(at);
                    continue;
                }
            }
            else if (entry.Base >= 0 && _entries[entry.Base].Id == null)
            {
                waiting.Add(at);
                continue;
            }
            // The first pass runs in pack order, which is enough for offset deltas because their
            // bases always come earlier, unless that base was itself put off.
            byte[] data = Content(at, held, uses);
            if (uses[at] > 0) // Only a base is kept; nothing else is asked for twice.
            {
                held[at] = data;
            }
        }

        // The ones left over are worked out as soon as the one underneath each of them has been.
        for (int pass = 0; waiting.Count > 0; pass++)
        {
            // Each pass resolves at least one waiting delta or throws, so this bound is only a
            // backstop against looping forever.
            if (pass > _entries.Count)
            {
                throw new InvalidDataException("git delta base not in the pack");
            }
            List<int> still = [];
            foreach (int at in waiting)
            {
                Entry entry = _entries[at];
                int found = entry.Base;
                if (entry.Kind == OffsetDelta ? _entries[found].Id != null : _byId.TryGetValue(entry.BaseId!, out found))
                {
                    entry.Base = found;
                    // No uses are tracked here, so nothing from these passes is kept and each base
                    // is rebuilt from the pack through Load.
                    Content(at, new(), null);
                }
                else
                {
                    still.Add(at);
                }
            }
            // A pass that resolved nothing means a base that is in neither the pack nor the
            // waiting list.
            if (still.Count == waiting.Count)
            {
                throw new InvalidDataException("git delta base not in the pack");
            }
            waiting = still;
        }
    }

    /// <summary>Unpacks the object at an index, applying its delta to the base where it has one, and records its type and id.</summary>
    private byte[] Content(int index, Dictionary<int, byte[]> held, int[]? uses)
    {
        Entry entry = _entries[index];
        byte[] inflated = GitInflate.Zlib(_pack, entry.DataOffset, entry.Size, out _);
        byte[] data;
        if (entry.Base < 0)
        {
            data = inflated;
            entry.Type = entry.Kind;
        }
        else
        {
            // A base not kept in memory is rebuilt from the pack, walking its whole chain again.
            byte[] basis = held.TryGetValue(entry.Base, out byte[]? kept) ? kept : Load(entry.Base);
            data = ApplyDelta(basis, inflated);
            // A delta takes the type of its base, which is why bases must be resolved first.
            entry.Type = _entries[entry.Base].Type;
            // Once the last delta standing on a base is built, the base's bytes are let go.
            if (uses != null && --uses[entry.Base] == 0)
            {
                held.Remove(entry.Base);
            }
        }
        // An id found once is not worked out again when the object is read a second time.
        entry.Id ??= IdOf(entry.Type, data);
        // When two entries carry the same id, the first one found keeps the name.
        _byId.TryAdd(entry.Id, index);
        return data;
    }

    /// <summary>Unpacks one object without remembering it, for the handful that need an object again after the pass has moved on.</summary>
    private byte[] Load(int index)
    {
        Entry entry = _entries[index];
        byte[] inflated = GitInflate.Zlib(_pack, entry.DataOffset, entry.Size, out _);
        // Recursion follows the chain down to the object stored whole, one level per delta.
        return entry.Base < 0 ? inflated : ApplyDelta(Load(entry.Base), inflated);
    }

    /// <summary>The id git gives an object of a type with these content bytes.</summary>
    private static string IdOf(int type, byte[] data)
    {
        string word = type switch { Commit => "commit", Tree => "tree", Blob => "blob", _ => "tag" };
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The id is the SHA-1 of "type length\0" then the content, so a 5-byte blob hashes "blob
        // 5\0" first.
        sha.AppendData(System.Text.Encoding.ASCII.GetBytes($"{word} {data.Length}\0"));
        sha.AppendData(data);
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Builds an object from the one beneath it: bytes it already had and a run of its own.</summary>
    internal static byte[] ApplyDelta(byte[] source, byte[] delta)
    {
        int at = 0;
        long VarInt()
        {
            long value = 0;
            for (int shift = 0, b; ; shift += 7)
            {
                if (at >= delta.Length)
                {
                    throw new InvalidDataException("git delta cut short");
                }
                b = delta[at++];
                value |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
        }

        // A delta opens with the size of the base it was made against and the size it yields, each
        // as a little-endian seven-bit varint.
        if (VarInt() != source.Length)
        {
            throw new InvalidDataException("git delta base size mismatch");
        }
        long size = VarInt();
        if (size > int.MaxValue)
        {
            // A size past what an array can hold is refused before one is made.
            throw new InvalidDataException("git object too large");
        }
        byte[] output = new byte[(int)size];
        int to = 0;

        int Byte() => delta[at++];

        while (at < delta.Length)
        {
            int op = Byte();
            if ((op & 0x80) != 0)
            {
                // A copy: where from the base by an offset of four bytes, how much by size of three, a byte at a time where the flag calls for it.
                long offset = 0, length = 0;
                for (int bit = 0; bit < 4; bit++)
                {
                    if ((op & (1 << bit)) != 0)
                    {
                        offset |= (long)Byte() << (8 * bit);
                    }
                }
                for (int bit = 0; bit < 3; bit++)
                {
                    if ((op & (0x10 << bit)) != 0)
                    {
                        length |= (long)Byte() << (8 * bit);
                    }
                }
                if (length == 0)
                {
                    length = 0x10000; // A size of zero stands for the largest copy the format can ask for.
                }
                if (offset + length > source.Length || to + length > output.Length)
                {
                    throw new InvalidDataException("git delta copy out of range");
                }
                // The offset and length are checked against both buffers above, so the casts
                // cannot lose bits.
                Buffer.BlockCopy(source, (int)offset, output, to, (int)length);
                to += (int)length;
            }
            else if (op != 0)
            {
                // Or it brings bytes of its own: as many as the opcode asks for, straight out of the stream.
                if (at + op > delta.Length || to + op > output.Length)
                {
                    throw new InvalidDataException("git delta insert out of range");
                }
                Buffer.BlockCopy(delta, at, output, to, op);
                at += op;
                to += op;
            }
            else
            {
                // Opcode 0 is reserved in the format and means neither a copy nor an insert.
                throw new InvalidDataException("git delta opcode 0");
            }
        }
        // A delta that stops short of the size it declared is refused rather than left padded with
        // zeros.
        if (to != output.Length)
        {
            throw new InvalidDataException("git delta result size mismatch");
        }
        return output;
    }

    /// <summary>
    /// Hands over the bytes of the objects a set of ids name, reading the ones they are built on as well - in pack order, which is the order a delta needs them in.
    /// </summary>
    /// <remarks>A delta is reached through the object it is a difference against, so taking an object out of the pack means taking the ones it was written from, all the way down to one stored whole.</remarks>
    public void ReadObjects(IEnumerable<string> ids, Action<string, byte[]> each, CancellationToken ct = default)
    {
        HashSet<int> asked = [];
        foreach (string id in ids)
        {
            if (!_byId.TryGetValue(id.ToLowerInvariant(), out int index))
            {
                throw new InvalidDataException($"git object {id} not in the pack");
            }
            asked.Add(index);
        }

        // Every object an asked-for one is built on as well, each once, each after the one under it - which pack order gives for free.
        SortedSet<int> chain = [];
        foreach (int start in asked)
        {
            // Adding stops when an object is already in the set, because everything below it was
            // added with it.
            for (int at = start; at >= 0 && chain.Add(at);)
            {
                at = _entries[at].Base;
            }
        }

        // Counted over the chain, not the whole pack: an object only has to be remembered to build the ones above it.
        int[] uses = new int[_entries.Count];
        foreach (int at in chain)
        {
            if (_entries[at].Base >= 0)
            {
                uses[_entries[at].Base]++;
            }
        }
        Dictionary<int, byte[]> held = [];
        foreach (int at in chain)
        {
            ct.ThrowIfCancellationRequested();
            byte[] data = Content(at, held, uses);
            if (uses[at] > 0)
            {
                held[at] = data;
            }
            if (asked.Contains(at))
            {
                // The id is set by Content just above, so it is not null here.
                each(_entries[at].Id!, data);
            }
        }
    }

    /// <summary>Whether the pack holds the object a sum names.</summary>
    public bool Has(string id) => _byId.ContainsKey(id.ToLowerInvariant());

    /// <summary>Reads one object a sum names, checking that it is of the type asked for.</summary>
    public byte[] Object(string id, string type)
    {
        if (!_byId.TryGetValue(id.ToLowerInvariant(), out int index))
        {
            throw new InvalidDataException($"git object {id} not in the pack");
        }
        // Any type word other than the first three is matched as a tag.
        int wanted = type switch { "commit" => Commit, "tree" => Tree, "blob" => Blob, _ => Tag };
        if (_entries[index].Type != wanted)
        {
            throw new InvalidDataException($"git object {id} is not a {type}");
        }
        // The bytes are rebuilt from the pack on every call; nothing is cached.
        return Load(index);
    }

    /// <summary>Gets the tree a commit is a snapshot of.</summary>
    public string TreeOf(string commitId)
    {
        string? first = System.Text.Encoding.UTF8.GetString(Object(commitId, "commit")).Split('\n', 2)[0];
        // A commit's first line is "tree " then a 40-character hex id.
        if (!first.StartsWith("tree ", StringComparison.Ordinal) || first.Length != 5 + 40)
        {
            throw new InvalidDataException($"git commit {commitId} has no tree");
        }
        return first[5..];
    }

    /// <summary>The regular and executable files a tree holds, with those of every folder below it.</summary>
    public List<GitTreeFile> Files(string treeId, string prefix = "")
    {
        List<GitTreeFile> files = [];
        Walk(treeId, prefix, files, 0);
        return files;
    }

    private void Walk(string treeId, string prefix, List<GitTreeFile> files, int depth)
    {
        if (depth > 64) // A tree that names its way back down is refused rather than followed forever.
        {
            throw new InvalidDataException("git tree too deep");
        }
        byte[] tree = Object(treeId, "tree");
        int at = 0;
        while (at < tree.Length)
        {
            // Every entry is a mode, a space, a name, a nought, and twenty bytes of the sum it names.
            int space = Array.IndexOf(tree, (byte)' ', at);
            int nought = space < 0 ? -1 : Array.IndexOf(tree, (byte)0, space);
            if (space < 0 || nought < 0 || nought + 21 > tree.Length)
            {
                throw new InvalidDataException($"git tree {treeId} malformed");
            }
            string mode = System.Text.Encoding.ASCII.GetString(tree, at, space - at);
            string name = System.Text.Encoding.UTF8.GetString(tree, space + 1, nought - space - 1);
            string id = Convert.ToHexString(tree, nought + 1, 20).ToLowerInvariant();
            at = nought + 21;

            string path = prefix.Length == 0 ? name : prefix + "/" + name;
            switch (mode)
            {
                case "40000": Walk(id, path, files, depth + 1); break; // A folder, walked into under its own path.
                // 100664 is an older group-writable mode that git still reads as a regular file.
                case "100644" or "100664": files.Add(new(path, id, false)); break;
                case "100755": files.Add(new(path, id, true)); break;
                // Anything else - a link or a submodule - is left out.
            }
        }
    }

    /// <summary>The tree a folder path inside a tree names, or <see langword="null"/> where there is no such folder.</summary>
    public string? SubTree(string treeId, string path)
    {
        string at = treeId;
        foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string? next = null;
            byte[] tree = Object(at, "tree");
            // Unlike Walk, this loop does not check for a missing space or nought, so a malformed
            // tree can fail with an index error instead of InvalidDataException.
            for (int cut = 0; cut < tree.Length && next == null;)
            {
                int space = Array.IndexOf(tree, (byte)' ', cut), nought = Array.IndexOf(tree, (byte)0, space);
                string mode = System.Text.Encoding.ASCII.GetString(tree, cut, space - cut), name = System.Text.Encoding.UTF8.GetString(tree, space + 1, nought - space - 1);
                if (mode == "40000" && name == part)
                {
                    next = Convert.ToHexString(tree, nought + 1, 20).ToLowerInvariant();
                }
                cut = nought + 21;
            }
            if (next == null)
            {
                return null;
            }
            at = next;
        }
        return at;
    }

    /// <summary>The sum a tree names one of its own files by.</summary>
    public string? FileIn(string treeId, string name)
    {
        byte[] tree = Object(treeId, "tree");
        for (int at = 0; at < tree.Length;)
        {
            int space = Array.IndexOf(tree, (byte)' ', at), nought = Array.IndexOf(tree, (byte)0, space);
            // Every mode starting with 100 is a file, whether plain or executable.
            if (System.Text.Encoding.ASCII.GetString(tree, at, space - at).StartsWith("100", StringComparison.Ordinal) && System.Text.Encoding.UTF8.GetString(tree, space + 1, nought - space - 1) == name)
            {
                return Convert.ToHexString(tree, nought + 1, 20).ToLowerInvariant();
            }
            at = nought + 21;
        }
        return null;
    }

    /// <summary>One object as the index holds it - where its data is, how big, and what it is built on.</summary>
    private sealed class Entry
    {
        public long Offset;
        public int Kind, Type, DataOffset, Size;
        public string? BaseId; // A delta against the object with this id.
        public string? Id; // Worked out once the object has been unpacked.
        public int Base = -1; // The entry this one is a difference against, as an index into the pack - or -1, for one stored whole.
    }
}
