/*
 * Exercises the animation code on models built in memory rather than read from files. The helpers
 * assemble node trees, meshes, keyed controllers, models and clips, and each fact hands them to
 * one piece and checks the result: supermodel lookup, node binding and posing, pose bounds, the
 * mine explosion, event markers, overlay weights, room loops, dangly meshes, head look and the
 * placeable animation queue. Every test builds its own models, so the only thing the tests share
 * is the cached reflection handle for a node's parent.
 */
using System.Numerics;
using System.Reflection;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Xunit;

namespace Pelbenia.Core.Tests.Animation;

public class AnimationTests {
    /// <summary>
    /// Node writes MdlNode.Parent through this handle, not by an assignment; the trailing ! means a
    /// missing property fails here, at class load.
    /// </summary>
    private static readonly PropertyInfo ParentOf = typeof(MdlNode).GetProperty(nameof(MdlNode.Parent))!;

    /// <summary>A node hung under <paramref name="parent"/>, as the model reader links them.</summary>
    private static MdlNode Node(string name, int number, MdlNode? parent = null, Vector3 position = default,
        MdlMesh? mesh = null, MdlLight? light = null, string? reference = null, params MdlController[] keys) {
        // A missing mesh or light goes in as null. Flags follow the mesh: Mesh when one is given,
        // Header otherwise. NameIndex simply reuses the node number.
        var node = new MdlNode {
            Name = name, NodeNumber = number, NameIndex = number, Position = position, Mesh = mesh!, Light = light!,
            ReferenceModel = reference!, Flags = mesh != null ? MdlNodeFlags.Mesh : MdlNodeFlags.Header,
        };
        node.Controllers.AddRange(keys);
        // Both sides of the link are set, so the node is reached from its parent's Children and
        // its Parent points back, as in a tree the reader built.
        if (parent != null) {
            parent.Children.Add(node);
            ParentOf.SetValue(node, parent);
        }
        return node;
    }

    /// <summary>
    /// Columns comes from the value count over the key count. For example, Keys(Position, [0, 1],
    /// 0,0,0, 0,0,2) gives 6 / 2 = 3 columns, one x, y, z triple per key. The division is integer,
    /// so mismatched lengths truncate.
    /// </summary>
    private static MdlController Keys(MdlControllerType type, float[] times, params float[] values) =>
        new() { Type = type, Columns = values.Length / times.Length, Bezier = false, Times = times, Values = values };

    /// <summary>
    /// Only the vertex positions vary between meshes; the mesh has no faces, empty textures, and
    /// Render on.
    /// </summary>
    private static MdlMesh Mesh(params Vector3[] at) => new() {
        Texture0 = "", Texture1 = "", Diffuse = Vector3.One, Ambient = Vector3.One, TransparencyHint = 0, Render = true,
        Shadow = false, Lightmapped = false, BackgroundGeometry = false, Beaming = false, RotateTexture = false,
        AnimateUv = false, UvDirection = Vector2.Zero, UvJitter = 0, UvJitterSpeed = 0, Positions = at, Faces = [],
    };

    /// <summary>
    /// scale becomes AnimationScale, the value the position-scale assertions multiply; an empty
    /// super means no supermodel.
    /// </summary>
    private static MdlModel Model(MdlNode root, string name = "m", string super = "", float scale = 1, params MdlAnimation[] clips) => new() {
        Name = name, SupermodelName = super, Classification = default, IsTsl = false, BoundsMin = default,
        BoundsMax = default, Radius = 1, AnimationScale = scale, Root = root, Animations = clips,
    };

    private static MdlAnimation Clip(string name, MdlNode root) =>
        new() { Name = name, Length = 1, TransitionTime = 0.25f, AnimationRoot = "", Events = [], Root = root };

