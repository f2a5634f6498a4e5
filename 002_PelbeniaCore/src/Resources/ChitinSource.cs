/*
 * Serves the resources listed in a KEY file. Each BIF archive it names is opened only when a
 * resource inside it is first read. A key lookup gives a BIF index and a resource index, and
 * GetBif turns that index into an open BifFile. Archives are cached per slot under a lock, so
 * concurrent reads open each archive once.
 */
using Pelbenia.Core.Formats.Bif;
using Pelbenia.Core.Formats.Key;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Resources;

public sealed class ChitinSource : IResourceSource, IDisposable
{
	private readonly string _installRoot;
	/// <summary>
	/// One slot per BIF in the key, null until first opened and null again after Dispose clears the
	/// array.
	/// </summary>
	private readonly BifFile?[] _bifs;
	readonly object _lock = new();

	public ChitinSource(string installRoot, KeyFile key)
	{
		_installRoot = installRoot;
		Key = key;
		_bifs = new BifFile?[key.Bifs.Count];
	}

	public KeyFile Key { get; }

	public string Name => "chitin.key";
	public ResourceLocationKind Kind => ResourceLocationKind.Key;

	public IEnumerable<ResourceId> Resources => Key.Resources.Keys;

	public static ChitinSource Open(string installRoot, string keyPath) =>
		new(installRoot, KeyFile.Read(keyPath));

	public bool Contains(ResourceId id) => Key.Resources.ContainsKey(id);

	public byte[]? TryRead(ResourceId id)
	{
		if (!Key.Resources.TryGetValue(id, out var entry))
			return null;
		return GetBif(entry.BifIndex).Read(entry.ResourceIndex);
	}

	private BifFile GetBif(int index)
	{
		lock (_lock)
		{
			var bif = _bifs[index];
			if (bif != null)
				return bif;

			var fileName = Key.Bifs[index].FileName;
			var path = PathUtil.ResolveCaseInsensitive(_installRoot, fileName)
				?? throw new FileNotFoundException("BIF referenced by chitin.key not found: " + fileName);
			return _bifs[index] = BifFile.Open(path);
		}
	}

	public void Dispose()
	{
		lock (_lock)
		{
			foreach (var bif in _bifs)
				bif?.Dispose();
			Array.Clear(_bifs);
		}
	}
}
