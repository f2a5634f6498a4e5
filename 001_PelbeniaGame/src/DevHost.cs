using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Automation;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;
// The developer console, the performance overlay and the automation control server, as one
// object rather than state scattered across Main.
internal sealed partial class DevHost
{
    float _lastLuma;
    long _drawPipelinesMark;
    ControlServer? _controlServer;
    Dictionary<string, ControlCommand> _controlCommands;
    (ControlRequest, ControlReply)? _controlJob;
    long _controlLastTick;
    GameWorld? _controlArrivedWorld;
    long _controlArrivedFrame;
    List<ProbeLine>? _probeLines;
    int _probeNext;
    bool _probeBusy;
    bool _probeStay;
    bool _probeFinished;
    Regex? _failOn;
    long _failOnCursor;
    bool _controlLoadedOnce;
    bool _warpRequested;
    const string TestLibraryMarker = "pelbenia-test-library.txt";
    const string QueryUsage = "query leader | object TAG | inventory TAG [ITEMTAG] | conversation | world | perceived | minigame | camera | control [GUI/]TAG[#N] | gui [NAME] | rumble | memory [gc] [orphans] [wrappers] [uniforms] [textures] [caches] [shaderkeys] [path=TYPE] | frameorder [physics] [file=PATH] | OBJECT | OBJECT.PROP";
    const int DragFrames = 8;
    internal const string WorldObjectPrefix = "world/";
    const int WorldPointerFrames = 60;
    readonly Main _main;
    LineEdit? _console;
    RichTextLabel? _consoleLog;
    const int ConsoleLinesMax = 400;
    const int ConsoleLinesKept = 300;
    const float ConsoleLogMaxHeight = 0.4f;
    Rid _profileViewport;
    int _consoleHistoryIndex;
    bool _consoleByKey;
    Label? _fpsLabel;
    double _fpsRefresh;
    bool _wireframesGenerated;
    GameKind? _uiTheme;
    UiRoot? _galleryRoot;
    Control? _galleryKit;
    Control? _galleryShell;
    const int MaxOverflowLines = 40;
    const float OverflowTolerance = 1.5f;

    string FreeCam(string? arg)
    {
        // With no argument or an unknown word, the command toggles whatever state the free camera
        // is in now.
        var on = arg?.ToLowerInvariant() switch { "on" => true, "off" => false, _ => !_main._cameras.Free.Current };
        if (on != _main._cameras.Free.Current)
        {
            // Leaving the free camera needs a player camera to go back to, so the free camera
            // stays on without one.
            if (!on && _main._player is null)
                return "freecam: on (no player to return to)";
            _main._cameras.ToggleCamera();
        }
        return $"freecam: {(_main._cameras.Free.Current ? "on" : "off")}";
    }