    [Fact]
    public void AClipIsFoundUpTheSupermodelChain_ScaledByTheModelsBelowIt() {
        // The case-insensitive comparer lets names resolve in any case. "top" ends its chain at
        // "NULL", while "a" and "b" name each other as supermodels, forming a cycle.
        var models = new Dictionary<string, MdlModel>(StringComparer.OrdinalIgnoreCase) {
            ["middle"] = Model(Node("middle", 0), "middle", "top", 3, Clip("walk", Node("middle", 0))),
            ["top"] = Model(Node("top", 0), "top", "NULL", 5, Clip("default", Node("top", 0))),
            ["a"] = Model(Node("a", 0), "a", "b"),
            ["b"] = Model(Node("b", 0), "b", "a"),
        };
        // Names missing from the dictionary load as null, which stands for a model that failed to
        // load.
        var animations = new ModelAnimations(name => models.GetValueOrDefault(name));
        var child = Model(Node("child", 0), "child", "middle", 2);

        // "WALK" finds the clip named "walk", so clip names match without regard to case.
        var walk = animations.Find(child, "WALK")!;
        // No model in the chain has "run", so the lookup falls back to the "default" clip two
        // levels up, in "top".
        var fallback = animations.FindWithRootDefault(child, "run")!;

        // The scale multiplies the AnimationScale of the models below the clip's source. "walk"
        // lives in middle, so only the child's 2 counts. "default" lives in top, so it is 2 × 3 =
        // 6, and top's own 5 is left out.
        Assert.Equal(("walk", "middle", 2f), (walk.Animation.Name, walk.Source.Name, animations.PositionScale(child, walk)));
        Assert.Equal(("default", "top", 6f), (fallback.Animation.Name, fallback.Source.Name, animations.PositionScale(child, fallback)));
        // A chain broken by a model that didn't load takes no default, and a cycle ends the walk.
        Assert.Null(animations.FindWithRootDefault(Model(Node("orphan", 0), "orphan", "gone"), "run"));
        // The walk lists "a", then "b", and stops when b's supermodel "a" comes round again.
        Assert.Equal(["a", "b"], animations.Chain(models["a"]).Select(m => m.Name));
    }

    [Fact]
    public void AClipPosesTheNodesItAnimatesMatchedByNodeNumber() {
        // The model tree is root → arm(1) → hand(2), plus root → leg(3), with arm at x 1, hand at
        // y 1 and leg at z -1.
        var root = Node("root", 0);
        var arm = Node("arm", 1, root, new Vector3(1, 0, 0));
        Node("hand", 2, arm, new Vector3(0, 1, 0));
        Node("leg", 3, root, new Vector3(0, 0, -1));
        var model = Model(root);
        // The clip lists the root's children in another order than the model does.
        var clipRoot = Node("root", 0);
        Node("leg", 3, clipRoot, keys: Keys(MdlControllerType.Position, [0], 0, 0, 4));
        // In the clip, arm carries no keys. Hand moves from z 0 at time 0 to z 2 at time 1.
        Node("hand", 2, Node("arm", 1, clipRoot, keys: Keys(MdlControllerType.Position, [0, 1], 0, 0, 0, 0, 0, 2)));
        var clip = new AnimationClip(Clip("wave", clipRoot));

        var binding = AnimationBinding.For(model, clip);

        // A second request for the same model and clip returns the same object, so bindings are
        // cached.
        Assert.Same(binding, AnimationBinding.For(model, clip));
        // An entry of -1 marks a node the binding gives no track. The entries follow node numbers,
        // not the differing child order.
        Assert.Equal([-1, 1, -1, 0], binding.TrackOfNode);
        // The result (1,1,1) is arm's (1,0,0), plus hand's rest (0,1,0), plus the key halfway from
        // z 0 to 2. The lookup by "HAND" also shows that node names match in any case.
        Assert.Equal(new Vector3(1, 1, 1), NodePose.Sample(model, clip, "HAND", 0.5f)!.Value.Translation);
        // With no clip the rest pose stands: (1,0,0) + (0,1,0).
        Assert.Equal(new Vector3(1, 1, 0), NodePose.Sample(model, null, "hand", 0.5f)!.Value.Translation);
        Assert.Null(NodePose.Sample(model, clip, "tail", 0));
    }

