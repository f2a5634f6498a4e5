using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;

namespace Pelbenia.Game;

/// <summary>
/// The engine side of the developer console: the commands that answer about the engine's own
/// state - lighting reports, culling and grass toggles, the warp - and the console session the
/// menu's panel runs lines through.
/// </summary>
internal sealed partial class DevHost
{
    /// <summary>A live creature's light evaluation as seen by the render shader.</summary>
    internal string ViewCreatureLight(GameObject obj)
    {
        // Each channel is clamped to 0..1 and then scaled to 0..255, so an over-bright channel of
        // 1.4 prints as 255 and a negative one as 0.
        static string C(System.Numerics.Vector3 o) =>
            string.Create(CultureInfo.InvariantCulture,
                $"{System.Math.Clamp(o.X, 0f, 1f) * 255f:0},{System.Math.Clamp(o.Y, 0f, 1f) * 255f:0},{System.Math.Clamp(o.Z, 0f, 1f) * 255f:0}");

        var area = _main._area;
        if (area == null)
            return "";
        foreach (var creature in area.Creatures)
        {
            // Only the view whose core is this very object counts, and a freed Godot visual is
            // skipped rather than read.
            if (!ReferenceEquals(creature.Core, (object?)obj) || !Godot.GodotObject.IsInstanceValid(creature.Visual.Visual))
                continue;
            // A null list means the lighting holds nothing for this mesh, which the report gives
            // as "none" rather than an empty answer.
            var held = area.Lighting.HeldLights(creature.Visual.Visual);
            if (held == null)
                return "none";
            // The creature's held lights, each at its weight, and the field's sample when the volume holds one.
            var array = new Pelbenia.Core.Lighting.CreatureLighting.Light[held.Count];
            for (var i = 0; i < held.Count; i++)
            {
                var l = held[i].Light;
                // The weight is folded into the colour, so a light held at weight 0.5 enters the
                // evaluation at half its colour with a scale of 1.
                array[i] = new(l.Position, l.Radius, l.Color * held[i].Weight, l.AmbientOnly,
                    Pelbenia.Core.Lighting.CreatureLighting.ClassOf(l), 1f);
            }
            // The sample point is lifted above the object's origin by the height the field view
            // reads for it; the normal faces straight up.
            var centre = obj.Position + new System.Numerics.Vector3(0f, 0f, Pelbenia.Game.Rendering.LightFieldView.ReadHeight(obj));
            var normal = System.Numerics.Vector3.UnitZ;
            var volume = area.LightField?.Volume;
            // The field parameters come from the same values the render side uses, so the report
            // follows any change made there.
            var (lf, lb, level, ratio, smooth) = Pelbenia.Game.Rendering.CreatureFieldShading.Values;
            // With no volume the samples fall back to their defaults and the flag tells the
            // evaluation the field is absent.
            var r = Pelbenia.Core.Lighting.CreatureLighting.Evaluate(
                centre, normal, volume != null,
                volume?.Sample(centre, normal) ?? default, volume?.SampleMean(centre) ?? default,
                area.Lighting.Ambient, System.Numerics.Vector3.One, System.Numerics.Vector3.One, array,
                lf, lb, level, ratio, smooth, Pelbenia.Game.Rendering.LightFieldView.BlendAt(volume, centre));
            return string.Create(CultureInfo.InvariantCulture,
                $"ratio={r.Ratio:0.000} scale={r.Scale:0.000} lit={C(r.Lit)} ref={C(r.Reference)} static={C(r.StaticLights)} effect={C(r.EffectLights)}");
        }
        // An object with no live view among the area's creatures gives an empty answer, the same
        // as no area at all.
        return "";
    }

