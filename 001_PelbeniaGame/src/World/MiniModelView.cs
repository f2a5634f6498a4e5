using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Rendering;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>A <see cref="MiniModel"/>'s live form in the view tree, bound to the model's
/// own nodes: world transform, orientation pushes, emitter clips, light colours,
/// alpha and illumination are pushed each refresh. Procedural effects (flame streams,
/// impact sparks, fades, motors) stay where their keyframes live — on the nodes
/// themselves — which is what makes a placeable's flames fire without a script
/// ever touching a nozzle.</summary>
internal sealed class MiniModelView
{
    private readonly MiniModel _core;
    private readonly MiniModelPose _pose;
    private readonly MdlModel _model;
    private readonly Node3D[] _nodes;

    /// <summary>Per node: the rest scale, multiplied back in when
    /// <see cref="MiniModelPose"/> reports an orientation push (which carries no
    /// scale).</summary>
    private readonly float[] _restScale;

    /// <summary>Per node: the rest alpha and the last pushed fade fraction.
    /// Shared blended materials can't carry alpha, so a dim rest value rides
    /// the AnimAlpha parameter — narrowed GPU-side, never a clone.</summary>
    private readonly float[] _materialAlpha;
    private readonly float[] _fade;
    private readonly bool[] _blended;

    /// <summary>The node's non-null mesh, resolved once, and the last illumination
    /// vector the pose pushed — the parameter is written only when that changes.</summary>
    private readonly GeometryInstance3D[] _meshes;
    private readonly Vector3[] _illumWritten;

    /// <summary>Per node: whether each push key has ever fired, so a genuine push
    /// of <c>Vector3.Zero</c> still registers.</summary>
    private readonly bool[] _illumSent;

    // The emitters and keyed lights are keyed nodes, so a refresh walks the
    // handful of nodes whose keys fired since the last one.
    private readonly EmitterNode[][] _emitters;
    private readonly ClipRecord[] _emitterRecord;
    private readonly ModelLight[][] _lights;
    private readonly Vector3[] _lightWritten;
    private int _stamp;
    private int _detonations;
    private bool _placed, _removed;
    private List<EmitterNode>? _allEmitters;
    private bool _suppressed;

    public MiniModelView(MiniModel core, Node3D root, Func<Material, bool> blended, bool reused = false)
    {
        _core = core;
        _pose = core.Pose;
        _model = core.Model;
        Root = root;
        IReadOnlyList<MdlNode> nodes = _model.NodeList;
        int count = nodes.Count;
        Dictionary<MdlNode, Node3D> built = ModelBuilder.MapNodes(_model, root);
        _nodes = new Node3D[count];
        _restScale = new float[count];
        _materialAlpha = new float[count];
        _fade = new float[count];
        _blended = new bool[count];
        _meshes = new GeometryInstance3D[count];
        _illumWritten = new Vector3[count];
        _illumSent = new bool[count];
        _emitters = new EmitterNode[count][];
        _emitterRecord = new ClipRecord[count];
        _lights = new ModelLight[count][];
        _lightWritten = new Vector3[count];
        // Detonations the pose has already counted are not replayed by this view.
        _detonations = _pose.Detonations;
        for (int i = 0; i < count; i++)
        {
            MdlNode node = nodes[i];
            // Model nodes without a built counterpart stay null and are skipped by every later
            // per-node step.
            _nodes[i] = built.TryGetValue(node, out Node3D? n) ? n : null;
            _restScale[i] = ModelBuilder.RestScale(node) ?? 1f;
            if (reused && _nodes[i] != null)
            {
                // A pooled mini is rebuilt from its decoded — still cached — model, but the
                // parked instance had stopped MiniModel.Animate and ridden the hive-carrier's
                // level since. Snap the mapped nodes to the rest pose: Godot only makes a 3D
                // node's transform active once its basis or origin is assigned, so MapNodes's
                // identity wrappers and scaled root otherwise show up here as the carrier's pose.
                Basis restBasis = new Basis(GameSpace.Q(node.Orientation).Normalized());
                if (_restScale[i] != 1f)
                    restBasis = restBasis.Scaled(Godot.Vector3.One * _restScale[i]);
                _nodes[i].Transform = new Transform3D(restBasis, GameSpace.V(node.Position));
            }
            float restAlpha = MiniModelPose.RestAlpha(node);
            if (_nodes[i] is GeometryInstance3D mesh)
            {
                _meshes[i] = mesh;
                // A near-zero rest alpha counts as 1, so the division in ApplyFade never divides
                // by zero and a node authored invisible fades against full opacity.
                _materialAlpha[i] = restAlpha <= 0.001f ? 1f : restAlpha;
                _blended[i] = mesh is MeshInstance3D mi && mi.Mesh is { } mn && mn.GetSurfaceCount() > 0
                    && blended(mn.SurfaceGetMaterial(0));
                // A pooled remodel is rebuilt with the modeller's identity-transparency
                // singletons, so its fade reads as "at rest" and `ApplyFade` wouldn't
                // write it — leaving the previous occupant's faded opacity on the
                // shared material, which a placeable then restates rest-clear forever.
                _fade[i] = reused ? -1f : 1f;
                // Writes the rest alpha straight away; with the -1 sentinel a pooled node always
                // gets a write, since no clamped fraction equals -1.
                ApplyFade(i, mesh, restAlpha);
            }
            if (_nodes[i] is { } built3)
            {
                List<EmitterNode>? emitters = null;
                List<ModelLight>? lights = null;
                foreach (Node child in built3.GetChildren())
                {
                    switch (child)
                    {
                        case EmitterNode em: (emitters ??= new()).Add(em); break;
                        case ModelLight lit: (lights ??= new()).Add(lit); break;
                    }
                }
                _emitters[i] = emitters?.ToArray();
                _lights[i] = lights?.ToArray();
                if (lights != null)
                {
                    MdlController? lcc = node.GetController(MdlControllerType.LightColor);
                    // A colour controller needs at least one row of three columns; otherwise the
                    // light starts black, and a reused light is reset to that colour.
                    Vector3 col = lcc is { RowCount: > 0, Columns: >= 3 } ? lcc.RowVector3(0) : Vector3.Zero;
                    _lightWritten[i] = col;
                    if (reused)
                        foreach (ModelLight lit in lights)
                            lit.Light.Color = col;
                }
                if (reused && emitters != null)
                    foreach (EmitterNode em in emitters)
                        em.Rewind();
            }
        }
    }

