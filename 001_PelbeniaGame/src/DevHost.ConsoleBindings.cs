/*
 * Registers the development console's commands on the host's ConsoleRegistry, mapping dotted names
 * to lambdas that parse arguments and hand off to the main game object, its scene and camera rig,
 * or static view and lighting settings. Bind entries run as commands and return a status line.
 * BindRead entries answer property queries with a short value, usually "1"/"0", a word, or an
 * invariant-culture number, and several names are registered both ways. Bad arguments end a
 * handler by throwing c.Usage() or a ConsoleException carrying the reason. Most setters share one
 * shape: with no argument they only report; with one they parse, store a session-wide value, copy
 * it onto the loaded area when there is one, and then report.
 */
using Godot;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

/// <summary>The development host's console surface.</summary>
internal sealed partial class DevHost
{
    /// <summary>
    /// Binds everything in one pass. It ends by passing the same registry to BindUiConsole, the
    /// main object's BindReportConsole and BindWaitables, so their commands share it.
    /// </summary>
    internal void BindConsole()
    {
        // Local alias that keeps the long run of Bind calls short; ConsoleCommands is read only
        // once.
        ConsoleRegistry console = ConsoleCommands;
        // The focus is set before any binding and is built from the main game object.
        console.Focus = new ConsoleFocus(_main);
        // The second argument is optional: "module.warp a" passes null, while "module.warp a b"
        // passes "b".
        console.Bind("module.warp", c => Warp(c.Arg(0), c.Has(1) ? c.Arg(1) : null));
        console.Bind("area.whereami", _ => WhereAmI());
        // Unquote(c.Rest) takes all the remaining text rather than one argument, so a save name
        // containing spaces reaches WriteSave whole.
        console.Bind("save.write", c => Checked(_main.WriteSave(Unquote(c.Rest))));
        // A quick save passes an empty name together with the true flag instead of asking for a
        // name.
        console.Bind("save.quick", _ => Checked(_main.WriteSave("", true)));
        console.Bind("save.campaign", c => Campaign(c.Has(0) ? c.Arg(0) : null));
        console.Bind("save.autotimer", c => _main.AutosaveTimer(c.Has(0) ? c.Arg(0) : null));
        console.Bind("save.autoage", c => _main.AutosaveAge(c.Arg(0)));
        // Only queues the request on the autosave object; the reply text is fixed and does not
        // confirm that a save was written.
        console.Bind("save.autorequest", _ => { _main._autosave.RequestScriptAutosave(); return "autosave requested"; });
        console.Bind("save.autosaves", _ => _main.AutosaveFolders());
        console.Bind("save.shotcheck", c => _main.SaveShotCheck(Unquote(c.Rest)));
        // Load by name, copy, the default campaign.
        console.Bind("save.load", c =>
        {
            // The folder is the whole unquoted rest of the line, so a name with spaces works.
            string folder = Unquote(c.Rest);
            // An empty name is rejected before LoadSave is called.
            if (folder.Length == 0) throw c.Usage();
            // LoadSave returns null when loading starts and a refusal reason otherwise; that
            // reason becomes the console error text.
            string? refusal = _main.LoadSave(folder);
            return refusal is null ? $"loading save {folder}" : throw new ConsoleException(refusal);
        });
        console.Bind("save.copy", c =>
        {
            // Needs exactly two arguments: the save to copy and the target passed to CopyInto.
            if (c.Count != 2) throw c.Usage();
            // A null folder means the name did not match any save, and that becomes a readable
            // error.
            string? source = _main.ResolveSaveFolder(c.Arg(0));
            if (source is null) throw new ConsoleException($"no save '{c.Arg(0)}'");
            // The reply reports what CopyInto returns as the destination. Only IO and access
            // exceptions are turned into console errors; any other exception propagates unchanged.
            try { return $"copied {source} to {SaveMigration.CopyInto(source, c.Arg(1))}"; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { throw new ConsoleException($"can't copy {source}: {e.Message}"); }
        });
        // StartScenario returns a reason when it refuses and null when it starts. The property
        // pattern captures a non-null reason in `why` and throws it.
        console.Bind("save.scenario", c => StartScenario(c.Arg(0)) is { } why
            ? throw new ConsoleException(why) : $"loading scenario {c.Arg(0)}");
        // The snapshot name is the first argument only; SaveScenario produces the reply.
        console.Bind("save.snapshot", c => SaveScenario(c.Arg(0)));
        // Any non-empty rest of the line goes to SaveLoadCommand unparsed; an empty line is a
        // usage error.
        console.Bind("save.screen", c => c.Rest.Length != 0 ? _main.SaveLoadCommand(c.Rest) : throw c.Usage());
        console.Bind("world.mainmenu", _ => _main.GoToMainMenu());
        // A typed backslash-n becomes a real newline after unquoting, so `world.msgbox "a\nb"`
        // shows a box with two lines.
        console.Bind("world.msgbox", c => c.Rest.Length != 0
            ? ShowMessageBox(Unquote(c.Rest).Replace("\\n", "\n"))
            : throw c.Usage());
        // The menu exists only while a game runs; when it is missing, the ConsoleException names
        // the command instead of failing on null.
        console.Bind("world.scriptselect", c => (_main._screens?.Menu
            ?? throw new ConsoleException("scriptselect: no game running")).ScriptSelectCommand(c.Rest));
        // Debug crashes in named shapes, now or on quit.
        console.Bind("app.crash", c =>
        {
            string kind = c.Arg(0);
            // Accepts a known crash kind, then an optional "now" or "quit", and nothing after
            // that. For example "app.crash k later" and "app.crash k now x" are both usage errors.
            if (!DebugCrash.IsKind(kind) || (c.Has(1) && !c.Is(1, "now") && !c.Is(1, "quit")) || c.Has(2))
                throw c.Usage();
            // Without "quit", meaning no second word or "now", Crash is called at once. Whether
            // control ever returns from that call is up to DebugCrash.
            if (!c.Is(1, "quit")) DebugCrash.Crash(kind);
            // The kind is stored lowercased, so the crash on quit and the reply match however the
            // kind was typed.
            _main._crashOnQuit = kind.ToLowerInvariant();
            return $"app: crash {_main._crashOnQuit} on quit";
        });
        // Holds a playing movie where it stands; `off` releases.
        console.Bind("view.moviehold", c =>
        {
            // Throws a ConsoleException when no movie player exists.
            MoviePlayer player = _main._moviePlayer
                ?? throw new ConsoleException("moviehold: no movie player");
            // "off" clears the hold, a number sets it in seconds, and no argument only reports.
            if (c.Is(0, "off")) player.HoldAt = null;
            else if (c.Has(0)) player.HoldAt = c.Float(0);
            // Uses at most three decimals and the invariant culture, so a hold of 1.5 shows as
            // "moviehold: 1.5" with a dot separator in any locale.
            return "moviehold: " + (player.HoldAt?.ToString("0.###", CultureInfo.InvariantCulture) ?? "off");
        });
        console.Bind("ui.moviesshown", c =>
        {
            // One MoviesShown object is changed in place and then reported.
            MoviesShown shown = _main._movies.Shown;
            // "none" clears every flag. "all" flags each row label of the loaded table. When no
            // table is loaded, "all" falls through to the last branch and is flagged as a literal
            // label.
            if (c.Is(0, "none")) shown.Clear();
            else if (c.Is(0, "all") && shown.Table is { } whole)
            {
                // Walks the table by row index so every label in the table gets flagged, including
                // ones that were never named.
                for (int row = 0; row < whole.RowCount; row++) shown.Flag(whole.RowLabels[row]);
            }
            else
            {
                // Flags each argument in order until the first missing index; with no arguments
                // nothing changes and the line only reports.
                for (int i = 0; c.Has(i); i++) shown.Flag(c.Arg(i));
            }
            return MoviesShownLine(shown);
        });
        // The read form reports the same line as the command without changing anything.
        console.BindRead("ui.moviesshown", _ => MoviesShownLine(_main._movies.Shown));
        console.Bind("ui.moviesdisabled", c =>
        {
            // The with-expression replaces the options record with a copy that differs only in
            // Disabled. Only "on" or "1" disable movies; any other word turns Disabled off.
            if (c.Has(0)) _main._movies.Options = _main._movies.Options with { Disabled = c.Is(0, "on") || c.Is(0, "1") };
            return "movies.disabled: " + (_main._movies.Options.Disabled ? "on" : "off");
        });
        console.Bind("view.freecam", c => FreeCam(c.Has(0) ? c.Arg(0) : null));
        // Method groups: FreeCamAt and ClipLengthsCheck receive the raw command context and parse
        // it themselves.
        console.Bind("view.freecamat", FreeCamAt);
        console.Bind("view.cliplengths", ClipLengthsCheck);
        // Reading cliplengths runs the same check method as the command form.
        console.BindRead("view.cliplengths", ClipLengthsCheck);
        console.Bind("view.reverb", _ => ReverbLine());
        console.BindRead("view.reverb", _ => ReverbLine());
        console.Bind("view.speakers", _ => SurroundRouting.Describe());
        console.BindRead("view.speakers", _ => SurroundRouting.Describe());
        // "reset" resets the delivery watch, no argument describes the current state, and any
        // other argument is a usage error.
        console.Bind("view.audio", c => c.Is(0, "reset") ? AudioDelivery.ResetWatch() : !c.Has(0) ? AudioDelivery.Describe() : throw c.Usage());
        // Takes the target object, two required numbers, and an optional third number that
        // defaults to 0.
        console.Bind("creature.bladecam", c => BladeCam(c.Object(), c.Float(0), c.Float(1), c.Float(2, 0f)));
        // A node name and three numbers follow the object; the last two are optional and default
        // to 0.
        console.Bind("creature.nodecam", c => NodeCam(c.Object(), c.Arg(0), c.Float(1), c.Float(2, 0f), c.Float(3, 0f)));
        console.Bind("creature.facecam", c => FaceCam(c.Object(), c.Float(0), c.Float(1, 0f), c.Float(2, 0f)));
        // Gives an empty string when there is no area, no interactable for the object, or the
        // interactable is not a door.
        console.BindRead("door.clip", c => _main._area?.Loader.InteractableFor(c.Object())?.Door?.Visual.CurrentAnimation ?? "");
        console.BindRead("creature.skin", c => Skin(c.Object()));
        console.BindRead("creature.bump_light", c => BumpLight(c.Object()));
        console.BindRead("door.view_objectlight", c => ViewObjectLight(c.Object()));
        // Saber and bolt lights share one viewer, and the predicate passed in picks which lights
        // count.
        console.BindRead("creature.view_saberlights", c => ViewSaberLights(c.Object(), SaberLightView.IsSaberLight));
        console.BindRead("creature.view_boltlights", c => ViewSaberLights(c.Object(), BoltLightView.IsBoltLight));
        console.BindRead("creature.emitters", c => Emitters(c.Object()));
        console.Bind("view.freelook", c => _main._cameras.FreeLookCommand(c.Has(0) ? c.Arg(0) : null));
        console.BindRead("view.freelook", _ => _main._cameras.InFreeLook ? "1" : "0");
        // Converts the orbit heading from radians to degrees and wraps it with PosMod into [0,
        // 360); a heading of -90° reads "270.0".
        console.BindRead("view.heading", _ => Mathf.PosMod(Mathf.RadToDeg(_main._cameras.Orbit.ViewHeading), 360f).ToString("0.0", CultureInfo.InvariantCulture));
        // Signed smallest angle from the player's facing to the orbit yaw, in degrees. It reads 0
        // when there is no player, so a query never fails for lack of one.
        console.BindRead("view.yawgap", _ => (_main._player is { } yawGapPlayer
            ? Mathf.RadToDeg(Mathf.AngleDifference(yawGapPlayer.Core.Facing, _main._cameras.Orbit.Yaw)) : 0f).ToString("0.0", CultureInfo.InvariantCulture));
        // Passes the player's position, or null when there is no player, to SettledAt.
        console.BindRead("view.settled", _ => _main._cameras.Orbit.SettledAt(_main._player?.Core.Position) ? "1" : "0");
        console.BindRead("view.audiodriver", _ => AudioServer.GetDriverName());
        // Combines two facts in one value, such as "1:captured": the orbit's mouse-look flag, then
        // Godot's mouse mode in lowercase.
        console.BindRead("view.mouselook", _ => $"{(_main._cameras.Orbit.MouseLook ? 1 : 0)}:{Godot.Input.MouseMode.ToString().ToLowerInvariant()}");
        console.BindRead("view.held", _ => _main._cameras.Orbit.IsHeld ? "1" : "0");
        // Room light strength with three decimals; it reads 0.000 when no area or lighting is
        // loaded.
        console.BindRead("view.roomlight", _ => (_main._area?.Lighting?.RoomLightStrength() ?? 0f).ToString("0.000", CultureInfo.InvariantCulture));
        // Both water planes read "off" when CurrentPlane or CurrentUnderPlane is null, and
        // otherwise give the height with two decimals.
        console.BindRead("view.waterplane", _ => WaterReflection.CurrentPlane?.ToString("0.00", CultureInfo.InvariantCulture) ?? "off");
        console.BindRead("view.waterunderplane", _ => WaterReflection.CurrentUnderPlane?.ToString("0.00", CultureInfo.InvariantCulture) ?? "off");
        console.BindRead("view.roomglobal", _ => SceneLighting.RoomGlobalStrength().ToString("0.000", CultureInfo.InvariantCulture));
        console.BindRead("view.pitch", _ => _main._cameras.Orbit.ViewPitch.ToString("0.00", CultureInfo.InvariantCulture));
        // The transition curtain's opacity.
        console.BindRead("view.fade", _ => _main._fadeRect.Color.A.ToString("0.000", CultureInfo.InvariantCulture));
        console.BindRead("view.tilt", _ => _main._cameras.Orbit.ViewTilt.ToString("0.00", CultureInfo.InvariantCulture));
        // The mouse-look pitch, zero outside free look.
        console.BindRead("view.lookpitch", _ => (_main._cameras.InFreeLook ? _main._cameras.FreeLook.Pitch : 0f).ToString("0.00", CultureInfo.InvariantCulture));
        // Like the pitch read above, the heading reads 0 outside free look instead of a stale
        // value.
        console.BindRead("view.lookheading", _ => (_main._cameras.InFreeLook ? _main._cameras.FreeLook.Heading : 0f).ToString("0.0", CultureInfo.InvariantCulture));
        console.Bind("view.holodepth", c =>
        {
            // Only "on" or "off" are accepted. Any other word throws inside the switch, before
            // SetDepthPrepass is called.
            if (c.Has(0)) HologramDrawing.SetDepthPrepass(c.Arg(0).ToLowerInvariant() switch { "on" => true, "off" => false, _ => throw c.Usage() });
            // The reply also shows the hologram count, their description and the frame counter,
            // which helps confirm that a toggle took effect.
            return $"holodepth: {(HologramDrawing.DepthPrepass ? "on" : "off")} holograms={HologramDrawing.Count} ({HologramDrawing.Describe()}) frame={HologramDrawing.Frame}";
        });
        console.Bind("view.ghost", c =>
        {
            // "pelbenia" turns GhostLook on and "original" turns it off; no argument only reports.
            if (c.Has(0)) GhostLook.Enabled = c.Arg(0).ToLowerInvariant() switch { "pelbenia" => true, "original" => false, _ => throw c.Usage() };
            return "ghost: " + (GhostLook.Enabled ? "pelbenia" : "original");
        });
        console.BindRead("view.emitter", _ => EmitterVisibility.Property());
        console.Bind("view.emitter", c =>
        {
            // EmitterVisibility parses its own arguments and throws ArgumentException on bad
            // input, which is turned into the usage message. The second argument is unquoted
            // first.
            try { return EmitterVisibility.Command(c.Has(0) ? c.Arg(0) : null, c.Has(1) ? Unquote(c.Arg(1)) : null); }
            catch (ArgumentException) { throw c.Usage(); }
        });
        console.BindRead("view.firelook", _ => FireVolume.Describe());
        console.Bind("view.firelook", c =>
        {
            // Subcommands are tried in a fixed order: "capsules", "hold", "field", and then a bare
            // mode word.
            if (c.Has(0) && c.Arg(0).Equals("capsules", StringComparison.OrdinalIgnoreCase)) return FireVolume.DescribeCapsules();
            if (c.Has(0) && c.Arg(0).Equals("hold", StringComparison.OrdinalIgnoreCase))
            {
                CultureInfo holdInv = CultureInfo.InvariantCulture;
                // "hold off" passes -1 seconds. Parsed holds must be zero or more, so -1 is
                // reachable only through "off".
                if (c.Has(1) && c.Arg(1).Equals("off", StringComparison.OrdinalIgnoreCase)) return FireVolume.Hold(-1f, 0f);
                // "hold S A" needs a non-negative time and an angle in degrees: "hold 2 45" holds
                // for 2 seconds at 45°, while "hold -1 45" or a missing angle is a usage error.
                if (c.Has(2) && float.TryParse(c.Arg(1), NumberStyles.Float, holdInv, out float holdSeconds)
                    && holdSeconds >= 0f && float.TryParse(c.Arg(2), NumberStyles.Float, holdInv, out float holdAngleDegrees))
                    return FireVolume.Hold(holdSeconds, holdAngleDegrees);
                throw c.Usage();
            }
            if (c.Has(0) && c.Arg(0).Equals("field", StringComparison.OrdinalIgnoreCase))
            {
                // Sets or reports whether the fire field is baked; only "on" and "off" are
                // accepted.
                if (c.Has(1)) FireVolume.FieldBaked = c.Arg(1).ToLowerInvariant() switch { "on" => true, "off" => false, _ => throw c.Usage() };
                return "fire look field: " + (FireVolume.FieldBaked ? "on" : "off");
            }
            if (c.Has(0))
            {
                // The switch throws on an unknown word before either write happens, so game
                // options and FireVolume never disagree after a bad word.
                bool enhanced = c.Arg(0).ToLowerInvariant() switch { "pelbenia" => true, "original" => false, _ => throw c.Usage() };
                // The choice is written into the loaded game's options when game data exists; with
                // no data, only the live FireVolume flag changes.
                if (_main._data is { } fireData) fireData.Options.Pelbenia.FireEffects = enhanced ? FireEffectsMode.Enhanced : FireEffectsMode.Original;
                FireVolume.Enabled = enhanced;
            }
            return FireVolume.Describe();
        });
        console.BindRead("view.haze", _ => HazeVolume.Describe());
        console.Bind("view.haze", c =>
        {
            // HazeVolume parses all the arguments. The callback lets it store the chosen mode in
            // the game options when data is loaded, and an ArgumentException message becomes the
            // console error.
            try { return HazeVolume.Command(c.Args, enhanced => { if (_main._data is { } gameData) gameData.Options.Pelbenia.Haze = enhanced ? HazeMode.Enhanced : HazeMode.Original; }); }
            catch (ArgumentException error) { throw new ConsoleException(error.Message); }
        });
        console.Bind("view.saberglow", c =>
        {
            if (c.Has(0))
            {
                // "soft" means 0.22 and "crisp" means 0, and any other number is used as given.
                // For example, "0.1" sets softness 0.1.
                RoundSaberShader.Softness = c.Arg(0).ToLowerInvariant() switch
                {
                    "soft" => 0.22f,
                    "crisp" => 0f,
                    _ when float.TryParse(c.Arg(0).ToLowerInvariant(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) => v,
                    _ => throw c.Usage(),
                };
            }
            // Reads back the stored value so the reply reflects what the shader now holds.
            float softness = RoundSaberShader.Softness;
            // Any value above zero is labelled soft: 0.1 gives "saberglow: soft (0.1)", and 0 or a
            // negative value gives crisp.
            return $"saberglow: {(softness > 0f ? "soft" : "crisp")} ({softness.ToString("0.###", CultureInfo.InvariantCulture)})";
        });
        console.Bind("view.sabertrail", c =>
        {
            if (c.Has(0)) SaberTrailMesh.Enabled = c.Arg(0).ToLowerInvariant() switch
            {
                "on" => true,
                "off" => false,
                _ => throw c.Usage(),
            };
            // Beside the flag, the reply counts live trails and drawn trails.
            return $"sabertrail: {(SaberTrailMesh.Enabled ? "on" : "off")} trails={SaberTrailMesh.Live.Count} drawn={SaberTrailMesh.DrawnCount} ({SaberTrailMesh.Describe()})";
        });
        console.Bind("view.objectshading", c =>
        {
            if (c.Has(0))
            {
                // Enum.TryParse also accepts numeric text such as "7", even when no member has
                // that value. IsDefined rejects such undefined values, while a number that does
                // match a member is still accepted.
                if (!Enum.TryParse<ObjectShadingMode>(c.Arg(0), ignoreCase: true, out ObjectShadingMode mode)
                    || !Enum.IsDefined(mode)) throw c.Usage();
                // The session value outlives the area, so areas loaded later use it; the line
                // below applies it to the current area's materials at once.
                MaterialFactory.SessionObjectShading = mode;
                if (_main._area is not null) _main._area.Loader.Materials.ObjectShading = mode;
            }
            // Read after any change, so the counts describe the materials as they are now; with no
            // area they show 0.
            MaterialFactory? materials = _main._area?.Loader.Materials;
            return $"object shading {MaterialFactory.SessionObjectShading.ToString().ToLowerInvariant()} "
                + $"field={materials?.ObjectFieldCount ?? 0} tinted={materials?.TintedCount ?? 0}";
        });
        console.BindRead("view.objectshading", _ => MaterialFactory.SessionObjectShading.ToString().ToLowerInvariant());
        console.Bind("view.roompartshading", c =>
        {
            if (c.Has(0))
            {
                // "field" or "original" is the only word allowed, and a second argument is
                // rejected.
                bool mode = c.Arg(0).ToLowerInvariant() switch { "field" => true, "original" => false, _ => throw c.Usage() };
                if (c.Has(1)) throw c.Usage();
                // As with object shading, there is a session-wide value plus an immediate copy
                // onto the loaded area.
                MaterialFactory.SessionRoomPartField = mode;
                if (_main._area is not null) _main._area.Loader.Materials.RoomPartField = mode;
            }
            return "room part shading " + (MaterialFactory.SessionRoomPartField ? "field" : "original");
        });
        console.BindRead("view.roompartshading", _ => MaterialFactory.SessionRoomPartField ? "field" : "original");
        console.Bind("view.heightblend", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (c.Has(0))
            {
                string mode = c.Arg(0).ToLowerInvariant();
                // "on" uses the band 2.5–5 and "off" clears it. Two numbers set a custom band only
                // when full is greater than safety: "1 4" gives 1–4, while "4 1" or "3 3" is a
                // usage error.
                if (mode == "on" && !c.Has(1)) LightFieldView.SetHeightBlend((2.5f, 5f));
                else if (mode == "off" && !c.Has(1)) LightFieldView.SetHeightBlend(null);
                else if (c.Has(1) && !c.Has(2) && float.TryParse(c.Arg(0), NumberStyles.Float, inv, out float safety) && float.TryParse(c.Arg(1), NumberStyles.Float, inv, out float full) && full > safety)
                    LightFieldView.SetHeightBlend((safety, full));
                else throw c.Usage();
            }
            (float safety, float full)? value = LightFieldView.HeightBlend;
            // Reported with up to two decimals, for example "height blend on 2.5-5".
            return value.HasValue ? string.Format(inv, "height blend on {0:0.##}-{1:0.##}", value.Value.safety, value.Value.full) : "height blend off";
        });
        console.BindRead("view.heightblend", _ => LightFieldView.HeightBlend.HasValue ? "on" : "off");
        console.Bind("view.objectlight", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Local parser: a missing or unreadable argument falls back to the current value, so
            // "view.objectlight 0.5" changes only the share and keeps the other ten values.
            float Number(int i, float fallback) => c.Has(i)
                && float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value) ? value : fallback;
            if (c.Has(0))
            {
                // The current parameters are read before the Set call so the fallbacks above can
                // use them.
                ObjectLighting.Parameters current = ObjectFieldShading.Values;
                // At most eleven numbers are accepted, one for each parameter position.
                if (c.Has(11)) throw c.Usage();
                // "default" restores the library defaults. Otherwise argument positions 0–10 map
                // in order to share, ratio, hue, door x/low/high, placeable x/low/high, door tone
                // limit and tone hue.
                ObjectFieldShading.Set(c.Arg(0).Equals("default", StringComparison.OrdinalIgnoreCase)
                    ? ObjectLighting.Parameters.Default
                    : new(Number(0, current.Share), Number(1, current.Ratio), Number(2, current.Hue), Number(3, current.DoorX), Number(4, current.DoorLow), Number(5, current.DoorHigh), Number(6, current.PlaceableX), Number(7, current.PlaceableLow), Number(8, current.PlaceableHigh), Number(9, current.DoorToneLimit), Number(10, current.ToneHue)));
            }
            ObjectLighting.Parameters values = ObjectFieldShading.Values;
            // Always reports all eleven values, so the reply after a partial change shows which
            // values were kept.
            return string.Format(inv, "object light share={0:0.###} r={1:0.###} hue={2:0.###} door x={3:0.###} band={4:0.###}-{5:0.###} placeable x={6:0.###} band={7:0.###}-{8:0.###} tonelimit={9:0.###} tonehue={10:0.###}", values.Share, values.Ratio, values.Hue, values.DoorX, values.DoorLow, values.DoorHigh, values.PlaceableX, values.PlaceableLow, values.PlaceableHigh, values.DoorToneLimit, values.ToneHue);
        });
        // The optional mode word is lowercased here, so BrightnessCurveCommand sees one case.
        console.Bind("view.brightnesscurve", c =>
            _main._scene.BrightnessCurveCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        // The second value is everything after the first word, split at the first space and then
        // unquoted: `view.regionmask add "a b"` passes "add" and "a b".
        console.Bind("view.regionmask", c =>
            _main.RegionMaskCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null,
                c.Has(1) ? Unquote(c.Rest.Trim().Split(' ', 2)[1]) : null));
        console.Bind("view.creatureshading", c =>
        {
            if (c.Has(0))
            {
                // Stricter than object shading: it also rejects any integer text and any second
                // argument, so a creature mode can be chosen only by name.
                if (!Enum.TryParse<CreatureShadingMode>(c.Arg(0), ignoreCase: true, out CreatureShadingMode mode)
                    || !Enum.IsDefined(mode) || c.Has(1) || int.TryParse(c.Arg(0), out _)) throw c.Usage();
                MaterialFactory.SessionCreatureShading = mode;
                if (_main._area is not null) _main._area.Loader.Materials.CreatureShading = mode;
            }
            // The count of creature-shaded materials is 0 when no area is loaded.
            return $"creature shading {MaterialFactory.SessionCreatureShading.ToString().ToLowerInvariant()} materials={_main._area?.Loader.Materials.CreatureShadedCount ?? 0}";
        });
        console.BindRead("view.creatureshading", _ => MaterialFactory.SessionCreatureShading.ToString().ToLowerInvariant());
        console.Bind("view.creaturelight", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Same fallback rule as the object light parser: a missing or non-numeric argument
            // keeps that value.
            float Number(int i, float fallback) => c.Has(i)
                && float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value) ? value : fallback;
            if (c.Has(0))
            {
                (float Share, float Low, float High, float Hue, float DoorX) current = CreatureFieldShading.Values;
                // At most five numbers are accepted, in the order share, low, high, hue, door x.
                if (c.Has(5)) throw c.Usage();
                // "default" restores the fixed values 0.25, 0.9, 1.25, 0.5 and 1 in that same
                // order.
                if (c.Arg(0).Equals("default", StringComparison.OrdinalIgnoreCase)) CreatureFieldShading.Set(0.25f, 0.9f, 1.25f, 0.5f, 1f);
                else CreatureFieldShading.Set(Number(0, current.Share), Number(1, current.Low), Number(2, current.High), Number(3, current.Hue), Number(4, current.DoorX));
            }
            (float Share, float Low, float High, float Hue, float DoorX) values = CreatureFieldShading.Values;
            // The band is shown as low–high, so the defaults read "band=0.9-1.25".
            return string.Format(inv, "creature light share={0:0.###} band={1:0.###}-{2:0.###} hue={3:0.###} x={4:0.###}", values.Share, values.Low, values.High, values.Hue, values.DoorX);
        });
        console.BindRead("creature.view_creaturelight", c => ViewCreatureLight(c.Object()));
        console.BindRead("creature.view_pulselights", c => ViewPulseLights(c.Object()));
        // Both method groups take the raw context and leave parsing to the scene.
        console.Bind("view.ao", _main._scene.AmbientOcclusionCommand);
        console.BindRead("view.ao", _ => _main._scene.AmbientOcclusionMode.ToString().ToLowerInvariant());
        console.Bind("view.aoclass", _main._scene.AmbientOcclusionClassCommand);
        console.Bind("view.aolights", c => _main._scene.AmbientOcclusionLightsCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.Bind("view.aoranked", c => _main._scene.AmbientOcclusionRankedCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.Bind("view.aoheads", c => _main._scene.AmbientOcclusionHeadsCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        // The room-fade command takes a lowercased mode and an optional second value, which is
        // passed unchanged.
        console.Bind("view.aoroomfade", c => _main._scene.AmbientOcclusionRoomFadeCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null, c.Has(1) ? c.Arg(1) : null));
        console.Bind("view.aocrease", c => _main._scene.AmbientOcclusionCreaseCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.Bind("view.aofloor",
            c => _main._scene.AmbientOcclusionFloorCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.BindRead("view.aofloor",
            _ => _main._scene.AmbientOcclusion.FloorRule.ToString().ToLowerInvariant());
        console.Bind("view.aoshow", c => _main._scene.AmbientOcclusionShowCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.Bind("view.aomaskcheck", _ => _main._scene.AmbientOcclusionMaskCheckCommand());
        // The read form gives a count as invariant text, while the command form above runs the
        // full check.
        console.BindRead("view.aomaskcheck", _ => _main._scene.AmbientOcclusionMasksOutsideWorldView().ToString(CultureInfo.InvariantCulture));
        console.Bind("view.aomask", c => _main._scene.AmbientOcclusionMaskCommand(c.Has(0) ? c.Arg(0).ToLowerInvariant() : null));
        console.Bind("view.roomlamps", c =>
        {
            // "list" describes every room lamp and gives "none" when no lamps are loaded.
            if (c.Is(0, "list")) return _main._area?.Loader.RoomLamps?.List() ?? "none";
            if (c.Is(0, "near"))
            {
                // "near R" uses radius R, or 8 when R is missing or not a number.
                float radius = c.Has(1) && float.TryParse(c.Arg(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : 8f;
                // Focus is a delegate; if it is null, returns null, there is no area, or there are
                // no lamps, the reply is "none".
                return _main._area?.Lighting.Focus?.Invoke() is { } focus && _main._area.Loader.RoomLamps is { } lamps
                    ? lamps.Near(focus, radius) : "none";
            }
            RoomLampMode mode = RoomLampView.Mode;
            RoomLampEvaluation evaluation = RoomLampView.Evaluation;
            // Reads up to two words. Each word is tried first as an evaluation name; only the
            // first word may instead name a mode. Numeric text is refused so that an enum's
            // numeric value cannot select a member.
            for (int i = 0; i < 2 && c.Has(i); i++)
            {
                string arg = c.Arg(i).ToLowerInvariant();
                if (!int.TryParse(arg, out _)
                    && Enum.TryParse<RoomLampEvaluation>(arg, ignoreCase: true, out RoomLampEvaluation parsed)
                    && Enum.IsDefined(parsed)) evaluation = parsed;
                else if (i == 0 && !int.TryParse(arg, out _)
                    && Enum.TryParse<RoomLampMode>(arg, ignoreCase: true, out RoomLampMode parsedMode)
                    && Enum.IsDefined(parsedMode)) mode = parsedMode;
                else throw c.Usage();
            }
            // A third word is always a usage error.
            if (c.Has(2)) throw c.Usage();
            // Settings change only when words were given; "view.roomlamps" alone just reports.
            if (c.Has(0)) RoomLampView.Set(mode, evaluation);
            // With no lamps loaded, the reply is built from the stored settings with every count
            // at zero, so the text keeps the same layout.
            return _main._area?.Loader.RoomLamps?.Describe() ?? $"room lamps {mode.ToString().ToLowerInvariant()} {evaluation.ToString().ToLowerInvariant()} ready=0 pulse=0 lamps=0 meshes=0/0 slots=0 overflow=0";
        });
        console.BindRead("view.roomlamps", _ => RoomLampView.Mode.ToString().ToLowerInvariant());
        // 1 once the estimate's verdicts are written.
        console.BindRead("view.roomlampsready", _ => _main._area?.Loader.RoomLamps is { VerdictsIn: true } ? "1" : "0");
        console.Bind("view.roomlampstrength", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Same fallback parser: a missing or non-numeric argument keeps the current value.
            float Number(int i, float fallback) => c.Has(i) && float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value)
                ? value : fallback;
            if (c.Has(0))
            {
                RoomLampParameters current = RoomLampView.Parameters;
                // At most five numbers are accepted.
                if (c.Has(5)) throw c.Usage();
                // Argument order differs from the constructor order: 0 is pulse strength, 1 lamp
                // strength, 2 pulse radius, 3 reach and 4 cap. Radius and reach are floored at
                // 0.1, so "1 2 0" gives radius 0.1.
                RoomLampView.Set(c.Is(0, "default") ? RoomLampParameters.Default
                    : new(Number(0, current.PulseStrength), MathF.Max(Number(2, current.PulseRadius), 0.1f),
                        Number(1, current.LampStrength), MathF.Max(Number(3, current.Reach), 0.1f), Number(4, current.Cap)));
            }
            RoomLampParameters values = RoomLampView.Parameters;
            return string.Format(inv, "room lamp strength pulse={0:0.###} lamp={1:0.###} radius={2:0.###} reach={3:0.###} cap={4:0.###}",
                values.PulseStrength, values.LampStrength, values.PulseRadius, values.Reach, values.Cap);
        });
        console.Bind("view.roomlampbaked", c =>
        {
            // "none" sets IgnoreVerdict to true and "estimate" to false.
            if (c.Has(0)) RoomLampView.SetIgnoreVerdict(c.Arg(0).ToLowerInvariant() switch { "none" => true, "estimate" => false, _ => throw c.Usage() });
            return "room lamp baked " + (RoomLampView.IgnoreVerdict ? "none" : "estimate");
        });
        // Pulse phase near the current focus, or -1.000 when there is no focus or no lamps.
        console.BindRead("view.roomlamppulse", _ => (_main._area?.Lighting.Focus?.Invoke() is { } focus
            && _main._area.Loader.RoomLamps is { } lamps ? lamps.PulsePhaseNear(focus) : -1f)
            .ToString("0.000", CultureInfo.InvariantCulture));
        console.Bind("view.saberlight", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // mark is where the numbers start: 0 normally, or 1 after a leading "on" or "off".
            int mark = 0;
            // "view.saberlight off 1 2" sets Enabled to false, then room=1 and creature=2, with
            // the rest kept.
            if (c.Has(0) && (c.Is(0, "on") || c.Is(0, "off"))) { SaberLightView.Enabled = c.Is(0, "on"); mark = 1; }
            // "default" in the number position resets every parameter; the on/off flag set before
            // it still holds.
            if (c.Has(mark) && c.Is(mark, "default")) SaberLightView.Parameters = SaberLightParameters.Default;
            else if (c.Has(mark))
            {
                SaberLightParameters current = SaberLightView.Parameters;
                float Number(int i, float fallback) => c.Has(i)
                    && float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value) ? value : fallback;
                // After mark, at most six numbers are accepted: room, creature, object, radius
                // (floored at 0.1), smoke and cap.
                if (c.Has(mark + 6)) throw c.Usage();
                SaberLightView.Parameters = new(Number(mark, current.Room), Number(mark + 1, current.Creature), Number(mark + 2, current.Object),
                    MathF.Max(Number(mark + 3, current.Radius), 0.1f), Number(mark + 4, current.Smoke), Number(mark + 5, current.Cap));
            }
            SaberLightParameters values = SaberLightView.Parameters;
            (int placed, int cap, Vector3? position) = SaberLightView.Count();
            // Lit moving lamps in rooms, or 0 when no area or lamps are loaded.
            int rooms = _main._area?.Loader.RoomLamps?.MovingLamps.Lit ?? 0;
            string positionText = position is { } p ? string.Format(inv, "{0:0.##},{1:0.##},{2:0.##}", p.X, p.Y, p.Z) : "none";
            // Placeholder 12 is cap, listed out of order but placed after smoke in the text.
            // Indexed format items make the order of arguments irrelevant.
            return string.Format(inv, "saber light {0} room={1:0.###} creature={2:0.###} object={3:0.###} radius={4:0.###} smoke={5:0.###} cap={12:0.###} blades={6} lit={7} rooms={8} hue={9} smokelights={10} litemitters={11}",
                SaberLightView.Enabled ? "on" : "off", values.Room, values.Creature, values.Object, values.Radius, values.Smoke, placed, cap, rooms, positionText,
                EmitterLighting.Shown, EmitterNode.LitDrawn, values.Cap);
        });
        // The bolt's lights: the saber grammar, the bolt's numbers.
        console.Bind("view.boltlight", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            int mark = 0;
            // The same optional on/off prefix shifts the numbers by one, as with saber lights.
            if (c.Has(0) && (c.Is(0, "on") || c.Is(0, "off"))) { BoltLightView.Enabled = c.Is(0, "on"); mark = 1; }
            if (c.Has(mark) && c.Is(mark, "default")) BoltLightView.Parameters = BoltLightParameters.Default;
            else if (c.Has(mark))
            {
                BoltLightParameters current = BoltLightView.Parameters;
                float Number(int i, float fallback) => c.Has(i)
                    && float.TryParse(c.Arg(i), NumberStyles.Float, inv, out float value) ? value : fallback;
                // Bolt lights have no cap, so at most five numbers are accepted after mark.
                if (c.Has(mark + 5)) throw c.Usage();
                BoltLightView.Parameters = new(Number(mark, current.Room), Number(mark + 1, current.Creature), Number(mark + 2, current.Object),
                    MathF.Max(Number(mark + 3, current.Radius), 0.1f), Number(mark + 4, current.Smoke));
            }
            BoltLightParameters values = BoltLightView.Parameters;
            (int placed, int cap, Vector3? position) = BoltLightView.Count();
            // Counts lit bolt lamps in rooms, not the moving lamps used by sabers.
            int rooms = _main._area?.Loader.RoomLamps?.BoltLamps.Lit ?? 0;
            string positionText = position is { } p ? string.Format(inv, "{0:0.##},{1:0.##},{2:0.##}", p.X, p.Y, p.Z) : "none";
            return string.Format(inv, "bolt light {0} room={1:0.###} creature={2:0.###} object={3:0.###} radius={4:0.###} smoke={5:0.###} slots={6} lit={7} rooms={8} hue={9}",
                BoltLightView.Enabled ? "on" : "off", values.Room, values.Creature, values.Object, values.Radius, values.Smoke, placed, cap, rooms, positionText);
        });
        // The reads for bolt and saber lights return one element of Count() each, not the full
        // status line.
        console.BindRead("view.boltlight", _ => BoltLightView.Count().Lit.ToString(CultureInfo.InvariantCulture));
        // Gives 0 unless emitter lighting has shown something, even when lit emitters were drawn.
        console.BindRead("view.litsmoke", _ => (EmitterLighting.Shown > 0 ? EmitterNode.LitDrawn : 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.saberlight", _ => SaberLightView.Count().Out.ToString(CultureInfo.InvariantCulture));
        console.Bind("view.effectsmoke", c =>
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            int mark = 0;
            // Same on/off prefix pattern, driving EffectsEnabled.
            if (c.Has(0) && (c.Is(0, "on") || c.Is(0, "off"))) { EmitterLighting.EffectsEnabled = c.Is(0, "on"); mark = 1; }
            // "default" turns effects on and sets strength 1 even after a prefix, so
            // "view.effectsmoke off default" ends with effects enabled.
            if (c.Has(mark) && c.Is(mark, "default")) { EmitterLighting.EffectsEnabled = true; EmitterLighting.EffectStrength = 1f; }
            else if (c.Has(mark))
            {
                // After mark exactly one number is allowed, and it must be zero or more; "-1" or
                // "1 2" is a usage error.
                if (c.Has(mark + 1) || !float.TryParse(c.Arg(mark), NumberStyles.Float, inv, out float strength) || strength < 0f) throw c.Usage();
                EmitterLighting.EffectStrength = strength;
            }
            return string.Format(inv, "effect smoke {0} strength={1:0.###} effects={2} lit={3} shown={4} smokelights={5} litemitters={6} lights={7}",
                EmitterLighting.EffectsEnabled ? "on" : "off", EmitterLighting.EffectStrength,
                EmitterLighting.EffectsRegistered, EmitterLighting.EffectsLit, EmitterLighting.EffectsShown,
                EmitterLighting.Shown, EmitterNode.LitDrawn, EmitterLighting.DescribeLitEffects());
        });
        console.BindRead("view.effectsmoke", _ => EmitterLighting.EffectsLit.ToString(CultureInfo.InvariantCulture));
        console.Bind("view.emissivelights", c =>
        {
            if (c.Has(0))
            {
                bool on = c.Arg(0).ToLowerInvariant() switch { "on" => true, "off" => false, _ => throw c.Usage() };
                // Stored for the session first, then copied onto the current area's driver when
                // one exists.
                EmissiveLightDriver.SessionEnabled = on;
                if (_main._area?.Loader.EmissiveLights is { } driver) driver.Enabled = on;
            }
            // With no driver, a zero-count line shaped like the driver's own report is built from
            // the session flag.
            return _main._area?.Loader.EmissiveLights?.Describe()
                ?? $"emissive lights {(EmissiveLightDriver.SessionEnabled ? "on" : "off")} parts=0 twins=0 own=0 inpool=0";
        });
        console.Bind("view.roomreflections", c =>
        {
            // Set takes true for "pelbenia" and false for "original"; the reply adds the resulting
            // scale.
            if (c.Has(0)) RoomReflections.Set(c.Arg(0).ToLowerInvariant() switch
            {
                "pelbenia" => true,
                "original" => false,
                _ => throw c.Usage(),
            });
            return $"room reflections {(RoomReflections.Pelbenia ? "pelbenia" : "original")} "
                + $"scale={RoomReflections.Scale.ToString("0.00", CultureInfo.InvariantCulture)}";
        });
        console.BindRead("view.roomreflections", _ => RoomReflections.Scale.ToString("0.00", CultureInfo.InvariantCulture));
        console.Bind("view.glowsampling", c =>
        {
            // "pelbenia" turns steady glow sampling on and "original" turns it off.
            if (c.Has(0)) GlowEffect.Steady = c.Arg(0).ToLowerInvariant() switch
            {
                "pelbenia" => true,
                "original" => false,
                _ => throw c.Usage(),
            };
            return "glow sampling " + (GlowEffect.Steady ? "pelbenia" : "original");
        });
        console.BindRead("view.glowsampling", _ => GlowEffect.Steady ? "pelbenia" : "original");
        console.Bind("view.dot3", c =>
        {
            if (c.Has(0))
            {
                // Dot3View.Set runs only after the word has been checked.
                Dot3View.Set(c.Arg(0).ToLowerInvariant() switch { "on" => true, "off" => false, _ => throw c.Usage() });
            }
            return "dot3 " + (Dot3View.On ? "on" : "off");
        });
        console.BindRead("view.dot3", _ => Dot3View.On ? "1" : "0");
        console.Bind("view.field", c =>
        {
            // "at X Y Z" probes the light field at that point; missing coordinates are left to
            // c.Float.
            if (c.Is(0, "at"))
            {
                LightFieldView? probeField = _main._area?.LightField;
                if (probeField is null) return "field: no field";
                List<string> terms = new();
                // Describe fills the list with terms, and they are joined with single spaces for
                // the reply.
                probeField.Describe(new Vector3(c.Float(1), c.Float(2), c.Float(3)), terms);
                return string.Join(' ', terms);
            }
            // "off", "on" and "raw" map to view codes 0, 1 and 2; anything else is a usage error.
            if (c.Has(0)) LightFieldView.SetView(c.Arg(0).ToLowerInvariant() switch
            {
                "off" => 0,
                "on" => 1,
                "raw" => 2,
                _ => throw c.Usage(),
            });
            string mode = LightFieldMode();
            LightFieldView? field = _main._area?.LightField;
            if (field is null) return "field " + mode + " (no field)";
            LightFieldVolume volume = field.Volume;
            // The GPU size is shown in MiB: 2097152 bytes reads "mb=2.00".
            return FormattableString.Invariant($"field {mode} {volume.Width}x{volume.Height}x{volume.Layers} cell={volume.CellSize:0.#} probes={field.Stats.Probes} data={field.Stats.ProbesWithData} mb={volume.GpuBytes / 1048576.0:0.00}");
        });
        console.BindRead("view.field", _ => LightFieldMode());
        console.Bind("view.lights", c =>
        {
            // "original" means a cap of 3; otherwise an integer from 1 to 8. "9", "0" or "x" is a
            // usage error.
            if (c.Has(0)) SceneLighting.ObjectLightCap = c.Is(0, "original") ? 3
                : int.TryParse(c.Arg(0), out int cap) && cap >= 1 && cap <= 8 ? cap : throw c.Usage();
            int[] held = SceneLighting.HeldCounts();
            var (width, height) = LightTable.Size;
            // Each held count is shown by index: held [2,5] gives "held=0:2,1:5" with models=7.
            return $"lights: cap {SceneLighting.ObjectLightCap} (original {3}) models={held.Sum()} held={string.Join(",", held.Select((n, i) => $"{i}:{n}"))} table={width}/{height}";
        });
        console.Bind("view.fps", c => FpsDisplay(c.Has(0) ? c.Arg(0) : null));
        console.Bind("view.hud", c => HudDisplay(c.Has(0) ? c.Arg(0) : null));
        console.Bind("view.draw", c => DrawMode(c.Has(0) ? c.Arg(0) : null));
        console.Bind("view.walkmesh", c => WalkmeshOverlay(c.Has(0) ? c.Arg(0) : null));
        console.Bind("view.vis", c => Vis(c.Has(0) ? c.Arg(0) : null, c.Has(1) ? c.Arg(1) : null));
        // The culling node is checked with IsInstanceValid, so a freed node reads "none" instead
        // of failing.
        console.BindRead("view.visroom", _ => _main._roomCulling is { } room && GodotObject.IsInstanceValid(room)
            ? room.Rooms.CurrentRoom ?? "none" : "none");
        // The room at the camera's position.
        console.BindRead("view.viscameraroom", _ => _main._roomCulling is { } cameraRoom && GodotObject.IsInstanceValid(cameraRoom)
            ? cameraRoom.Rooms.CameraRoom ?? "none" : "none");
        // With no live culling node every room is drawn, so this read gives "all".
        console.BindRead("view.visrooms", _ => _main._roomCulling is { } rc && GodotObject.IsInstanceValid(rc)
            ? rc.DrawnRooms() : "all");
        console.Bind("view.grass", c => Grass(c.Has(0) ? c.Arg(0) : null));
        console.Bind("view.shadows", c =>
        {
            // "quality L" sets the level only when ShadowsLevels.Parse recognises L; otherwise it
            // is a usage error.
            if (c.Is(0, "quality") && c.Has(1))
            {
                ShadowsLevel? level = ShadowsLevels.Parse(c.Arg(1));
                if (level is null) { throw c.Usage(); }
                else { SceneShadows.Level = level.Value; }
            }
            else if (c.Is(0, "style") && c.Has(1))
            {
                ShadowsLevel stored = SceneShadows.Level;
                // Style never turns shadows on from Off. "pelbenia" picks High (the Pelbenia style);
                // any other word keeps Low if that was set, else Medium (the original style).
                SceneShadows.Level = stored == ShadowsLevel.Off ? ShadowsLevel.Off
                    : c.Is(1, "pelbenia") ? ShadowsLevel.High
                    : stored == ShadowsLevel.Low ? ShadowsLevel.Low : ShadowsLevel.Medium;
            }
            else if (c.Is(0, "suncasters") && c.Has(1)) { SceneShadows.SunCasters = c.Is(1, "on"); }
            else if (c.Is(0, "heldcasters") && c.Has(1)) { SceneShadows.HeldCasters = c.Is(1, "on"); }
            else if (c.Is(0, "finemap") && c.Has(1)) { SceneShadows.FineSunMap = c.Is(1, "on"); }
            else if (c.Has(0)) { throw c.Usage(); }
            // The status falls back to "no area" when no lighting is loaded.
            return $"{SceneShadows.Level} ({SceneShadows.Quality}): " + (_main._area?.Lighting.ShadowStatus ?? "no area");
        });
        console.Bind("view.lumasample", c => LumaSample(c));
        console.BindRead("view.luma", _ => _lastLuma.ToString("0.000", CultureInfo.InvariantCulture));
        console.BindRead("view.suncasters", _ => (_main._area?.Lighting.Shadows?.SunCastersOn ?? 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.headdrawn", _ => (_main._area?.Lighting.Shadows?.CasterTriangles().DrawnHead ?? 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.headproxies", _ => (_main._area?.Lighting.Shadows?.CasterTriangles().DrawnProxies ?? 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.headfallback", _ => (_main._area?.Lighting.Shadows?.CasterTriangles().DrawnFallback ?? 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.sunmap", _ => SceneShadows.SunMapDescription);
        console.BindRead("view.heldcasters", _ => (_main._area?.Lighting.Shadows?.CasterTriangles().Held ?? 0).ToString(CultureInfo.InvariantCulture));
        console.BindRead("view.shadowlevel", _ => $"{SceneShadows.Level} ({SceneShadows.Quality})");
        // Counts draw pipelines since the last mark; before any mark, the mark field's initial
        // value is subtracted.
        console.BindRead("view.drawpipelines", _ => (DrawPipelines() - _drawPipelinesMark).ToString(CultureInfo.InvariantCulture));
        // Sets the baseline for the read above to the current count.
        console.Bind("view.pipelinemark", _ => { _drawPipelinesMark = DrawPipelines(); return $"draw pipelines {_drawPipelinesMark}"; });
        // The pipeline-queue recorder; 'off' stops it.
        console.Bind("view.pipelinerecord", c =>
        {
            // No arguments or a first word of "off" stops recording. Any other words are joined
            // and passed to Start, and its summary is the reply.
            if (c.Args.Count == 0 || c.Args[0] == "off")
            {
                PipelineRecorder.Stop();
                return "pipeline record: off";
            }
            return PipelineRecorder.Start(_main.GetTree(), string.Join(' ', c.Args)).Summary();
        });
        console.BindRead("view.pipelinerecorded", _ => PipelineRecorder.Instance?.Summary() ?? "off");
        console.Bind("view.pipelinequeue", c =>
        {
            PipelineQueue? pq = _main._pipelineQueue;
            if (pq is null) return "pipeline queue: none";
            // "finish" asks the queue to finish, naming the console as the requester; the status
            // follows either way.
            if (c.Args.Count > 0 && c.Args[0] == "finish") pq.Finish("the console");
            return "pipeline queue " + pq.Status()
                + (_main._pipelineJournal is { } j ? $"; journal {j.Keys.Count} keys ({j.Added} added, {j.FramesKeyed} frames keyed)" : "");
        });
        console.BindRead("view.pipelinequeued", _ => _main._pipelineQueue is { Done: true } ? "1" : "0");
        // Reports LowPriorityRuns for the argument 2000 as "1" or "0".
        console.BindRead("view.lowpriority", _ => PipelineQueue.LowPriorityRuns(2000) ? "1" : "0");
        console.BindRead("view.casterlist", _ => _main._area?.Lighting.Shadows?.CasterList() ?? "none");
        // One line with every triangle-count field, or "none" when no shadows are loaded.
        console.BindRead("view.castertris", _ => _main._area?.Lighting.Shadows?.CasterTriangles() is { } t
            ? $"drawn={t.DrawnHead} proxies={t.DrawnProxies} fallback={t.DrawnFallback} held={t.Held} triangles={t.Triangles}" : "none");
        // The object-model shadow gate and its mode word
        // (on|full|share|debug|fulldebug|sharedebug|off), folded onto three flags.
        console.Bind("view.objectshadow", c =>
        {
            if (c.Has(0))
            {
                string word = c.Arg(0).ToLowerInvariant();
                // Every word except "off" enables receiving; unknown words throw before any flag
                // is written.
                bool parsed = word switch
                {
                    "on" or "full" or "share" or "debug" or "fulldebug" or "sharedebug" => true,
                    "off" => false,
                    _ => throw c.Usage(),
                };
                SceneShadows.ObjectsReceive = parsed;
                // The mode word is split into three flags, so "sharedebug" sets receive, debug and
                // share-only, while "on" sets receive with the full term.
                SceneShadows.ObjectsDebug = word is "debug" or "fulldebug" or "sharedebug";
                SceneShadows.ObjectsFullTerm = word is not ("share" or "sharedebug");
                // The extra-argument check runs after the three flags are written, so
                // "view.objectshadow on x" reports usage with the flags already changed.
                if (c.Has(1)) throw c.Usage();
            }
            return "object shadow " + ObjectShadowMode();
        });
        console.BindRead("view.objectshadow", _ => ObjectShadowMode());
        // A null result from UiInputModeCommand means the word was not accepted, and that is shown
        // as the usage message.
        console.Bind("ui.inputmode", c => UiInputModeCommand(c.Has(0) ? c.Arg(0) : null) ?? throw c.Usage());

        console.Bind("ui.rumble", c => _main.RumbleCommand(c.Has(0) ? c.Arg(0) : null, c.Has(1) ? c.Arg(1) : null));

        // Passing two nulls asks RumbleCommand only to report.
        console.BindRead("ui.rumble", _ => _main.RumbleCommand(null, null));

        // These binders add their commands to the same registry.
        BindUiConsole(console);
        _main.BindReportConsole(console);
        BindWaitables(console);

        console.Bind("creature.order", c =>
        {
            GameObject creature = c.Object();
            // Only "security" is accepted as the argument; no argument means a normal order, and
            // any other word is a usage error.
            int security = c.Is(0, "security") ? 1 : c.Has(0) ? throw c.Usage() : 0;
            return Order(creature, security != 0);
        });
        console.BindRead("creature.clip", c => ViewClip(c.Object()) ?? "");
        // Three states: "1" when holstered, "0" when not, and "" when the object has no view.
        console.BindRead("creature.view_holstered", c => ViewHolstered(c.Object()) is { } h ? h ? "1" : "0" : "");
        console.BindRead("creature.view_weapons_shown", c => ViewOf(c.Object())?.WeaponsShown.ToString(CultureInfo.InvariantCulture) ?? "");
        console.BindRead("creature.view_hand_models", c => ViewHandModels(c.Object()) is { } n ? n.ToString(CultureInfo.InvariantCulture) : "");
        console.BindRead("creature.view_head_item", c => ViewOf(c.Object())?.HeadItemShown ?? "");
        // ViewHum returns a tuple; these two reads give its level and obstruction, or "" when
        // there is none.
        console.BindRead("creature.view_hum", c => ViewHum(c.Object()) is { } hum ? hum.level.ToString("0.000", CultureInfo.InvariantCulture) : "");
        console.BindRead("creature.view_hum_obstruction", c => ViewHum(c.Object()) is { } hum ? hum.obstruction.ToString("0.00", CultureInfo.InvariantCulture) : "");
        console.BindRead("world.corpse_alpha", _ => CorpseAlpha().ToString("0.00", CultureInfo.InvariantCulture));
        console.BindRead("creature.clip_rate", c => ViewClipRate(c.Object()) is { } r ? r.ToString("0.00", CultureInfo.InvariantCulture) : "");
        console.BindRead("creature.clip_time", c => ViewClipTime(c.Object()) is { } t ? t.ToString("0.00", CultureInfo.InvariantCulture) : "");
        console.BindRead("creature.view_overlays", c => ViewOf(c.Object())?.Visual.Visual.OverlayWeights ?? "");
        console.BindRead("creature.view_visible", c => ViewVisible(c.Object()) is { } v ? v ? "1" : "0" : "");
        console.BindRead("creature.view_ghost", c =>
        {
            CreatureView? view = ViewOf(c.Object());
            // "" means no view, "-" means not a ghost, and otherwise the ghost haze is shown with
            // up to two decimals.
            return view is null ? "" : !view.Visual.Ghost ? "-"
                : view.Visual.GhostHaze.ToString("0.##", CultureInfo.InvariantCulture);
        });
        console.BindRead("creature.view_speed", c => ViewOf(c.Object())?.DrawnSpeed.ToString("0.00", CultureInfo.InvariantCulture) ?? "");
        console.BindRead("creature.view_mix", c =>
        {
            CreatureView? view = ViewOf(c.Object());
            // The mix alpha reads 0.00 when the visual has no mix.
            return view is null ? "" : (view.Visual.Visual.Mix?.Alpha ?? 0f).ToString("0.00", CultureInfo.InvariantCulture);
        });
        console.BindRead("creature.view_lean", c =>
        {
            CreatureView? view = ViewOf(c.Object());
            // Lean is reported only when there is a view and ViewLean returns a value.
            return view is not null && ViewLean(view) is { } lean ? lean.ToString("0.0", CultureInfo.InvariantCulture) : "";
        });
        // The effects renderer is found by the node name "VisualEffects" under the area root; if
        // there is no area or no such node, these reads give "".
        console.BindRead("creature.vfx_loops", c => _main._area?.Root.GetNodeOrNull<VisualEffectRenderer>("VisualEffects")?.PlayingLoops(c.Object()) ?? "");
        console.BindRead("creature.vfx_beams", c => _main._area?.Root.GetNodeOrNull<VisualEffectRenderer>("VisualEffects")?.DrawnBeams(c.Object()) ?? "");
        console.BindRead("creature.vfx_loop_levels", c => _main._area?.Root.GetNodeOrNull<VisualEffectRenderer>("VisualEffects")?.LoopLevels(c.Object()) ?? "");
    }
}