    [Fact]
    public void APoseIsBoxedByItsVisibleMeshesWhereTheClipPutsThem() {
        var root = Node("root", 0);
        Node("body", 1, root, mesh: Mesh(new(-1, -1, 0), new(1, 1, 2)));
        // The faded mesh has an alpha key of 0, and its point at 10 lies outside the asserted box,
        // so the bounds leave it out.
        Node("faded", 2, root, mesh: Mesh(new Vector3(10, 10, 10)), keys: Keys(MdlControllerType.MeshAlpha, [0], 0));
        var clipRoot = Node("root", 0);
        Node("body", 1, clipRoot, keys: Keys(MdlControllerType.Position, [0], 0, 0, 1));

        // The body key lifts z by 1, and positionScale 2 doubles that to 2. The body's z range of
        // 0 to 2 therefore becomes 2 to 4.
        var box = PoseBounds.Compute(Model(root), new AnimationClip(Clip("idle", clipRoot)), positionScale: 2);

        Assert.Equal((new Vector3(-1, -1, 2), new Vector3(1, 1, 4)), box);
    }

    [Fact]
    public void AMineHoldsTheRisingBlastAtItsGround_AndLeavesTheRestRising() {
        var root = Node("mine", 0);
        Node("fx", 1, root, light: new MdlLight {
            FlareRadius = 0, Priority = 0, AmbientOnly = false, DynamicType = 0, AffectDynamic = false, Shadow = false, Flare = false, Fading = false,
        });
        Node("body", 2, root);
        var model = Model(root);
        // The light node "fx" gets z keys at times 0, 0.5 and 1 from fxHeights, while "body"
        // always rises from z 0 to 5.
        MdlAnimation Exploding(params float[] fxHeights) {
            var clipRoot = Node("mine", 0);
            Node("fx", 1, clipRoot, keys: Keys(MdlControllerType.Position, [0, 0.5f, 1], [.. fxHeights.SelectMany(z => new[] { 0f, 0, z })]));
            Node("body", 2, clipRoot, keys: Keys(MdlControllerType.Position, [0, 1], 0, 0, 0, 0, 0, 5));
            return Clip("explode", clipRoot);
        }
        var rising = Exploding(1, 3, 0.5f);

        var held = MineExplosion.AtTheMine(model, rising);

        // The fx heights 1, 3, 0.5 come back as 1, 1, 0.5: the rise to 3 is held at the first
        // height, and the drop to 0.5 is kept.
        Assert.Equal([0, 0, 1, 0, 0, 1, 0, 0, 0.5f], held.Root.Children[0].GetController(MdlControllerType.Position).Values);
        // The body node, which holds no light, keeps its rise to 5.
        Assert.Equal(5, held.Root.Children[1].GetController(MdlControllerType.Position).Values[5]);
        // The input clip still reads 3, so the held clip is a changed copy and the original is
        // untouched.
        Assert.Equal(3, rising.Root.Children[0].GetController(MdlControllerType.Position).Values[5]);
        var falling = Exploding(2, 1, 0);
        // Heights 2, 1, 0 never rise above the first, so the same clip object comes back
        // unchanged.
        Assert.Same(falling, MineExplosion.AtTheMine(model, falling));
    }

    [Fact]
    public void AMarkerFiresOnceWhenPlayReachesIt_AlsoAcrossTheWrap() {
        (float, string)[] events = [(0, "start"), (0.5f, "mid"), (1, "end")];
        List<string> fired = [];

        // The span from 0.2 to 0.5 fires "mid": a marker at the span's end counts.
        AnimationEvents.Crossed(events, 0.2f, 0.5f, 1, false, fired.Add);
        // The span from 0.5 to 0.6 fires nothing, because a marker at the span's start was already
        // fired by the previous span.
        AnimationEvents.Crossed(events, 0.5f, 0.6f, 1, false, fired.Add);
        // With wrapping, the span from 0.8 round to 0.1 fires "end" at 1, then "start" at 0.
        AnimationEvents.Crossed(events, 0.8f, 0.1f, 1, true, fired.Add);

        Assert.Equal(["mid", "end", "start"], fired);
    }

