using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Resources;

/// <summary>
/// For running a game's programs against another game's world, where not every function of one has an id in the
/// other.
/// </summary>
public interface IForeignScriptSource : IResourceSource
{
	/// <summary>The functions these programs call, for reading them and for running them.</summary>
	EngineFunctionTable Functions { get; }

	/// <summary>Whether these programs are read with <paramref name="functions"/>.</summary>
	public bool Compiles(EngineFunctionTable functions) => ReferenceEquals(Functions, functions);

	/// <summary>
	/// By default no name is mapped back.
	/// </summary>
	public string? ScriptNameFor(string nameThere) => null;
}

public sealed class ForeignScriptSource : IForeignScriptSource
{
	/// <summary>
	/// _served maps our binary name to its name there; _here is the reverse, keeping the first of
	/// duplicate targets.
	/// </summary>
	readonly Dictionary<string, string> _served, _here;
	readonly Func<string, byte[]?> _read;

	/// <param name="served">Each binary this serves as (its name in this engine) against the name its module has in
	/// the world being run against.</param>
	public ForeignScriptSource(string name, EngineFunctionTable functions,
		IEnumerable<KeyValuePair<string, string>> served, Func<string, byte[]?> read)
	{
		Name = name;
		Functions = functions;
		_served = new(StringComparer.OrdinalIgnoreCase);
		_here = new(StringComparer.OrdinalIgnoreCase);
		foreach (var (ours, there) in served)
		{
			// A later pair for the same name replaces the earlier one.
			_served[ours] = there;
			_here.TryAdd(there, ours);
		}
		_read = read;
	}

	/// <summary>
	/// Serves <paramref name="served"/>'s programs out of another game's resources, with that game's function table.
	/// </summary>
	public static ForeignScriptSource FromResources(string name, ResourceManager other,
		IEnumerable<KeyValuePair<string, string>> served)
	{
		var table = ModuleBoot.FunctionsFor(other);
		// Reads the compiled script under its name in the other game.
		return new(name, table, served, r => other.TryRead(new(r, ResourceType.Ncs)));
	}

	public string Name { get; }
	public EngineFunctionTable Functions { get; }
	public string? ScriptNameFor(string nameThere) => _here.GetValueOrDefault(nameThere);
	public IEnumerable<ResourceId> Resources => _served.Keys.Select(r => new ResourceId(r, ResourceType.Ncs));

	public bool Contains(ResourceId id) => id.Type == ResourceType.Ncs && _served.ContainsKey(id.ResRef);

	public byte[]? TryRead(ResourceId id)
	{
		// Only compiled scripts are served; any other type, or an unlisted name, reads as null.
		return id.Type == ResourceType.Ncs && _served.TryGetValue(id.ResRef, out var there) ? _read(there) : null;
	}
}
