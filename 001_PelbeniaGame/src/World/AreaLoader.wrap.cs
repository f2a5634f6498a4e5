using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

public sealed partial class AreaLoader
{
    public IReadOnlyList<RoomCullNode> CullNodes => _cullNodes;

    /// <summary>Wraps an object's visual in a node on the room cull list; a creature's box comes
    /// from its body model when no model is given.</summary>
    public RoomCullNode WrapForCulling(GameObject core, Node3D visual, MdlModel? model)
    {
        // Only creatures fall back to their body model; other kinds without a model stay bare.
        model ??= core is CreatureObject creature ? BodyModel(creature) : null;
        // A bare node is filed by position with a zero box centre.
        bool bare = model is null || VisBoxes.FiledByPosition(model.Classification);
        var box = bare ? Vector3.Zero : BoxCentre(model!);
        // Flyer marks models whose classification always draws.
        var node = new RoomCullNode { Name = $"Vis_{visual.Name}", Core = core, BoxCentre = box, Bare = bare, Flyer = model is not null && VisBoxes.AlwaysDrawn(model.Classification) };
        node.AddChild(visual);
        _cullNodes.Add(node);
        return node;
    }

    /// <summary>
    /// One box centre per model, computed once.
    /// </summary>
    private Vector3 BoxCentre(MdlModel model) => _boxCentres.TryGetValue(model, out var cached)
        ? cached : _boxCentres[model] = VisBoxes.InstanceBoxCentre(model);

    /// <summary>The sun model, its ambient and diffuse lights coloured from the area and kept
    /// following the world's override.</summary>
    private Node3D? BuildSun(AreaInfo area)
    {
        if (LoadModel("gidy_sun") is not { } model) return null;
        var sun = _builder.Build(model);
        // Placed far off the origin as a distant flare.
        sun.Position = new Godot.Vector3(4000f, 4500f, 7000f); // a distant cosmetic flare, off the origin
        sun.SetMeta(SceneLighting.StaticLightsMeta, true);
        // Every light under the sun model, at any depth.
        var lights = sun.FindChildren("*", "", true, false).OfType<ModelLight>().ToArray();
        ColourSun(lights, area.SunLight);
        sun.AddChild(new SunOverrideWatch(_world!, lights) { Name = "SunOverride" });
        return sun;
    }

    private static void ColourSun(ModelLight[] lights, (Vector3 Ambient, Vector3 Diffuse) colours)
    {
        // Only the ambient and diffuse lights named here are coloured; others keep their own
        // colour.
        foreach (var light in lights)
            if (light.Light.Name.Equals("gidy_sun_amb", StringComparison.OrdinalIgnoreCase)) light.Light.Color = colours.Ambient;
            else if (light.Light.Name.Equals("gidy_sun_diff", StringComparison.OrdinalIgnoreCase)) light.Light.Color = colours.Diffuse;
    }

    /// <summary>Recolours the sun whenever the world's sun light override changes.</summary>
    private sealed partial class SunOverrideWatch : Node
    {
        private readonly GameWorld _world;
        private readonly ModelLight[] _lights;
        /// <summary>
        /// Null at first: a world with no override leaves the area's colours in place.
        /// </summary>
        private (Vector3 Ambient, Vector3 Diffuse)? _applied;

        public SunOverrideWatch(GameWorld world, ModelLight[] lights)
        {
            _world = world;
            _lights = lights;
        }

        public override void _Process(double delta)
        {
            // Nullable tuples are compared by value, so the sun is recoloured once per change, not
            // once per frame.
            if (_world.SunLightOverride == _applied) return;
            _applied = _world.SunLightOverride;
            // Going back to no override leaves the last override's colours standing.
            if (_applied is { } colours) ColourSun(_lights, colours);
        }
    }
}