    public Node3D Root { get; }

    /// <summary>Keep the view out of the scene while the module isn't — mirrors a
    /// retired unit's render declining to draw. Independent of the model's own
    /// animation hand-off: suppressing the idle pose of an exploder strips its
    /// disc <i>after</i> <see cref="MiniModelPose.RenderedVisible"/> has already
    /// said the detonation is due, which is what keeps the blast on screen.</summary>
    public bool Suppressed
    {
        get => _suppressed;
        // Visibility needs all three conditions: not suppressed, placed by a first pass, and not
        // removed. Clearing Suppressed before the first pass therefore leaves the root hidden.
        set { _suppressed = value; Root.Visible = !value && _placed && !_removed; }
    }

    /// <summary>Sink for trace lines; while it is unset, every call is a null test.</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>A node by model name, for the fixtures that drive a single child
    /// directly (a placeable's mine, the launcher cylinder). Resolved by model
    /// index through ModelBuilder's map — a live node's <c>Name</c> is scrambled
    /// at build time, so comparing names would find nothing.</summary>
    public Node3D? Find(string name)
    {
        MdlNode? node = _model.FindNode(name);
        int i = node != null ? _model.IndexOf(node) : -1;
        return i < 0 ? null : _nodes[i];
    }

    public void Sync()
    {
        if (_removed)
            return;
        if (_core.Removed) // taken — the node's model is destroyed, as the exe's render testing of a taken thing reads
        {
            _removed = true;
            Root.Visible = false;
            return;
        }
        MiniModelPose pose = _pose;
        // Nothing ran since the last refresh (a module parked between passes):
        // the pushed state is still the displayed one.
        if (_placed && pose.Stamp == _stamp)
            return;
        if (pose.Stamp == 0) // No pass ever ran this one — nothing to show yet.
        {
            Root.Visible = false;
            return;
        }
        // The exe places a unit and cycles its animations only inside one of its
        // passes — `MiniModel.Animate` below escapes before any of that. A model
        // that has never fired a pass is built but not yet part of the world, so
        // revealing it at world (0, 0, 0) would put a stray beacon under the
        // player's feet at instance build; keep it hidden until its first pass,
        // then let the animation take the default visibility back.
        if (!_placed && !Root.Visible && !_suppressed)
            Root.Visible = true;
        _placed = true;
        // The old stamp is kept so per-node change stamps newer than it count as pushes made since
        // this view last refreshed.
        int previous = _stamp;
        _stamp = pose.Stamp;
        Root.Transform = GameSpace.T(pose.World);
        for (int i = 0; i < _nodes.Length; i++)
        {
            if (_nodes[i] is not Node3D node)
                continue;
            if (pose.ChangedAt[i] > previous) // an orientation push (a launcher's aim, leveling, bob counter-tilt)
            {
                Quaternion q = GameSpace.Q(pose.Orientation[i]); // game quaternion to Godot, per shipped ModelBuilder
                Basis basis = new Basis(q.Normalized());
                if (_restScale[i] != 1f)
                    basis = basis.Scaled(Godot.Vector3.One * _restScale[i]);
                node.Transform = new Transform3D(basis, GameSpace.V(pose.Position[i]));
            }
            ClipRecord? top = pose.EmitterTop[i];
            // Clip records are compared by reference, so the same record already seen is not
            // replayed, while a new record with equal contents still restarts the emitters.
            if (top != null && !ReferenceEquals(top, _emitterRecord[i]) && _emitters[i] is { } emitters)
            {
                _emitterRecord[i] = top;
                foreach (EmitterNode em in emitters)
                    em.Animate(pose.EmitterControllers[i], pose.EmitterLoop[i]);
            }
            if (pose.LightKeyed[i])
            {
                // Lights are written only on a colour change, and _lightWritten starts at the rest
                // colour, so a first key equal to rest makes no write.
                if (_lights[i] is { } lights && pose.LightColor[i] != _lightWritten[i])
                {
                    Vector3 c = _lightWritten[i] = pose.LightColor[i];
                    foreach (ModelLight lit in lights)
                        lit.Light.Color = c;
                }
            }
            if (_meshes[i] is { } mesh)
            {
                // The trace below reads the alpha the model pushed onto its nodes,
                // which is the only value that says whether a module/placeable is
                // rendered faded or clear.
                if (ApplyFade(i, mesh, pose.Alpha[i]))
                    Trace?.Invoke($"[trace] minigame {_core.Name} {_model.NodeList[i].Name} alpha {pose.Alpha[i]:0.###}");
                // Unlike light colour, the first keyed illumination is always sent, even when it
                // is zero.
                if (pose.IllumKeyed[i] && (!_illumSent[i] || pose.Illum[i] != _illumWritten[i])) // thrust/stream have no illuminance key; the placeable's mine carries its cadence
                {
                    _illumSent[i] = true;
                    Vector3 c = _illumWritten[i] = pose.Illum[i];
                    InstanceUniforms.Set(mesh, SceneLighting.AnimIllumParam, new Godot.Vector4(c.X, c.Y, c.Z, 1f));
                }
            }
        }
        // Each burst counted since the last refresh fires once, so several detonations between
        // refreshes all play.
        while (_detonations < pose.Detonations) // a burn fired since the last refresh
        {
            Detonate();
            _detonations++;
        }
    }