    /// <summary>An object whose mesh is filed into the field - a door or a placeable - evaluated as its shader does:
    /// the same mesh as though out of the field, its bands in the shader's own arithmetic, its held lights all in both.</summary>
    internal string ViewObjectLight(GameObject obj)
    {
        // Unlike the creature report, this clamps to 0..9 before scaling, so values above one
        // survive; a channel of 2 prints as 510 and anything above 9 caps at 2295.
        static string C(System.Numerics.Vector3 gx) =>
            string.Create(CultureInfo.InvariantCulture,
                $"{System.Math.Clamp(gx.X, 0f, 9f) * 255f:0},{System.Math.Clamp(gx.Y, 0f, 9f) * 255f:0},{System.Math.Clamp(gx.Z, 0f, 9f) * 255f:0}");

        var area = _main._area;
        if (area == null || obj is not (DoorObject or PlaceableObject))
            return "";
        var visual = area.Loader.ObjectVisual(obj);
        if (visual == null || !Godot.GodotObject.IsInstanceValid(visual))
            return "";
        var held = area.Lighting.HeldLights(visual);
        // A null held list yields an empty array, so the loop below never dereferences held when
        // it is null.
        var lights = new Pelbenia.Core.Lighting.CreatureLighting.Light[held?.Count ?? 0];
        for (var i = 0; i < lights.Length; i++)
        {
            var l = held![i].Light;
            lights[i] = new(l.Position, l.Radius, l.Color * held[i].Weight, l.AmbientOnly,
                Pelbenia.Core.Lighting.CreatureLighting.ClassOf(l), 1f);
        }
        var door = obj is DoorObject;
        var kind = door ? Pelbenia.Core.Lighting.ObjectFieldKind.Door : Pelbenia.Core.Lighting.ObjectFieldKind.Placeable;
        var point = door ? Pelbenia.Core.Lighting.ObjectShading.DoorCentre(obj.Position)
                         : Pelbenia.Core.Lighting.ObjectShading.PlaceableCentre(obj.Position);
        // The normal is the facing turned into the ground plane: facing 0 points along +Y, and a
        // quarter turn points along -X.
        var normal = new System.Numerics.Vector3(-System.MathF.Sin(obj.Facing), System.MathF.Cos(obj.Facing), 0f);
        var volume = area.LightField?.Volume;
        var p = Pelbenia.Game.Rendering.ObjectFieldShading.Values;
        var level = area.Loader.LevelAt(point);
        const float Black = 0.1f;
        // A tone level of exactly 1 means untoned and takes no black floor; any other level
        // carries the 0.1 floor.
        Pelbenia.Core.Lighting.ObjectLighting.Result At(System.Numerics.Vector3 n, System.Numerics.Vector3 toneCapRgb, float toneLv) =>
            Pelbenia.Core.Lighting.ObjectLighting.Evaluate(point, n, volume != null,
                volume?.Sample(point, n) ?? default, volume?.SampleMean(point) ?? default, area.Lighting.Ambient,
                System.Numerics.Vector3.One, System.Numerics.Vector3.One, toneCapRgb,
                toneLv, kind, lights, p,
                toneLv == 1f ? 0f : Black, Pelbenia.Game.Rendering.LightFieldView.BlendAt(volume, point));
        // The tone level is derived from the field ratio and the walkmesh level at the point, and
        // a point with no level still gets a value.
        var toneLevel = Pelbenia.Core.Lighting.ObjectLighting.Level(p.Ratio, level, Black);
        // Three evaluations: untoned, toned toward the front, and toned toward the back, all at
        // the same point and with the same lights.
        var plain = At(normal, System.Numerics.Vector3.Zero, 1f);
        var tone = At(normal, System.Numerics.Vector3.One, toneLevel);
        var toneBack = At(-normal, System.Numerics.Vector3.One, toneLevel);
        var meshes = new System.Text.StringBuilder();
        foreach (var m in visual.FindChildren("*", "MeshInstance3D", true, false).OfType<Godot.MeshInstance3D>())
        {
            var mesh = m.Mesh;
            if (mesh == null || mesh.GetSurfaceCount() == 0)
                continue;
            // Only the first surface's material is read; a mesh whose first material is not a
            // shader material is left out of the list.
            if (!(mesh.SurfaceGetMaterial(0) is Godot.ShaderMaterial sm))
                continue;
            var t = sm.GetShaderParameter(Pelbenia.Game.Rendering.ObjectFieldShading.ToneParam).AsSingle();
            // Each mesh is tagged "o" when its material is not an object-field one, "tN" with the
            // tone scaled to 0..255 when toned, and "p" when plain.
            meshes.Append(meshes.Length > 0 ? "," : "").Append(m.Name).Append(':')
                .Append(!area.Loader.Materials.IsObjectField(sm) ? "o" : t > 0f ? $"t{t * 255f:0}" : "p");
        }
        if (door)
        {
            // The distinct factors the doorway's toned object-field meshes are lit by.
            var factors = new System.Text.StringBuilder();
            // This walk repeats the one above, but it keeps only object-field meshes, since only
            // those carry a factor.
            foreach (var m in visual.FindChildren("*", "MeshInstance3D", true, false).OfType<Godot.MeshInstance3D>())
            {
                var mesh = m.Mesh;
                if (mesh == null || mesh.GetSurfaceCount() == 0)
                    continue;
                if (!(mesh.SurfaceGetMaterial(0) is Godot.ShaderMaterial sm) || !area.Loader.Materials.IsObjectField(sm))
                    continue;
                var t = sm.GetShaderParameter(Pelbenia.Game.Rendering.ObjectFieldShading.ToneParam).AsSingle();
                if (t > 0f)
                {
                    // Factors are compared as two-decimal strings, so tones giving 1.004 and 1.001
                    // collapse into a single "1.00".
                    var factor = p.X(kind, t).ToString("0.00", CultureInfo.InvariantCulture);
                    if (!factors.ToString().Split(',').Contains(factor))
                        factors.Append(factors.Length > 0 ? "," : "").Append(factor);
                }
            }
            // A door reports no tone values; with no toned mesh its factor reads as 1.
            return string.Create(CultureInfo.InvariantCulture,
                $"meshes={meshes} rule=one x={(factors.Length > 0 ? factors.ToString() : "1")} " +
                $"plain_ratio={plain.Ratio:0.000} plain_lit={C(plain.Lit)} plain_ref={C(plain.Reference)} " +
                $"lights={DescribeHeldLights(held)}");
        }
        return string.Create(CultureInfo.InvariantCulture,
            $"meshes={meshes} level={(level is float v0 ? (v0 * 255f).ToString("0", CultureInfo.InvariantCulture) : "none")} " +
            $"plain_ratio={plain.Ratio:0.000} plain_lit={C(plain.Lit)} plain_ref={C(plain.Reference)} " +
            $"tone_g={toneLevel:0.00} tone_ratio={tone.Ratio:0.000} tone_lit={C(tone.Lit)} tone_lit_back={C(toneBack.Lit)} tone_ref={C(tone.Reference)} " +
            $"lights={DescribeHeldLights(held)}");
    }

