namespace Pelbenia.Core.Resources;

public interface IResourceSource
{
	string Name { get; }

	/// <summary>The resources this source can serve.</summary>
	IEnumerable<ResourceId> Resources { get; }

	bool Contains(ResourceId id);

	/// <summary>Returns the payload of the resource, or null if this source does not hold it.</summary>
	byte[]? TryRead(ResourceId id);

	/// <summary>
	/// Sources that do not say otherwise count as loose folders.
	/// </summary>
	public ResourceLocationKind Kind => ResourceLocationKind.Directory;
}