    /// <summary>Narrows one node's displayed alpha and reports whether it changed.
    /// Blended materials are shared singletons, so fade rides the AnimAlpha
    /// instance uniform; opaque nodes keep the transparency pipeline's own fade.</summary>
    private bool ApplyFade(int i, GeometryInstance3D mesh, float alpha)
    {
        // The pushed alpha is divided by the rest alpha. For example, with a rest of 0.5 and a
        // pushed 0.25 the fade is 0.5; a pushed 0.5 or more clamps to 1.
        float fade = Math.Clamp(alpha / _materialAlpha[i], 0f, 1f);
        if (fade == _fade[i])
            return false;
        _fade[i] = fade;
        if (_blended[i])
        {
            // Mesh transparency goes back to zero so a fade left over from the opaque path does
            // not stack with the uniform.
            if (mesh.Transparency != 0f)
                mesh.Transparency = 0f;
            InstanceUniforms.Set(mesh, MaterialFactory.AnimAlphaParam, fade);
        }
        else
            mesh.Transparency = 1f - fade;
        // Alpha-zero authoring, not a hand-tuned per-model switch: several shipped
        // materials carry no transparency flag, so their opaque pipeline would still
        // draw the node's opaque geometry with zero opacity — the exhaust flames and
        // the fade-out discs that dissolve to nothing. A child aura or halo keeps its
        // node drawn, its own materials deciding how much shows.
        bool drawn = alpha > 0.001f || mesh.GetChildCount() > 0;
        if (mesh.Visible != drawn)
            mesh.Visible = drawn;
        return true;
    }

    /// <summary>Fires every emitter under the view's root for a detonation. The
    /// emitters are gathered once over the whole tree, so those outside the
    /// model's node map take part too.</summary>
    private void Detonate()
    {
        // Gathered on the first detonation and cached, so emitters added under the root afterwards
        // are not fired.
        _allEmitters ??= [.. Root.FindChildren("*", recursive: true, owned: false).OfType<EmitterNode>()];
        foreach (EmitterNode emitter in _allEmitters)
            emitter.Detonate();
    }
}
