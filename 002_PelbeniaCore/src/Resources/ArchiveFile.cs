/*
 * Serves resources out of one file on disk. A subclass records each resource's byte range through
 * AddEntry, and TryRead then reads that range from the shared Storage handle. Counts, lookups and
 * the Entries listing all use the same id-to-range table.
 */
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Resources;

public abstract class ArchiveFile : IResourceSource, IDisposable
{
	private protected ArchiveFile(string path) => Storage = new(path);

	private protected RandomAccessFile Storage { get; }

	public string FilePath => Storage.Path;
	public string Name => Path.GetFileName(FilePath);
	public abstract ResourceLocationKind Kind { get; }

	readonly Dictionary<ResourceId, (long offset, int size)> _entries = [];

	public int Count => _entries.Count;
	public IEnumerable<ResourceId> Resources => _entries.Keys;
	public bool Contains(ResourceId id) => _entries.ContainsKey(id);

	internal IEnumerable<(ResourceId id, long offset, int size)> Entries =>
		_entries.Select(e => (e.Key, e.Value.offset, e.Value.size));

	public byte[]? TryRead(ResourceId id)
	{
		if (!_entries.TryGetValue(id, out var entry))
			return null;
		return Storage.ReadAt(entry.offset, entry.size);
	}

	private protected bool TryGetEntry(ResourceId id, out long offset, out int size)
	{
		var found = _entries.TryGetValue(id, out var entry);
		(offset, size) = entry;
		return found;
	}

	/// <summary>
	/// TryAdd keeps the first range recorded for an id, so a later duplicate is ignored instead of
	/// throwing.
	/// </summary>
	private protected void AddEntry(ResourceId id, long offset, int size) => _entries.TryAdd(id, (offset, size));

	public void Dispose() => Storage.Dispose();
}
