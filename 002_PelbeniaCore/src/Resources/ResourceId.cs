namespace Pelbenia.Core.Resources;

public readonly record struct ResourceId : IEquatable<ResourceId>
{
	public const int MaxResRefLength = 16;

	private readonly string resRef;
	private readonly ResourceType type;

	public ResourceId(string resRef, ResourceType type)
	{
		this.resRef = ResRefOf(resRef);
		this.type = type;
	}

	public string ResRef => resRef;
	public ResourceType Type => type;

	/// <summary>Lower-cased, truncated to the 16 characters a ResRef holds.</summary>
	public static string ResRefOf(string name)
	{
		var lower = name.ToLowerInvariant();
		// For example, "AbcdefghijklmnopQ" becomes "abcdefghijklmnop".
		return lower.Length <= MaxResRefLength ? lower : lower[..MaxResRefLength];
	}

	/// <summary>Parses a file name of the form <c>name.ext</c>, with no leading component path.</summary>
	public static bool TryParseFileName(string fileName, out ResourceId id)
	{
		var name = Path.GetFileNameWithoutExtension(fileName);
		var type = ResourceTypes.FromExtension(Path.GetExtension(fileName));
		// A name of only an extension, such as ".nss", is rejected.
		if (type == ResourceType.Invalid || name.Length == 0)
		{
			id = default;
			return false;
		}
		id = new ResourceId(name, type);
		return true;
	}

	/// <summary>
	/// The name of a resource in a resource list (KEY, ERF, directory), which may carry more after its extension, as
	/// <c>name.ext.0</c>: only the name before the first dot and the three characters after it count.
	/// </summary>
	public static bool TryParseListedFile(string fileName, out ResourceId id)
	{
		var name = Path.GetFileName(fileName);
		var dot = name.IndexOf('.');
		// A dot at index 0 or no dot at all is rejected.
		if (dot <= 0)
		{
			id = default;
			return false;
		}
		// For "name.ncs.0" this reads "ncs"; for "a.ex" it reads the two characters that are
		// there.
		var type = ResourceTypes.FromExtension(name.Substring(dot + 1, Math.Min(3, name.Length - dot - 1)));
		if (type == ResourceType.Invalid)
		{
			id = default;
			return false;
		}
		// The name is cut to 16 characters by the constructor, so different long names can map to
		// one id.
		id = new ResourceId(name[..dot], type);
		return true;
	}

	public override string ToString() => $"{ResRef}.{ResourceTypes.GetExtension(Type)}";
}