    /// <summary>How many coloured lights weighting the object's mesh now pass the filter.</summary>
    string ViewSaberLights(GameObject obj, Func<Pelbenia.Core.Lighting.SceneLight, bool> which)
    {
        var area = _main._area;
        if (area == null)
            return "";
        Godot.Node3D? visual = null;
        // A creature's mesh is its view's; any other object's is the loader's.
        if (obj is CreatureObject)
        {
            // The loop does not stop at the first match, so if more than one view holds this
            // object the last valid one is used.
            foreach (var c in area.Creatures)
                if (ReferenceEquals(c.Core, (object?)obj) && Godot.GodotObject.IsInstanceValid(c.Visual.Visual))
                    visual = c.Visual.Visual;
        }
        else
            visual = area.Loader.ObjectVisual(obj);
        if (visual == null || !Godot.GodotObject.IsInstanceValid(visual))
            return "";
        var held = area.Lighting.HeldLights(visual);
        if (held == null)
            return "";
        var n = 0;
        // Only a light held at positive weight that has a colour and passes the caller's filter is
        // counted.
        foreach (var a in held)
            if (a.Weight > 0f && a.Light.HasColor && which(a.Light))
                n++;
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The engine's count of creature-only lights held on a creature's mesh.</summary>
    string ViewPulseLights(GameObject obj)
    {
        var area = _main._area;
        if (area == null)
            return "";
        foreach (var creature in area.Creatures)
            if (ReferenceEquals(creature.Core, obj) && Godot.GodotObject.IsInstanceValid(creature.Visual.Visual))
                return area.Lighting.HeldCreaturesOnly(creature.Visual.Visual)?.ToString(CultureInfo.InvariantCulture) ?? "";
        return "";
    }
    /// <summary>
    /// Any answer that begins "can't " is raised as a console error, so it arrives as a rejected
    /// result and never as plain text.
    /// </summary>
    static string Checked(string answer) =>
        !answer.StartsWith("can't ", System.StringComparison.Ordinal) ? answer :
        throw new ConsoleException(answer);

    static string Unquote(string text)
    {
        // A console line's one shell-like rule: double quotes keep what is between together and are
        // not themselves part of the command - msgbox quotes its text so it can hold several words.
        text = text.Trim();
        // Quotes are removed only when they open and close the trimmed text; a lone quote, or one
        // inside, stays as typed.
        return text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
    }

    /// <summary>A line typed in the panel: one that defers lands in the open session's list, paired
    /// on Close against the answer it finally produced (a rejected line leaves no answer to pair).</summary>
    ConsoleResult RunPanelConsole(string line)
    {
        // Deferral shows up only as a rise in the session's count, so a line is recorded only when
        // it added a deferred answer.
        var before = ConsoleCommands.Session.DeferredCount;
        var result = ExecuteConsole(line, ConsoleCommands.Session.Context, panel: true);
        if (ConsoleCommands.Session.DeferredCount > before)
            _deferredConsoleLines.Add(line);
        return result;
    }

    /// <summary>Run one console line outside the panel; its answer lands in the console log.</summary>
    internal void RunConsole(string line) => ExecuteConsole(line);

    /// <summary>Run one parsed console line against the current instance's world; the answer shows in
    /// the panel's Output when it came from the panel, and lands in the log.</summary>
    internal ConsoleResult ExecuteConsole(string line, ConsoleContext? context = null, bool panel = false)
    {
        // Any console line unsettles the orbit camera before it runs.
        _main._cameras.Orbit?.Unsettle();
        ConsoleResult result;
        try
        {
            // No command answered: either no module is loaded or the command or target is unknown.
            result = ConsoleCommands.Execute(_main._area?.World, line, context)
                     ?? new ConsoleResult(_main._area == null
                         ? "no module loaded"
                         : "unknown command or object '" + ConsoleLine.Parse(line).Target + "' (help)", Failed: true);
        }
        catch (Exception e)
        {
            // Any exception becomes a rejected answer with its message, so one bad line never
            // escapes the console.
            result = new ConsoleResult(e.Message, Failed: true);
        }
        ShowConsoleAnswer(line, result, panel);
        return result;
    }

    /// <summary>A line's one presentation: the Output panel's lines (the answer marked when it
    /// failed) and the console log's line and answer.</summary>
    void ShowConsoleAnswer(string line, ConsoleResult result, bool panel)
    {
        // A boost answer starts the mini-game camera's log.
        if (result.Text.StartsWith("boost: ", System.StringComparison.Ordinal))
            _main.StartMiniGameCameraLog();
        var text = result.ToString();
        if (panel)
        {
            // The echo of the line is never marked failed; only the answer takes the failure mark.
            AppendConsoleLines("> " + line, false);
            if (text.Length > 0)
                AppendConsoleLines(text, result.Failed);
        }
        ConsoleLog.Print("console> " + line + "\n" + text);
    }

    /// <summary>Opening the menu's console panel opens a session on the current world, the hovered
    /// object and whether a mini-game runs.</summary>
    void OpenConsoleSession() =>
        ConsoleCommands.Session.Open(_main._area?.World, _main._interaction?.Hovered?.Core, _main.InMiniGame);

    /// <summary>Closing the panel shows the answers the session deferred while it was open,
    /// paired against the lines they came from.</summary>
    void CloseConsoleSession()
    {
        var answers = ConsoleCommands.Session.Close();
        var lines = _deferredConsoleLines.ToArray();
        _deferredConsoleLines.Clear();
        // Answers are paired with lines by their position; an answer beyond the recorded lines is
        // shown as "(deferred)".
        for (var i = 0; i < answers.Count; i++)
            ShowConsoleAnswer(i < lines.Length ? lines[i] : "(deferred)", answers[i], panel: true);
    }

    /// <summary>A world going away: the session's deferred lines for it are dropped and the session
    /// forgets it.</summary>
    internal void ForgetConsoleWorld(GameWorld world)
    {
        // Lines are dropped only when the forgotten world is the one the session holds.
        if (ReferenceEquals(ConsoleCommands.Session.World, world))
            _deferredConsoleLines.Clear();
        ConsoleCommands.Session.Forget(world);
    }

    string Warp(string module, string? waypoint)
    {
        // The module's name in whatever case; the warp reports and loads the catalog's entry.
        var match = _main._modules.FirstOrDefault(m => m.Equals(module, System.StringComparison.OrdinalIgnoreCase))
                     ?? throw new ConsoleException("no module '" + module + "'");
        // The flags are set at once, but the load itself waits for the deferred call.
        _warpRequested = true;
        ControlState.Arrived = false;
        // LoadModule frees the loaded scene and the data it is built from: on the main thread.
        Godot.Callable.From(() =>
        {
            _warpRequested = false;
            _main.CloseFrontEnd();
            // A waypoint turns into a transition link into the matched module; without one the
            // module loads at its default entry.
            _main.LoadModule(match, waypoint == null ? null : new Pelbenia.Core.Game.TransitionLink(match, waypoint, 0));
        }).CallDeferred();
        return "warping to " + match + (waypoint == null ? "" : " at " + waypoint);
    }

    string WhereAmI()
    {
        // With no area or no leader this throws before anything else is read.
        var leader = _main._area?.World.Leader ?? throw new ConsoleException("no player");
        return $"module {_main._area.ModuleName}, area {_main._area.AreaName}, position {leader.Position.X:0.00}, {leader.Position.Y:0.00}, {leader.Position.Z:0.00}, facing {Godot.Mathf.RadToDeg(leader.Facing):0}\n" +
               $"{_main._install?.Game}, rooms {_main._area.RoomCount}, objects {_main._area.ObjectCount}, load warnings {_main._area.Warnings.Count}";
    }

    string Order(GameObject obj, bool security)
    {
        if (_main._area == null || _main._interaction == null)
            throw new ConsoleException("no module loaded");
        var target = _main._area.Interactables.FirstOrDefault(i => ReferenceEquals(i.Core, obj) && i.Valid)
                     ?? throw new ConsoleException($"nothing to act on: {obj} isn't an interactable");
        if (security)
        {
            _main._interaction.OrderSecurity(target);
            return $"ordered Security on {target.Core}";
        }
        _main._interaction.Order(target, null);
        return $"ordered {target.Action} on {target.Core}";
    }

    string Campaign(string? change)
    {
        if (_main._area?.World is not { } world)
            throw new ConsoleException("no module loaded");
        // new mints a fresh id, none clears it, no argument keeps it
        world.Campaign.CampaignId = change switch
        {
            null => world.Campaign.CampaignId,
            "new" => SaveCampaign.NewId(),
            "none" => "",
            _ => throw new ConsoleException("campaign: '" + change + "' isn't new or none"),
        };
        // With an empty id the save falls back to the character's name.
        return world.Campaign.CampaignId.Length > 0
            ? "campaign " + world.Campaign.CampaignId
            : "campaign none, by name " + SaveCharacterName.ForWorld(world);
    }

    /// <summary>save &lt;name&gt;: the live scene's player and state as a scenario file in the
    /// scenario directory.</summary>
    string SaveScenario(string name)
    {
        if (_main._area?.World is not { } world)
            throw new ConsoleException("no module loaded");
        // Any install that is not K2, including none at all, is saved as K1.
        var scenario = Scenario.Capture(world, _main._area.ModuleName, _main._install?.Game == Pelbenia.Core.Game.GameKind.TSL ? "TSL" : "K1");
        Directory.CreateDirectory(ScenarioDirectory());
        // The name is used as given; saving under an existing name overwrites that file.
        var path = Path.Combine(ScenarioDirectory(), name + ".jsonc");
        File.WriteAllText(path, scenario.ToJson());
        return "saved " + path;
    }

    /// <summary>msgbox: the text on the engine's own message box, held until its OK.</summary>
    string ShowMessageBox(string text)
    {
        if (_main._screens?.Confirm == null)
            throw new ConsoleException("msgbox: no message box (no game running)");
        _main._screens.Confirm.Show(text);
        return "msgbox: shown";
    }

    string Vis(string? state, string? room)
    {
        var culling = _main._roomCulling;
        if (culling == null || !Godot.GodotObject.IsInstanceValid(culling))
            throw new ConsoleException("no area with VIS culling loaded");
        // view.vis camera on|off: the camera's own room drawn or not; without a value it reports
        if (state == "camera")
        {
            if (room != null)
                culling.CameraRoomDrawn = room.ToLowerInvariant() switch { "on" => true, "off" => false, _ =>
                    throw new ConsoleException("usage: view.vis camera [on|off]") };
            return culling.Describe();
        }
        if (state == "objects")
            return culling.DescribeObjects();
        if (state == "room")
        {
            culling.PinnedRoom = room;
            return "pinned room " + (culling.PinnedRoom ?? "none");
        }
        if (state != null)
            culling.Enabled = !state.Equals("off", StringComparison.OrdinalIgnoreCase);
        return culling.Describe();
    }

    string Grass(string? state)
    {
        // view.grass off|on: sets the grass option; the report reads the live grass view
        if (state != null && _main._data != null)
            _main._data.Options.Graphics.Grass = !state.Equals("off", StringComparison.OrdinalIgnoreCase);
        var grass = _main._grass;
        if (grass is null || !Godot.GodotObject.IsInstanceValid(grass))
            return "no grass in this area";
        return grass.Describe();
    }

    /// <summary>ui.inputmode auto|pad|mouse: the menu glyphs' pin - auto follows the player's last
    /// input, pad and mouse hold one regardless (no argument reports). Null for a word that is none.</summary>
    static string? UiInputModeCommand(string? value)
    {
        var mode = Pelbenia.Game.Gui.Prompts.InputMode.Instance
            ?? throw new ConsoleException("ui.inputmode: no input tracker yet");
        switch (value?.ToLowerInvariant())
        {
            case "auto":
                mode.Pinned = null;
                break;
            case "pad":
                mode.Pinned = Pelbenia.Core.Input.InputModeKind.Pad;
                break;
            case "mouse":
                mode.Pinned = Pelbenia.Core.Input.InputModeKind.MouseKeyboard;
                break;
            // An unrecognised word gives null; no argument falls through and only reports.
            case not null:
                return null;
        }
        return $"inputmode: {(mode.Mode == Pelbenia.Core.Input.InputModeKind.Pad ? "pad" : "mouse")} ({(mode.Pinned == null ? "auto" : "held")})";
    }

    static long DrawPipelines() => (long)Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsDraw);

