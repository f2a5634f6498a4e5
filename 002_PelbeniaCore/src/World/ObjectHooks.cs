namespace Pelbenia.Core.World;

/// <summary>Model hooks laid on a door or placeable. A door's hooks
/// follow its model's name, while a placeable's are named after its
/// model with the first four characters dropped</summary>
public static class ObjectHooks
{
    /// <summary>
    /// A model of four characters or fewer has no base, so its hooks become bare suffixes such as
    /// "_impact".
    /// </summary>
    private static string PlaceableBase(PlaceableObject placeable) =>
        placeable.Model.Length > 4 ? placeable.Model[4..] : "";

    /// <summary>Hook an object wears where a strike lands on it. A door
    /// uses its model's <c>impc</c>, a placeable its own
    /// <c>_impact</c>; anything else uses <c>impact</c></summary>
    public static string Impact(GameObject target) => target switch
    {
        DoorObject d => d.Model + "impc",
        PlaceableObject p => PlaceableBase(p) + "_impact",
        _ => "impact",
    };

    /// <summary>The hook a maintained beam spreads from. A door uses
    /// <c>impc</c> for body nodes 0 to 2 and <c>grnd</c> otherwise; a
    /// placeable uses <c>_hand</c>, <c>_impact</c>, <c>_head</c> or
    /// <c>_ground</c> by body node. Other objects have none</summary>
    public static string? BeamSource(GameObject source, int bodyNode) => source switch
    {
        DoorObject d => d.Model + (bodyNode is >= 0 and <= 2 ? "impc" : "grnd"),
        PlaceableObject p => PlaceableBase(p) + bodyNode switch
        {
            0 => "_hand",
            1 => "_impact",
            2 => "_head",
            _ => "_ground",
        },
        _ => null,
    };
}