    /// freecamat X Y Z LX LY LZ: fly the camera to the game-space eye point of the first three numbers,
    /// levelled toward the three after them. It also makes the free camera current.
    string FreeCamAt(ConsoleCall c)
    {
        var n = new float[6];
        for (var i = 0; i < 6; i++)
            if (!float.TryParse(c.Arg(i), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]))
                throw new ConsoleException($"freecamat: '{c.Arg(i)}' is not a number");
        var eye = new System.Numerics.Vector3(n[0], n[1], n[2]);
        var at = new System.Numerics.Vector3(n[3], n[4], n[5]);
        // Equal points give a zero look direction, which LookAlong cannot turn into an
        // orientation.
        if (at == eye)
            throw new ConsoleException("freecamat: the eye and the point looked at are the same");
        // The input is in game space and is converted once for the position and once for the
        // direction, so both agree on the axis mapping.
        _main._cameras.Free.Position = GameSpace.ToGodot(eye);
        _main._cameras.Free.LookAlong(GameSpace.ToGodot(at - eye));
        // This makes the free camera current directly, unlike the other camera commands, which go
        // through ToggleCamera.
        _main._cameras.Free.MakeCurrent();
        return FormattableString.Invariant($"freecam: at {n[0]:0.##},{n[1]:0.##},{n[2]:0.##} looking at {n[3]:0.##},{n[4]:0.##},{n[5]:0.##}");
    }

    /// bladecam CREATURE [angle] [distance] [turn]: parks the free camera where a round blade's geometry
    /// can be judged, in the blade's plane. `angle` is degrees round the edge axis [0 sweeps the edge, 90
    /// the face]; `distance` how far out; `turn` degrees round the blade itself.
    string BladeCam(GameObject obj, float angle, float distance, float turn)
    {
        var area = _main._area; if (area is null) throw new ConsoleException("bladecam: no area");
        RoundSaberBlade? found = null;
        foreach (var creature in area.Creatures)
        {
            // An invalid visual means the model was freed; its weapons are skipped rather than
            // touched.
            if (!ReferenceEquals(creature.Core, obj) || !GodotObject.IsInstanceValid(creature.Visual.Visual)) continue;
            foreach (var weapon in creature.Visual.Weapons)
            {
                if (GodotObject.IsInstanceValid(weapon.Root) && weapon.Root.GetNodeOrNull<RoundSaberBlade>("RoundBlades") is { } blades)
                {
                    // The break leaves the weapon loop only, so when one object has several views,
                    // the last one holding blades wins.
                    found = blades; break;
                }
            }
        }
        // A blade node that reports no ends counts as no blade at all.
        if (found is null || !found.TryBladeEnds(out var near, out var far))
            throw new ConsoleException($"bladecam: {obj} shows no blade");
        var middle = (near + far) / 2f;
        var edge = (far - near).Normalized();
        var side = edge.Cross(Vector3.Up);
        // When the blade edge is near vertical, its cross with Up is near zero, so the side axis
        // falls back to the cross with Right; without this the normalize would blow up on a zero
        // vector.
        side = side.LengthSquared() > 1e-4f ? side.Normalized() : edge.Cross(Vector3.Right).Normalized();
        side = side.Rotated(edge, Mathf.DegToRad(turn));
        var radians = Mathf.DegToRad(angle);
        // The eye sits on the circle of radius `distance` in the plane of edge and side: angle 0
        // puts it straight along the edge, 90 straight out to the side; for example angle 90 and
        // distance 2 place it 2 units off the middle, square to the edge.
        var eye = middle + distance * (Mathf.Cos(radians) * edge + Mathf.Sin(radians) * side);
        // The toggle only switches to the free camera; it never switches back.
        if (!_main._cameras.Free.Current) _main._cameras.ToggleCamera();
        _main._cameras.Free.GlobalPosition = eye;
        _main._cameras.Free.LookAlong(middle - eye);
        static string As(Vector3 v)
        {
            var g = GameSpace.ToGame(v);
            return string.Create(CultureInfo.InvariantCulture, $"{g.X:0.00},{g.Y:0.00},{g.Z:0.00}");
        }
        return $"bladecam: blade {As(near)}..{As(far)} camera {As(eye)}";
    }


    /// Parks the free camera off a named skeleton node, placed along the character's own facing turned by
    /// `turn` degrees and raised by `height`, looking back at the node.
    string NodeCam(GameObject obj, string node, float distance, float turn, float height = 0)
    {
        var area = _main._area; if (area is null) throw new ConsoleException("nodecam: no area");
        AnimatedModel? model = null;
        foreach (var creature in area.Creatures)
            if (ReferenceEquals(creature.Core, obj) && GodotObject.IsInstanceValid(creature.Visual.Visual))
                model = creature.Visual.Visual;
        // A missing model and an unknown node name both end in the same error.
        if (model?.NodeGlobalPosition(node) is not { } at) throw new ConsoleException($"nodecam: {obj} has no node {node}");
        var facing = obj.Facing + Mathf.DegToRad(turn);
        // The facing becomes a game-space direction (-sin, cos, 0), so facing 0 points along game
        // +Y, and the area root's basis turns it into Godot space before it is normalized.
        var look = (area.Root.GlobalBasis * new Vector3(-Mathf.Sin(facing), Mathf.Cos(facing), 0)).Normalized();
        // The height is added after the offset along the facing, so the camera rises straight up
        // and the horizontal distance stays `distance`.
        var eye = at + distance * look + new Vector3(0, height, 0);
        if (!_main._cameras.Free.Current) _main._cameras.ToggleCamera();
        _main._cameras.Free.GlobalPosition = eye;
        _main._cameras.Free.LookAlong(at - eye);
        static string V(Vector3 v) { var g = GameSpace.ToGame(v); return string.Create(CultureInfo.InvariantCulture, $"{g.X:0.00},{g.Y:0.00},{g.Z:0.00}"); }
        return $"nodecam: {node} at {V(at)} camera {V(eye)}";
    }

    /// The play-mode view of a creature already loaded in the area, when its model is still valid.
    CreatureView? ViewOf(GameObject obj)
    {
        var area = _main._area;
        if (area is null) return null;
        foreach (var creature in area.Creatures)
            if (ReferenceEquals(creature.Core, obj) && GodotObject.IsInstanceValid(creature.Visual.Visual)) return creature;
        return null;
    }

    /// The centre of a creature's separate head, framed level from the front — where seams in an added
    /// head's skin show.
    string FaceCam(GameObject obj, float distance, float turn, float height)
    {
        var view = ViewOf(obj);
        if (view?.Visual.Head is not { } head || !GodotObject.IsInstanceValid(head))
            throw new ConsoleException($"facecam: {obj} has no separate head");
        // With no head bounds, both corners are zero and the camera aims at the head node's own
        // origin.
        var (min, max) = view.Visual.HeadBounds ?? (System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero);
        var at = head.ToGlobal(GameSpace.V((min + max) / 2));
        // Straight ahead, flattened to the horizontal.
        var horizontal = view.Visual.Visual.GlobalTransform.Basis * GameSpace.V(System.Numerics.Vector3.UnitY);
        horizontal = new Vector3(horizontal.X, 0, horizontal.Z);
        // When the model faces straight up or down, nothing horizontal is left, so Godot's forward
        // is used instead of normalizing a zero vector.
        horizontal = horizontal.LengthSquared() > 1e-6f ? horizontal.Normalized() : Vector3.Forward;
        horizontal = horizontal.Rotated(Vector3.Up, Mathf.DegToRad(turn));
        var eye = at + distance * horizontal + new Vector3(0, height, 0);
        if (!_main._cameras.Free.Current) _main._cameras.ToggleCamera();
        _main._cameras.Free.GlobalPosition = eye;
        _main._cameras.Free.LookAlong(at - eye);
        static string V(Vector3 v) { var g = GameSpace.ToGame(v); return string.Create(CultureInfo.InvariantCulture, $"{g.X:0.00},{g.Y:0.00},{g.Z:0.00}"); }
        return $"facecam: head {V(at)} camera {V(eye)}";
    }

    /// The name of the bump light the area's lighting gives `obj`'s model: its creature model when one is
    /// loaded, otherwise its placeable's or interactable's. Empty when there is none.
    string BumpLight(GameObject obj)
    {
        var area = _main._area;
        if (area is null) return "";
        var view = ViewOf(obj);
        // A creature view's model comes first; placeables and then interactables are only searched
        // when no creature view exists.
        Node3D? node = view is null ? area.Loader.PlaceableVisual(obj) ?? area.Loader.InteractableFor(obj)?.Visual
            : GodotObject.IsInstanceValid(view.Visual.Visual) ? view.Visual.Visual : null;
        // The placeable or interactable node can be already freed, so it is checked for validity
        // as well as null.
        if (node is null || !GodotObject.IsInstanceValid(node)) return "";
        return area.Lighting.BumpLightName(node) ?? "";
    }

    /// The skin state worth listing in a report: the head's own texture override, the body texture taken
    /// for the alignment, and the alignment it was last shown under.
    string Skin(GameObject obj)
    {
        // Only creatures with a separate head report skin; all others give an empty string.
        if (ViewOf(obj) is not { } view || view.Visual.Head is null) return "";
        var a = view.Visual.Alignment;
        return $"head {view.Visual.Head.TextureOverride ?? "own"} body {a.BodyTexture ?? "normal"} at {a.LastGoodEvil}";
    }

    /// Built emitters (how many are drawing and how many are mask-only), under an object's model and its head's.
    string Emitters(GameObject obj)
    {
        if (ViewOf(obj) is not { } view || !GodotObject.IsInstanceValid(view.Visual.Visual)) return "";
        var built = 0; var drawing = 0; var mask = 0;
        void Count(AnimatedModel model)
        {
            foreach (var (_, emitter) in model.Emitters)
            {
                if (!GodotObject.IsInstanceValid(emitter)) continue;
                built++;
                // Drawing needs visibility in the tree and at least one visible instance; a
                // mask-only emitter can count both as drawing and as mask.
                if (emitter.IsVisibleInTree() && emitter.Multimesh is { } mesh && mesh.VisibleInstanceCount > 0) drawing++;
                if (emitter.MaskOnly) mask++;
            }
        }
        Count(view.Visual.Visual);
        // The head carries its own emitters, so it is counted into the same totals as the body.
        if (view.Visual.Head is { } head && GodotObject.IsInstanceValid(head)) Count(head);
        return $"built {built} drawing {drawing} mask {mask}";
    }

    static ConsoleRegistry ConsoleCommands => DebugCommands.Registry;

    // How many of the 88 movie flags are set, and the eleven bytes of movies.ini's [shown] section that hold them.
    static string MoviesShownLine(Pelbenia.Core.Movies.MoviesShown shown)
    {
        // Eleven bytes of eight bits give the 88 flags counted here.
        var flagged = Enumerable.Range(0, 88).Count(shown.IsShown);
        var bytes = Enumerable.Range(0, 11).Select(i => shown[i].ToString(CultureInfo.InvariantCulture)).ToArray();
        return $"movies.shown: flagged={flagged} bytes={string.Join(',', bytes)}";
    }

    /// <summary>
    /// The reverb player can be freed while still referenced, so a freed player is reported as off.
    /// </summary>
    string ReverbLine() => _main._reverb is { } player && GodotObject.IsInstanceValid(player)
        ? player.Describe()
        : "reverb: off";

    /// compare_clip_lengths: the world's recorded clip lengths checked against the clips of each
    /// creature's loaded model, when the area has one.
    string ClipLengthsCheck(ConsoleCall c) => c.World.ClipLengths.Compare(
        core => _main._area?.Loader.ViewOf(core) is { } view
            ? name => view.Visual.Resolve(name)?.Clip.Length
            : null, 8);

}