    /// <summary>debug.luma x y w h [x2 y2 w2 h2]: the mean luminance of the final image over a region,
    /// the second region's mean and the ratio when present.</summary>
    string LumaSample(ConsoleCall c)
    {
        var inv = CultureInfo.InvariantCulture;
        var n = new int[8];
        // The call takes exactly four or eight numbers; with eight present, the first four alone
        // are not accepted.
        var args = c.Has(7) ? 8 : c.Has(3) ? 4 : throw c.Usage();
        for (var i = 0; i < args; i++)
            if (!int.TryParse(c.Arg(i), NumberStyles.Integer, inv, out n[i]))
                throw c.Usage();
        var img = _main.GetViewport().GetTexture().GetImage();
        float Mean(int x0, int y0, int w, int h)
        {
            double l = 0;
            var count = 0;
            // The region is clipped to the image, so a region lying wholly outside it counts no
            // pixels and gives 0.
            for (var y = Math.Max(0, y0); y < Math.Min(img.GetHeight(), y0 + h); y++)
                for (var x = Math.Max(0, x0); x < Math.Min(img.GetWidth(), x0 + w); x++)
                {
                    var p = img.GetPixel(x, y);
                    // the Rec.601 luma on a 0..255 scale
                    l += 255.0 * (0.299 * p.R + 0.587 * p.G + 0.114 * p.B);
                    count++;
                }
            return count == 0 ? 0 : (float)(l / count);
        }
        try
        {
            var first = Mean(n[0], n[1], n[2], n[3]);
            if (args == 4)
                return FormattableString.Invariant($"luma {_lastLuma = first:0.0}");
            var second = Mean(n[4], n[5], n[6], n[7]);
            // A second region with a mean of 0 gives a ratio of 0 rather than a division by zero.
            _lastLuma = second > 0 ? first / second : 0;
            return FormattableString.Invariant($"luma {first:0.0} / {second:0.0} = {_lastLuma:0.000}");
        }
        finally { img.Dispose(); }
    }
}
