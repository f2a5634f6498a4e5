using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Bif;

/// <summary>
/// A BIF archive, the store behind chitin.key.
///
/// <para>Header: "BIFF", "V1  ", the uint32 count of variable resources, the uint32 count of
/// fixed resources (not used by the game) and the uint32 offset of the variable table. One
/// variable entry is the uint32 resource id, whose low 20 bits are the index the key file
/// names, then the uint32 data offset, the uint32 size and the uint32 type.</para>
/// </summary>
public sealed class BifFile : IDisposable
{
	private const int ResourceIndexMask = 0xFFFFF;

	private readonly RandomAccessFile _storage;
	private readonly Dictionary<int, BifResourceEntry> _entries = [];

	private BifFile(string path)
	{
		_storage = new RandomAccessFile(path);
		try
		{
			using var r = _storage.OpenReader();
			r.ExpectSignature("BIFF", "V1  ");
			uint count = r.ReadUInt32();
			r.ReadUInt32(); // fixed resources
			uint tableOffset = r.ReadUInt32();
			r.BaseStream.Position = tableOffset;
			for (int i = 0; i < count; i++)
			{
				int index = (int)(r.ReadUInt32() & ResourceIndexMask);
				uint offset = r.ReadUInt32();
				int size = (int)r.ReadUInt32();
				var type = (ResourceType)r.ReadUInt32();
				// The first entry for an index wins.
				_entries.TryAdd(index, new BifResourceEntry(offset, size, type));
			}
		}
		catch
		{
			_storage.Dispose();
			throw;
		}
	}

	public static BifFile Open(string path) => new(path);

	/// <summary>The resource at the index the key file gives; null where the archive has none.</summary>
	public byte[]? Read(int resourceIndex) =>
		_entries.TryGetValue(resourceIndex, out var entry) ? _storage.ReadAt(entry.Offset, entry.Size) : null;

	public void Dispose() => _storage.Dispose();
}
