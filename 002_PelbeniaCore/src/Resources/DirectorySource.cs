/*
 * Serves the files of one directory as resources, keyed by the name and type read from each file
 * name. Rescan builds the id-to-path map during construction and rebuilds it on every later call.
 */
namespace Pelbenia.Core.Resources;

public sealed class DirectorySource : IResourceSource
{
	private readonly SearchOption _searchOption;
	private readonly Func<string, bool>? _include;
	private Dictionary<ResourceId, string> _files = [];

	public DirectorySource(string directory, SearchOption searchOption = SearchOption.TopDirectoryOnly,
		Func<string, bool>? include = null)
	{
		DirectoryPath = directory;
		_searchOption = searchOption;
		_include = include;
		Rescan();
	}

	public string DirectoryPath { get; }
	public string Name => DirectoryPath;
	public IEnumerable<ResourceId> Resources => _files.Keys;

	/// <summary>Picks up files that have appeared (or vanished) since the last scan.</summary>
	public void Rescan()
	{
		var files = new Dictionary<ResourceId, string>();
		if (Directory.Exists(DirectoryPath))
		{
			foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*", _searchOption))
			{
				if (_include != null && !_include(file))
					continue;
				// Files with no recognised type are skipped, and when two files give the same id,
				// the first one enumerated keeps it.
				if (ResourceId.TryParseListedFile(Path.GetFileName(file), out var id))
					files.TryAdd(id, file);
			}
		}
		// The map is replaced in one assignment, so files that have vanished since the last scan
		// drop out.
		_files = files;
	}

	public bool Contains(ResourceId id) => _files.ContainsKey(id);

	public byte[]? TryRead(ResourceId id)
	{
		return _files.TryGetValue(id, out var path) ? LooseFiles.TryRead(path) : null;
	}
}
