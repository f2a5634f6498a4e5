/*
 * A requirement either on another mod, optionally narrowed to a submod and a minimum version, or
 * on a named capability, with a factory method for each kind.
 */
namespace Pelbenia.Core.Mods;

public sealed record ModRequirement(
    ModRequirementKind Kind,
    string Name,
    string? MinVersion = null,
    string? Submod = null)
{
    public static ModRequirement OnMod(string id, string? minVersion = null, string? submod = null)
        => new(ModRequirementKind.Mod, id, minVersion, submod);

    public static ModRequirement OnCapability(string name)
        => new(ModRequirementKind.Capability, name);

    public override string ToString()
    {
        // Example: Name X, Submod s and MinVersion 2 give "X/s 2".
        var name = Submod is null ? Name : $"{Name}/{Submod}";
        return MinVersion is null ? name : $"{name} {MinVersion}";
    }
}
