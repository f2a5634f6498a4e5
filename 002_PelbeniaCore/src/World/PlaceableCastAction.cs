namespace Pelbenia.Core.World;

/// <summary>
/// The placeable's cast action: runs the cast once and completes.
/// </summary>
public sealed class PlaceableCastAction : ObjectAction
{
    private SpellCast _cast;

    /// <summary>
    /// The cast is held as given and run on the first update.
    /// </summary>
    public PlaceableCastAction(SpellCast cast) => _cast = cast;

    internal override uint TargetObject => _cast.Target?.Id ?? GameWorld.Invalid;

    public SpellCast Cast => _cast;

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // Returning true right after the run completes the action, so a placeable's cast never
        // spans more than one update.
        world.RunPlaceableCast(self, _cast);
        return true;
    }
}