    [Fact]
    public void AnOverlayRisesOverItsTransition_AndAFireAndForgetOneFadesAtTwiceThatPastItsEnd() {
        // The weight rises by the step over the transition: 0.5 + 0.1 / 0.5 = 0.7.
        Assert.Equal(0.7f, OverlayLayer.Step(0.5f, false, false, 0.5f, 0.1f).Weight, 5);
        var (weight, spent) = OverlayLayer.Step(1, true, true, 0.5f, 0.1f, pastEnd: 0.05f);
        Assert.Equal((0.8f, false), (MathF.Round(weight, 5), spent));
        // A zero transition drops a fire-and-forget layer to weight 0 and marks it spent at once.
        Assert.Equal((0f, true), OverlayLayer.Step(1, true, true, 0, 0.1f));
        // Playing forward, 0.9 + 0.2 = 1.1 overshoots a length of 1 by 0.1. Playing backward, in
        // the next line, 0.1 - 0.2 reaches -0.1, also 0.1 past the start.
        Assert.Equal(0.1f, OverlayLayer.PastEnd(0.9f, 0.2f, 1, 1), 5);
        Assert.Equal(0.1f, OverlayLayer.PastEnd(0.1f, 0.2f, -1, 1), 5);
        // 0.15625 = 3·0.25² − 2·0.25³, the smoothstep curve.
        Assert.Equal(0.15625f, OverlayLayer.Eased(0.25f), 5);
    }

    [Fact]
    public void RoomLoopsStackInK1_AndOneReplacesThemAllInTsl() {
        var layers = new RoomLayers(["default", "AnimLoop1", "animloop3", "open"]);
        // "open" is not among the loops playing at load.
        Assert.Equal(["AnimLoop1", "default", "animloop3"], layers.Playing);

        // "animloop1" matches "AnimLoop1" without regard to case. The change carries index 0 and
        // no name.
        Assert.Equal(new RoomLoopChange(false, 0, null!), layers.Request("animloop1", GameKind.K1));
        Assert.False(layers.AtLoadLoops);
        // Asking again for a loop already requested changes nothing.
        Assert.Equal(RoomLoopChange.None, layers.Request("ANIMLOOP1", GameKind.K1));
        Assert.Equal(new RoomLoopChange(false, -1, "open"), layers.Request("open", GameKind.K1));
        // The requested loops move to the end of the playing list in the order they were asked
        // for.
        Assert.Equal(["default", "animloop3", "AnimLoop1", "open"], layers.Playing);
        // In TSL an unknown name still replaces every loop, and the change carries "default".
        Assert.Equal(new RoomLoopChange(true, -1, "default"), layers.Request("nothing", GameKind.TSL));
        // Restore with an unknown name reports false and leaves only "default" playing.
        Assert.False(layers.Restore(["unknown"]));
        Assert.Equal(["default"], layers.Playing);
    }

    [Fact]
    public void ADanglyVertexLagsItsNodeWithinItsLimitOnTheOriginalFrameGrid_AndATeleportSettlesIt() {
        var turned = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2);
        // The first vertex has weight 0 and the second 51. Displacement 2 bounds how far a vertex
        // may swing.
        var dangly = new DanglySimulation([Vector3.Zero, new(0, 0, -1)], [0, 51], displacement: 2, tightness: 1, period: 1);
        var stepper = new DanglyStepper();
        int Step(float dt, float x) {
            stepper.Advance(dangly, dt, new Vector3(x, 0, 0), turned, null);
            return stepper.LastSteps;
        }

