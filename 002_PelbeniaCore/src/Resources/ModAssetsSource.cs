using Pelbenia.Core.IO;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Resources;

/// <summary>
/// The <c>assets</c> folder of each installed mod, whose files go over the game's own resources on name and type.
/// A Steam Workshop item's files are in its <c>override</c> folder. <see cref="AssetsOf"/>.
/// </summary>
public sealed class ModAssetsSource : IResourceSource
{
	/// The folder a mod's assets are read from.
	public const string AssetsFolder = "assets";

	/// <summary>
	/// Keyed by id, each overwritten by later mods, so every table holds the last mod that has the
	/// file.
	/// </summary>
	readonly Dictionary<ResourceId, string> _files = [];
	readonly Dictionary<ResourceId, string> _mods = [];
	readonly Dictionary<ResourceId, int> _order = [];
	readonly Dictionary<ResourceId, string> _roots = [];

	/// <param name="modFolders">The game's <c>Mods</c> folder's immediate subfolders, in load order.</param>
	public ModAssetsSource(IEnumerable<string> modFolders)
	{
		int order = 0;
		foreach (var folder in modFolders)
		{
			// Counted before the folder check, so a mod without assets still takes its place in
			// the order and starts from 1.
			order++;
			var (assets, search) = AssetsOf(folder);
			if (!Directory.Exists(assets))
				continue;
			var taken = new HashSet<ResourceId>();
			// Sorted ordinally so that within one mod the same file wins on every machine when
			// names collide across subfolders.
			foreach (var file in Directory.EnumerateFiles(assets, "*", search).Order(StringComparer.Ordinal))
				if (ResourceId.TryParseListedFile(Path.GetFileName(file), out var id) && taken.Add(id))
				{
					_files[id] = file;
					_mods[id] = Path.GetFileName(folder.TrimEnd('/', '\\'));
					_roots[id] = folder;
					_order[id] = order;
				}
		}
	}

	/// <summary>The folder a mod's assets are read from, and how deep into it.</summary>
	public static (string path, SearchOption search) AssetsOf(string modFolder)
	{
		// A Workshop item reads only the top of its override folder, whatever its case; other mods
		// read their whole assets tree.
		return WorkshopLibrary.IsItemFolder(modFolder)
			? (PathUtil.ResolveCaseInsensitive(modFolder, "override") ?? Path.Combine(modFolder, "override"),
				SearchOption.TopDirectoryOnly)
			: (Path.Combine(modFolder, AssetsFolder), SearchOption.AllDirectories);
	}

	public string Name => "mods";

	/// <summary>Which installed mod and whose root the winning file belongs to, for the report.</summary>
	public string? ModOf(ResourceId id) => _mods.GetValueOrDefault(id);
	public string? RootOf(ResourceId id) => _roots.GetValueOrDefault(id);

	/// The type the engine would load for <paramref name="resRef"/>: the last installed mod in found order wins.
	public ResourceType? Winner(string resRef, params ResourceType[] types)
	{
		ResourceType? winner = null;
		// Orders start at 1, so a type present in no mod never beats 0 and the result is null; on
		// equal order the earlier type listed wins.
		int best = 0;
		foreach (var type in types)
			if (_order.TryGetValue(new(resRef, type), out var o) && o > best)
			{
				best = o;
				winner = type;
			}
		return winner;
	}
	public IEnumerable<ResourceId> Resources => _files.Keys;
	public bool Contains(ResourceId id) => _files.ContainsKey(id);

	public byte[]? TryRead(ResourceId id)
	{
		return _files.TryGetValue(id, out var path) ? LooseFiles.TryRead(path) : null;
	}
}
