using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// A placeable's or door's tweak colour as a part tint: which objects take one, the field their parts are shaded
/// in, and which parts can carry it in their own shading.
/// </summary>
public static class ObjectTint
{
    /// <summary>The tint of an object's tweak colour when it uses one; null otherwise.</summary>
    public static Vector3? For(bool useTweakColor, uint tweakColor) =>
        useTweakColor ? ForceSightScene.TweakColor(tweakColor) : null;

    /// <summary>The tint of an object's tweak colour; only the second game's objects carry one.</summary>
    public static Vector3? For(GameKind game, bool useTweakColor, uint tweakColor) =>
        game == GameKind.TSL ? For(useTweakColor, tweakColor) : null;

    /// <summary>The field an object's parts are shaded in, tinted or not: a door's or a placeable's.</summary>
    public static ObjectFieldKind FieldFor(bool door, Vector3? tint) =>
        door ? ObjectFieldKind.Door : ObjectFieldKind.Placeable;

    /// <summary>Whether the object lighting draws a tint itself: on parts in a field, under its shading.</summary>
    public static bool Drawn(ObjectFieldKind field, ObjectShadingMode mode) =>
        field != ObjectFieldKind.None && mode == ObjectShadingMode.Pelbenia;

    /// <summary>Whether a part can carry a tint in its own shading: not through a lightmap, an environment map, a
    /// bump map or a skin.</summary>
    public static bool TintsPart(bool lightmapped, bool env, bool bumped, bool creature) =>
        !lightmapped && !env && !bumped && !creature;
}