        // The steps show a 1/30 s grid: the first 1/60 s runs no step, the second completes one,
        // and a full 1/30 s runs one.
        Assert.Equal([0, 1, 1], new[] { Step(1 / 60f, 0), Step(1 / 60f, 0), Step(1 / 30f, 0.5f) });
        Assert.Equal(Vector3.Zero, dangly.Positions[0]);
        // The node moved to x 0.5 while turned 90° about Z, so the lag shows on the vertex's local
        // Y.
        Assert.InRange(dangly.Positions[1].Y, 0.4f, 0.5f);
        // At 1/30 s per step, 0.5 s would be 15 steps, yet 3 run.
        Assert.Equal(3, Step(0.5f, 3));
        // A y of 1.6 stays within the displacement of 2.
        Assert.Equal(1.6f, dangly.Positions[1].Y, 4);
        Assert.False(dangly.Settled);
        // Back at its anchor rather than swung to its limit, moving on only by the speed it kept.
        Step(1 / 30f, 100);
        Assert.InRange(dangly.Positions[1].Y, -0.5f, 0.5f);
    }

    [Fact]
    public void ADanglyVertexLagsANodeThatIsNotTurned() {
        var dangly = new DanglySimulation([Vector3.Zero, new(0, 0, -1)], [0, 51], displacement: 2, tightness: 1, period: 1);
        var stepper = new DanglyStepper();
        foreach (var (dt, x) in new[] { (1 / 60f, 0f), (1 / 60f, 0f), (1 / 30f, 0.5f) })
            stepper.Advance(dangly, dt, new Vector3(x, 0, 0), Quaternion.Identity, null);

        // Unturned, the vertex trails the node's +x move on -x.
        Assert.InRange(dangly.Positions[1].X, -0.5f, -0.4f);
    }

    [Fact]
    public void AHeadLooksWithinItsArc_AndFadesBackToTheClipsOnceStopped() {
        // arcH 30 caps the yaw; arcV 120 is larger than HeadLook.MaxArc, as the ArcV assertion
        // shows.
        var look = new HeadLookController(arcH: 30, arcV: 120);

        look.Look(Quaternion.Identity, Quaternion.Identity, Vector3.Zero, new Vector3(10, 0, 10), 1 / 30f);
        // The target's bearing is clamped to the 30° arc, giving a yaw of -30. Its pitch is
        // atan(10/10) = 45°, which fits inside the vertical arc.
        Assert.Equal(-30f, look.Aim.Yaw, 3);
        Assert.Equal(45f, look.Aim.Pitch, 3);
        Assert.Equal(HeadLook.MaxArc, look.ArcV);

        look.Stop();
        var clips = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.3f);
        // Fading for the full FadeSeconds after Stop returns exactly the clips' rotation and marks
        // the look done.
        var faded = look.Fade(Quaternion.Identity, clips, HeadLook.FadeSeconds);
        Assert.True(look.Done);
        Assert.Equal(clips, faded);
    }

    /// <summary>
    /// The fake player records each call as text. It has every clip except "missing", and the test
    /// sets OneShotRunning itself.
    /// </summary>
    private sealed class Player : IPlaceableAnimationPlayer {
        public List<string> Played { get; } = [];
        public bool OneShotRunning { get; set; }
        public bool HasClip(string name) => name != "missing";
        public void PlayLoop(string name, float speed) => Played.Add($"loop {name} {speed}");
        public void PlayOnce(string name, float speed) => Played.Add($"once {name} {speed}");
    }

    [Fact]
    public void APlaceablePlaysItsOneShotsInTurn_ThenTheLoopItWasLastSentWaits() {
        string[] rows = ["on", "off", "open", "missing"];
        var player = new Player();
        List<int> started = [];
        // Ids 10000 to 10002 pick rows 0 to 2 here, as the played names "on", "off" and "open"
        // show. The predicate marks 10002 and 10003 as one-shots, and each started one-shot is
        // reported to the list.
        var client = new PlaceableAnimationClient(row => rows[row], id => id is 10002 or 10003, player, started.Add);

        client.Receive(10000, 1);
        // Row 3 names "missing", a clip the player lacks, so nothing of it is played or reported.
        client.Receive(10003, 1);
        client.Receive(10002, 0);
        client.Update();
        player.OneShotRunning = true;
        // A loop sent while a one-shot is still running is not played yet; the Update that follows
        // still plays nothing.
        client.Receive(10001, 2);
        client.Update();
        player.OneShotRunning = false;
        client.Update();

        // "loop off 2" plays only after the one-shot stops. The "open" one-shot, sent with 0,
        // plays at speed 1.
        Assert.Equal(["loop on 1", "once open 1", "loop off 2"], player.Played);
        Assert.Equal([2], started);
        Assert.False(client.Busy);
    }
}
