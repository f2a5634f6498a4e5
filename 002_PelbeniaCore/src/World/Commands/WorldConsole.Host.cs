/*
 * Registers the `view` console members on the registry passed in. Each statement is one chain:
 * `r.Member` takes the group, the member name, an argument pattern and a description. Optional
 * `Arg`, `Answers`, `Cites`, `Reads`, `Runs` and `NoWorld` calls follow on the object it returns.
 * `HostView` holds no command logic. Every `Reads` lambda discards its argument and returns a
 * fixed string. Some descriptions are assembled from `Scene.HazeLook` at call time, and
 * `System.Linq` is imported for the one `Select` that lists its parameter names.
 */
using System.Linq;

namespace Pelbenia.Core.World.Commands;

public static partial class WorldConsole
{
    /// <summary>The view and check members: the camera's state and the look.</summary>
    private static void HostView(ConsoleRegistry r)
    {
        // This is the only member in the group that attaches both `Reads` and `Runs`. Both lambdas
        // return the same literal, and it is the headless text the `Answers` string gives. A
        // change to that wording has to be made in all three places, or a probe matching either
        // form sees two answers. It also has no `NoWorld` call, unlike most members here.
        r.Member("view", "cliplengths", "", "check tooling: Core's creature clip answers (GameWorld.ClipLengths: the body model's chain, then the chain root's default, no c + name) against the renderer's creature views (Creature.Resolve, the same lookup on the view's own model), for every creature of the area and every animations.2da name and dialogue cutNNN clip: the length and has-clip of each, exact; a creature with no view must have no body in Core. Probes assert zero mismatches (`wait view.cliplengths ~ , 0 mismatches timeout 0`)")
           .Answers("`cliplengths: N creatures, M names, K mismatches[, J without a view]`, then up to 8 mismatch lines (`OBJECT (MODEL) NAME: core LEN|none, view LEN|none`); headless `cliplengths: no views (headless)`")
           .Cites("research/animation.md 26.5")
           .Reads(_ => "cliplengths: no views (headless)")
           .Runs(_ => "cliplengths: no views (headless)");
        // The optional argument is either a number of seconds or the word `off`. The single `Arg`
        // entry covers both forms, and its third string names what an empty argument does. The
        // hash in the logged line pins a moment by the picture's content rather than by its time.
        r.Member("view", "moviehold", "[SECONDS|off]", "checks (--moviehold at start): every movie's clock stops at SECONDS, its picture held and sound paused, logged once per movie as `movie NAME: held at S s (frame N, rgba HASH)` (a moment pinned by its picture's hash); off lets them run")
           .Arg("SECONDS|off", "the hold", "prints it")
           .Answers("`moviehold: S|off`")
           .Cites("research/movies.md \"Pelbenia implementation\"")
           .NoWorld();
        // With no argument the state toggles, so two bare calls return the camera to where it
        // started. Passing `on` or `off` explicitly sets it regardless of the current state, which
        // is what a probe should use.
        r.Member("view", "freecam", "[on|off]", "the debug free camera from the chase camera's view (RMB look, WASD move, Q/E down/up, Shift fast), or back to the chase camera")
           .Arg("on|off", "the state", "toggles")
           .Answers("`freecam: on|off`")
           .Cites("scenarios/README.md")
           .NoWorld();
        // The six `Arg` calls are chained on one line in the order eye X, Y, Z and then target X,
        // Y, Z, matching the usage string. Reordering either side would mislabel the help. Unlike
        // `freecam`, this registration omits `NoWorld`. The answer echoes both points, so a probe
        // can check the parsed values.
        r.Member("view", "freecamat", "X Y Z LX LY LZ", "the debug free camera at game-space eye X,Y,Z looking at LX,LY,LZ (--camera's view at any moment: a room or decal check from a fixed place after a load); the camera stays there (view.freecam off returns)")
           .Arg("X", "game X of the eye").Arg("Y", "game Y of the eye").Arg("Z", "game Z of the eye")
           .Arg("LX", "game X of the point looked at").Arg("LY", "game Y of the point looked at").Arg("LZ", "game Z of the point looked at")
           .Answers("`freecam: at X,Y,Z looking at LX,LY,LZ`")
           .Cites("docs/command-line.md");
        // The `Reads` constant is "0", the property's off value. The answer text says the property
        // form is 1 or 0 rather than on/off. A `wait view.freelook = on` therefore never matches;
        // probes compare against 1.
        r.Member("view", "freelook", "[on|off]", "the original's freelook (the Freelook key, CAPSLOCK; the pad's R3): first person from the leader, entered only as the key would (not in combat mode, an empty action queue, not paused, input free), or back to the chase camera")
           .Arg("on|off", "the state", "prints it (1 or 0)")
           .Answers("`freelook: on|off`, with the reason when the entry is refused; as a property 1 or 0 (`wait view.freelook = 1`)")
           .Reads(_ => "0")
           .Cites("research/camera.md 12g")
           .NoWorld();
        // As a command it answers one line of `key=value` fields. The property reads the same
        // line, which is why the example wait uses a `~` match on `type=21 ` with a trailing
        // space: `type=21` would otherwise also match `type=210`. The constant reader returns the
        // TSL form, `reverb: off`.
        r.Member("view", "reverb", "", "the environment reverb now (K1; TSL has none): the room type the environment room's EnvAudio set and its parameters, the two ini switches, the sends (sounds with a slot, and those feeding it), whether the tail is still running, the input and output peaks (decaying), the render thread's CPU share, the output's underruns and its latency")
           .Answers("`reverb: type=N (NAME) wet=W time=S predelay=S nonstreaming=0|1 streaming=0|1 sends=N feeding=N running=0|1 in=DBdB out=DBdB cpu=P% skips=N latency=MSms`, or `reverb: off` (TSL); as a property the same line (`wait view.reverb ~ type=21 `)")
           .Reads(_ => "reverb: off")
           .Cites("research/audio.md 7.18")
           .NoWorld();
        // Registered with the description alone. This statement has no `Arg`, `Answers`, `Cites`,
        // `Reads` or `NoWorld` call. The levels are measured since the previous `view.speakers`,
        // so each call also starts the next measuring window.
        r.Member("view", "speakers", "", "the surround output (research/audio.md \"Surround output\"): the speaker mode Godot opened, its channel pairs, whether the surround routing runs (routed: LFE cut, voice in the centre, the bed all around) and whether the audio plug-in loaded, then each speaker's level at the output since the last view.speakers (seconds measured; fl fr c lfe rl rr sl sr as RMS/peak dBFS, the pairs the mode has)");
        // `reset` zeroes the counters the answer reports. `watched` and `missing` then measure
        // from the reset rather than from the first call. Missing time is wall-clock time minus
        // mixed frames, so a few milliseconds either way is the device buffer rather than a gap:
        // with a 10 ms buffer, `missing=4ms` is within noise.
        r.Member("view", "audio", "[reset]", "how the sound reaches the device: Godot's audio driver, mix rate and device buffer (output latency), the mixing thread raised at startup (its id, or none), the time watched since the first view.audio or the last reset, the sound missing in it (the wall clock minus the frames Godot mixed: time the device had nothing to play, heard as crackle; a few ms either way is the device buffer), the mixes and the longest gap between two, and the reverb output's underruns (K1)")
           .Arg("reset", "zero the counts", "prints the state")
           .Answers("`audio: driver=NAME mixrate=HZ latency=MSms boost=ID|none watched=Ss missing=MSms mixes=N maxgap=MSms [reverbskips=N]`")
           .Cites("research/audio.md \"Pelbenia implementation\" (audio delivery)")
           .NoWorld();
        // Pitch is measured from straight down, so a level camera reads 90 and a camera looking 20
        // degrees below level reads 70. The constant reader returns "0", which in these units
        // would be straight down.
        r.Member("view", "pitch", "", "the chase (or combat) camera's view pitch this frame, degrees from straight down (90 = level): the resting pitch (K1 PITCH; TSL 90 + the clamped offset) plus Pelbenia's tilt (the pad's right stick, mouse look)")
           .Reads(_ => "0")
           .Cites("research/camera.md 2, 2b; research/gamepad.md 12.5")
           .NoWorld();
        // Headings run counter-clockwise from +Y in 0..360 with one decimal. Facing -X reads 90
        // and facing +X reads 270. A right turn lowers the value and wraps through zero, so 10.0
        // turned 15 degrees right reads 355.0. The two example waits differ only in timeout: the
        // first waits for the heading to arrive, and `timeout 0` checks it still holds.
        r.Member("view", "heading", "", "the chase (or combat) camera's view heading this frame, game degrees in 0..360 to one decimal (0 = looking along +Y, 90 = along -X, counter-clockwise: the right stick or D turning it right makes it fall; query camera's view_heading, unwrapped there); it follows a `camera heading` on the next frame: `camera heading 45`, `wait view.heading = 45 timeout 1`, then `wait view.heading = 45 timeout 0` after a drag asserts nothing turned it (menu-mouse-look.probe)")
           .Reads(_ => "0.0")
           .Cites("research/camera.md 5e; research/gamepad.md 12.4")
           .NoWorld();
        // Three consecutive ticks of a 30 Hz spring means the property cannot read 1 sooner than
        // about 0.1 s after the last disturbance. Each of those ticks must move the eye under 1
        // cm. Because any console line restarts the count, the `wait` itself restarts it, so a
        // probe should issue the jump and then wait rather than interleave other lines.
        r.Member("view", "settled", "", "check tooling: 1 when the chase camera's eye has come to rest (the last 3 ticks of its 30 Hz spring each moved it under 1 cm: the flight after a `leader.jump` or a new style is over, nothing turns, walks or pulls it in), else 0; counted on the camera's tick, so it never depends on the frame rate. Any console line or `camera heading` starts the count again (a `leader.jump` is queued and moves the leader on a later frame), and a leader the drawn focus hasn't reached reads 0. The combat camera (snapped every frame) and a held or death camera read 1; the tilt's spring-back is `view.tilt`. `console leader.jump X Y`, then `wait view.settled = 1 timeout 2` before a pointer or picture that needs the camera where it ends")
           .Reads(_ => "1")
           .Cites("research/camera.md 5e")
           .NoWorld();
        // The constant reader returns "Dummy". The description names it as the driver a launcher
        // process runs on, so `wait view.audiodriver = Dummy timeout 0` asserts the no-audio
        // start. Driver names are whatever the engine reports, so probes should compare against
        // the exact spelling shown.
        r.Member("view", "audiodriver", "", "check tooling: the audio driver this process runs on (Godot's AudioServer.GetDriverName: WASAPI, PulseAudio, CoreAudio, ...; Dummy for the launcher, which its entry points start with no audio driver, installer.md \"The launcher\", \"No audio\"); `wait view.audiodriver = Dummy timeout 0`")
           .Reads(_ => "Dummy")
           .Cites("installer.md \"The launcher\"")
           .NoWorld();
        // The value joins two facts with a colon: `1:captured` while mouse look holds the pointer,
        // `0:visible` otherwise. A probe compares the whole pair, so a state where the two
        // disagree, such as `1:visible`, fails an equality wait on either expected value.
        r.Member("view", "mouselook", "", "check tooling: whether mouse look is in effect and what the pointer is, `1:captured` or `0:visible` (query camera's mouse_look and pointer): the camera holds the pointer while mouse look is in effect, by the right button, the Look About keys or the Mouse Look option, and puts it back when it ends; `wait view.mouselook = 1:captured timeout 0`")
           .Reads(_ => "0:visible")
           .Cites("research/camera.md 10b")
           .NoWorld();
        // Reads 1 only while a conversation or cutscene shot holds the camera. Since a module
        // change releases the hold, `= 0 timeout 0` right after arrival is an immediate assertion
        // rather than a wait for the camera to be freed.
        r.Member("view", "held", "", "check tooling: 1 while a conversation or cutscene shot holds the chase camera (query camera's held), else 0; a module change releases it, so `wait view.held = 0 timeout 0` after an arrival asserts the new module is on the chase camera (bossr-temple-ab.probe)")
           .Reads(_ => "0")
           .Cites("research/camera.md 9d")
           .NoWorld();
        // The value has three decimals, from 0.000 clear to 1.000 black, and the constant reader
        // returns the clear form. A probe waiting `= 0` relies on the comparison treating 0 and
        // 0.000 as equal, as the example in the description does.
        r.Member("view", "fade", "", "the world fade panel's alpha this frame (0.000 clear, 1.000 black): SetGlobalFadeOut / SetGlobalFadeIn, the arrival and a load's fade in (query world's fade_alpha); `wait view.fade = 0` before a picture just after a load")
           .Reads(_ => "0.000")
           .Cites("research/save-load.md 11.4")
           .NoWorld();
        // The value is summed over the held lights: for each light, the largest channel of colour
        // × multiplier × weight. For example, colour (0.8, 0.4, 0.2), multiplier 2 and weight 0.5
        // contributes 0.8. Flickering keyed lights make this oscillate, so waiting for 0 is how a
        // repeatable picture is timed.
        r.Member("view", "roomlight", "", "check tooling: how much the room pass lights the rooms with this frame, the sum over its held lights (`query world`'s room_lights) of the strongest component of colour × multiplier × weight (0.000 when none shines). Rooms with keyed flicker lights (TSL 153HAR's corridor) change brightness on their loop: `wait view.roomlight = 0` before a picture that must repeat")
           .Reads(_ => "0.000")
           .Cites("research/lighting.md 12.7")
           .NoWorld();
        // Reports `off` when no second plane is mirrored. It pairs with `view.waterplane`: only
        // when two bodies of water are in view does the lower one move here. The example waits
        // therefore use different heights for the same scene.
        r.Member("view", "waterunderplane", "", "check tooling: the height (game z, two decimals) of the second plane Pelbenia's planar water reflection mirrors this frame, that of water lying under other water (Manaan's sea under Ahto City) while other water holds view.waterplane, or off while it doesn't render: `wait view.waterunderplane = 51.49 timeout 2` before a picture of the sea beside an Ahto plaza pool")
           .Reads(_ => "off")
           .Cites("research/lighting.md 14.14")
           .NoWorld();
        // Heights are game z with two decimals, for example 57.33 for a plaza pool. Lower-lying
        // water takes this slot only when nothing else is in view; otherwise it is reported by
        // `view.waterunderplane`. The constant reader's `off` is the no-reflection value.
        r.Member("view", "waterplane", "", "check tooling: the height (game z, two decimals) of the water plane Pelbenia's planar water reflection mirrors this frame, or off while none renders (no flat water in view, [Pelbenia] Water Original); water lying under other water, such as Manaan's sea under Ahto City, takes it only when no other water is in view (beside other water it gets the second plane, view.waterunderplane): `wait view.waterplane = 57.33 timeout 2` before a picture of an Ahto plaza pool")
           .Reads(_ => "off")
           .Cites("research/lighting.md 14.14")
           .NoWorld();
        // Uses the same per-light sum as `view.roomlight`, but over the three global light slots
        // the room shaders read. The two properties should agree, so waiting for this one to reach
        // 0 after a module change checks that no global value from the previous area is left.
        r.Member("view", "roomglobal", "", "check tooling: what the room shaders read this frame, the same sum as `view.roomlight` over the three global light slots; the two agree, and a difference is a stale global from the last area (`wait view.roomglobal = 0` after a module change into an area with no held room light)")
           .Reads(_ => "0.000")
           .Cites("research/lighting.md 12.3")
           .NoWorld();
        // Measured in degrees above the resting pitch, so positive is up. It returns to 0 when the
        // input is released and the spring settles, and it is always 0 under the combat camera.
        // `view.pitch` adds this tilt to the resting value.
        r.Member("view", "tilt", "", "Pelbenia's tilt of the chase camera this frame (the pad's right stick or mouse look's vertical motion: held it moves, released it springs back), degrees above the resting pitch (+ = up; 0 at rest and with the combat camera)")
           .Reads(_ => "0")
           .Cites("research/gamepad.md 12.5")
           .NoWorld();
        // Reads 0 outside freelook, so a probe cannot tell "freelook at level" from "not in
        // freelook" by this value alone. `view.freelook` answers that.
        r.Member("view", "lookpitch", "", "freelook's pitch above level, degrees (+ = up; 0 outside freelook)")
           .Reads(_ => "0")
           .Cites("research/camera.md 12g, 12j")
           .NoWorld();
        // Like `lookpitch`, it reads 0 both outside freelook and when looking along +Y, so it
        // needs `view.freelook` alongside it to be unambiguous.
        r.Member("view", "lookheading", "", "freelook's view heading, degrees (the controlled creature's facing, 0 = +Y; 0 outside freelook)")
           .Reads(_ => "0")
           .Cites("research/camera.md 12g, 12j")
           .NoWorld();
        // The difference is wrapped to -180..180. For example, a camera heading of 350 and a
        // leader facing of 10 give 340, which wraps to -20.0. After freelook ends the two are
        // expected to align, so a value near 0 is what the cited rule predicts.
        r.Member("view", "yawgap", "", "the chase (or combat) camera's heading (the yaw it is built along) minus the leader's facing, degrees wrapped to -180..180, one decimal: 0 when the camera looks along the leader's facing, as after freelook ends")
           .Reads(_ => "0")
           .Cites("research/camera.md 12g \"The chase camera after freelook\"")
           .NoWorld();
        // With `on`, each hologram creature's nearest surface is resolved before the colour pass,
        // so inner parts such as eyes are hidden. The answer lists each drawn creature's node with
        // its draw slot, numbered from 0 for the first drawn, and the hologram texture's current
        // frame.
        r.Member("view", "holodepth", "[on|off]", "TSL hologram creatures' depth pre-pass (the eyeball fix: each pixel shows only the creature's nearest hologram surface) for the session; off draws the colour pass alone, for A/B checks; prints the state, the hologram creatures drawn and Holotex's frame")
           .Arg("on|off", "the state", "prints it")
           .Answers("`holodepth: on|off holograms=N (NODE:SLOT,...) frame=F` (each hologram creature's node and its draw slot, 0 = drawn first)")
           .Cites("research/lighting.md Q16.8; feature-ideas.md (Holograms without see-through eyeballs)")
           .NoWorld();
        // The mode applies only to ghosts built after the call, so a running ghost keeps its old
        // look. To compare both looks in one session, spawn another ghost after switching. With no
        // argument the mode is printed and nothing changes.
        r.Member("view", "ghost", "[pelbenia|original]", "how ghosts (appearance Unique_Sith_Ghost: the Spirit of Ajunta Pall) draw, for the session, for A/B checks (no setting: Pelbenia's is the engine's): pelbenia is translucent with no shield shell or sounds, original the solid body under its shield; takes effect on ghosts built from then on (`area.spawn` another); prints the mode")
           .Arg("MODE", "pelbenia or original", "prints only")
           .Answers("`ghost: MODE`")
           .Cites("feature-ideas.md (Spirit of Ajunta Pall drawn as a ghost)")
           .NoWorld();
        // One member handles several sub-actions: the two looks, `capsules`, `hold SECONDS SEED`
        // and `hold off`, and `field on|off`. Holds freeze each fire's look at a fixed age with a
        // seed in 0-97, while its lifetime still runs on the world clock. A small timescale is
        // therefore needed to keep a held fire on screen. The reader's constant matches the
        // headless answer text.
        r.Member("view", "firelook", "[pelbenia|original|capsules|hold SECONDS SEED|hold off|field [on|off]]", "how the flame impact (VFX_IMP_FLAME 1039, model v_flame_imp: the droid flame thrower, the fire grenade on each target), the fire grenade's blast (VFX_FNF_GRENADE_PLASMA 3010, model v_grnplas_fnf) and the flame thrower's beam (VFX_BEAM_FLAME_SPRAY 2053, model v_flame_dur) draw: sets [Pelbenia] Fire Effects for the session (A/B checks in one run; the options screen saves it): pelbenia (Enhanced) is a raymarched volume of fire with its own flickering light (on a creature wrapped round its posed body, capsules fitted to its skeleton, else a ball; the blast a fireball from the ground, keeping the stock fine sparks; the beam a jet of fire from the nozzle to the target), original (Original) the stock models; takes effect on fires and beams started from then on; prints the mode, the flames, blasts and jets made this session and drawn now, the flames drawn round a body and the capsules of the last one; capsules prints that body's capsules as last posed instead; hold (check tooling, for cost measurements and same-moment pictures: research/effects.md \"Pelbenia: effect looks\", \"Cost\") draws every Pelbenia fire, blast and jet at SECONDS of its age (after ignition; a jet's since its start) with seed SEED (0-97), its look and light frozen there while its lifetime runs on the world clock as before (hold it on screen with a small timescale), hold off back to their own clocks and random seeds; field (check tooling, A/B of the same picture) whether body fires, those burning too, read their field baked each frame (on, the default) or evaluate their capsules at every step (off)")
           .Arg("MODE", "pelbenia, original, capsules (prints the last burning body's capsules), hold SECONDS SEED / hold off, or field on/off", "prints only")
           .Answers("`fire look: MODE started=N live=M blasts=B blasts_live=L jets=G jets_live=H bodies=K bodies_live=J capsules=C`, also read as a property (`wait view.firelook ~ \"started=1 live=1\"`); with capsules, `capsules=C size=S flame=F hit=X,Y,Z reach=R` then a line `capsule K: X,Y,Z - X,Y,Z r=R` each (world space, Y up); headless `fire look: no views (headless)`")
           .Reads(_ => "fire look: no views (headless)")
           .Cites("feature-ideas.md (Volumetric fire for the flame impact), research/effects.md \"Pelbenia: effect looks\"")
           .NoWorld();
        // The description and the `NAME=VALUE` help are concatenated from `Scene.HazeLook.Help()`
        // and the names in `Scene.HazeLook.Parameters` each time `HostView` runs. A parameter
        // added there appears in this help without editing this file. The `Select` here is the
        // reason `System.Linq` is imported. All four `Arg` defaults read "unchanged", so omitted
        // parts leave the current state alone.
        r.Member("view", "haze", "[original|enhanced] [NAME=VALUE...] [reset] [reference on|off]", "how the rooms' upright mist and smoke layers draw (Scene.HazeEmitters.DrawsAsVolume: 853NIH's red haze, danm14ac's Mist_01..03, 231TEL's lake mist), for A/B checks and tuning in one run: original and enhanced set [Pelbenia] Haze for the session (the options screen saves it; live, at each emitter's next draw): original the original's flat camera-facing sprites, enhanced the same particles (birth, life, motion, sizes, colours, alphas, cells untouched) each drawn as a soft ellipsoid whose density is integrated along the view ray up to the scene's depth (no line where it meets the floor, walls or bodies), lifted onto the floor when under it, broken up by a drifting 3D noise; NAME=VALUE sets one of the look's parameters live for the session (" + Scene.HazeLook.Help() + "); reset puts them back to their defaults; reference (check tooling, A/B pictures of one held moment: research/emitters.md \"Pelbenia: volumetric haze\", \"Cost\") on draws every volume over the square bounding its sphere and with no faint-pixel cut-off, as before the 2026-11-29 performance pass, off (the default) over the rectangle bounding its silhouette, skipping what can't reach the least alpha; prints the mode, the members in the scene, those drawn as volumes last frame, the particles clipped at water and every parameter")
           .Arg("MODE", "original or enhanced (also on/off)", "unchanged")
           .Arg("NAME=VALUE", "a parameter and its value, any number of them (" + string.Join(", ", Scene.HazeLook.Parameters.Select(p => p.Name)) + ")", "unchanged")
           .Arg("reference on|off", "check tooling: the pre-2026-11-29 bounds (on) or the tight ones (off)", "unchanged (off at start)")
           .Answers("`haze: MODE members=N drawn=D water=W radius=R flat=F lift=L softness=S density=D character=C noise=N scale=S drift=D`, with ` reference` at the end while it is on, also read as a property (`wait view.haze ~ \"drawn=1\"`)")
           .Reads(_ => "haze: no views (headless)")
           .Cites("feature-ideas.md (Volumetric haze emitters), research/emitters.md \"Pelbenia: volumetric haze\"")
           .NoWorld();
        // Rules are kept in order and the last match wins, ignoring case. For example, `hide
        // flame` then `show flame01` leaves `Flame01` drawn and `Flame02` hidden. A later `hide
        // flame` would hide both again. A bare `show` clears every rule. The property form joins
        // sorted node names with commas, which is why the example regex anchors on a comma or the
        // start and on a non-name character.
        r.Member("view", "emitter", "[list|hide|show] [NAME_REGEX]", "particle emitters hidden or shown by node name for the session, to find which emitter draws what (no setting; rendering only: a hidden emitter keeps updating, so showing it again is like for like; chunk emitters' models aren't hidden): hide REGEX and show REGEX add a rule (the last rule matching a node's name wins, case ignored; emitters loaded later follow them), show alone clears every rule, list (the default) prints every emitter in the scene, or those whose node name matches REGEX, with what owns it (room and its model, door/placeable/creature and its node, else effect and its model), its texture, update/render/blend, whether it drew particles this frame, whether a rule hides it and its particle count")
           .Arg("ACTION", "list, hide or show", "list")
           .Arg("NAME_REGEX", "a node-name regex (hide needs one; list filters by it; show without one clears the rules)")
           .Answers("`emitters=N drawing=D hidden=H rules=R`, after hide/show prefixed `emitter hide|show /REGEX/: matched=M`; list adds a line `emitter KIND OWNER NODE: tex=T UPDATE/RENDER/BLEND drawing=0|1 hidden=0|1 particles=P` each; as a property `drawing=NODE,NODE hidden=NODE,NODE` (node names, sorted: `wait view.emitter ~ \"drawing=(.*,)?OmenEmitter01([^0-9A-Za-z_]|$)\"`); headless `emitters: no views (headless)`")
           .Reads(_ => "emitters: no views (headless)")
           .Cites("research/emitters.md \"Pelbenia implementation\" (Hiding emitters for checks)")
           .NoWorld();
        // `off` shows the frame without the Brightness curve. This matches a framebuffer read,
        // which never saw a device gamma ramp. It is intended for harness pictures that must match
        // such captures.
        r.Member("view", "brightnesscurve", "[on|off]", "the Brightness option's gamma curve over the frame, for the session (no setting; the lighting harness turns it off): off shows the frame before it, as the PC original's save thumbnails hold it (K1 applies the curve as a device gamma ramp, which a framebuffer read misses)")
           .Arg("on|off", "the state", "prints it")
           .Answers("`brightness curve on|off`")
           .Cites("research/lighting.md \"Lighting harness\"")
           .NoWorld();
        // Red encodes the class as 12 + 20 × class, so a creature (class 7) is 152 and an
        // upward-facing lightmapped floor (class 11) is 232. Green and blue split the object index
        // by 15. Index 37 gives green 16 + 16 × 7 = 128 and blue 16 + 16 × 2 = 48. The `legend`
        // action writes the TSV that maps those indices back to objects.
        r.Member("view", "regionmask", "[on|off|legend PATH]", "the lighting harness's region mask (tools/lighting-harness.ps1): on draws every mesh of the world view unlit in a flat ID colour until off (red = the region class: 12 + 20 x class, 1 lightmapped room geometry not facing up (walls, ceilings), 2 room without a lightmap, 3 sky or backdrop, 4 water, 5 door, 6 placeable, 7 creature, 8 effect, 9 blended part, 10 other, 11 lightmapped room geometry facing up (floors); green and blue = the object index, 16 + 16 x (index mod 15) and 16 + 16 x (index / 15)), with the glow, the brightness overlay and the fog's clear colour off, so a screenshot says which region each pixel of the normal shot is; legend writes the last mask's object list (index, class, tag, template, name, textures with their rest self-illumination) as a TSV with the module, leader and camera in its header")
           .Arg("on|off|legend", "the action", "prints the state")
           .Arg("PATH", "the legend file (legend only)")
           .Answers("`region mask on|off meshes=N objects=M`; legend: `region legend PATH objects=M`")
           .Cites("research/lighting.md \"Lighting harness\"")
           .NoWorld();
        // This is the mode switch only; its numbers live in view.objectlight, and
        // view.roompartshading chooses whether room parts follow it. The property reads the mode
        // alone, so `wait view.objectshading = pelbenia` does not see the field or tinted counts.
        r.Member("view", "objectshading", "[original|pelbenia]", "how doors, placeables and rooms' animated parts are lit, for the session and applied live, for A/B checks (no setting: Pelbenia's is the engine's): pelbenia lights them from the area light field per vertex with its full hue, the area's own held lights at 0.25 of their strength (1 for those the room pass adds live), a placeable's painted self-illuminated mesh at its texture's tone times the area's level (R x the room textures' level around it / its texture's, its texels that would bloom keeping their glow), held within 0.5-1.5 of the PC original's look, every other held light on top; every door mesh by the one door rule (unified-lighting-plan.md 13.13): texture x (L + (2K - 1) x s), L = min(E x X + P, 1 + E x (X - 1)) with E its rest self-illumination, X 1-1.7 by its texture's darkness, P its plain light (the field and the held lights within 0.6-1.2 of the PC's look), the tint offset 2K - 1 only on a TSL door with UseTweakColor, scaled by the lift s (glowing texels keep the original's light) (unified-lighting-plan.md; view.objectlight moves its parameters, view.roompartshading puts the room parts on it); meshes that glow by data (decal, additive, animated, keyed, a placeable's own screen or lamp, every mesh full) keep the original's; original is the PC original's (rest self-illumination as emission, the area's dynamic ambient, full lights); prints the mode, the field materials and the TSL TweakColor materials (a door with UseTweakColor draws its tint under both modes, under pelbenia as a weight in the one door rule; a placeable with it is on the field like any other under pelbenia, its tint drawn only under original: lighting.md Q18, unified-lighting-plan.md 13.12, 13.13)")
           .Arg("MODE", "original or pelbenia", "prints only")
           .Answers("`object shading MODE field=F tinted=T`; as a property the mode (`wait view.objectshading = pelbenia`)")
           .Reads(_ => "pelbenia")
           .Cites("unified-lighting-plan.md 13.5, 13.8, 13.12, 13.13; feature-ideas.md (Objects shaded like the walls; TweakColor objects take the original's lighting and tint); research/lighting.md Q1.1, Q18")
           .NoWorld();
        // The default here is original. Under view.objectshading original this setting has no
        // effect, since it only applies to the pelbenia mode.
        r.Member("view", "roompartshading", "[field|original]", "how rooms' animated parts (palms, flags, moving machinery: research/lighting.md Q3a) are lit under view.objectshading pelbenia, for the session and applied live (no setting): original keeps the original's object rule for them (the area's dynamic ambient and their lights at the room position), the default (the user, 2026-11-10: on the field the ceremony palms read darker and olive against captures/k1/stunt57-palms-original.png, and the height blend didn't bring the short ones back, unified-lighting-plan.md 13.5, 13.8); field lights them on the area light field as placeables are; their lightmapped meshes keep their lightmap under both; prints the mode")
           .Arg("MODE", "field or original", "prints only")
           .Answers("`room part shading MODE`; as a property the mode (`wait view.roompartshading = original`)")
           .Reads(_ => "original")
           .Cites("unified-lighting-plan.md 13.5, 13.8; research/lighting.md Q3a")
           .NoWorld();
        // Between START and END the weight is a smoothstep. With the defaults 2.5 and 5 m, a
        // vertex 3.75 m above the field floor gets t = 0.5 and a weight of 0.5. At 3.125 m, t =
        // 0.25 gives 3t² − 2t³ ≈ 0.156 of the object rule. `START END` replaces both ends, and the
        // reader's constant `off` is the engine's state.
        r.Member("view", "heightblend", "[on|off|START END]", "an experiment kept for checks (unified-lighting-plan.md 13.8; off is the engine's, no setting): the light field's height blend, for the session and applied live to every field-lit creature, door, placeable and room part: the field is measured on the walkable floors, so on blends a surface's lighting per vertex by its height above the field's floor at its XY from the field's rule toward the original's object rule (the area's dynamic ambient, every held light at full, E kept), the field's alone up to START, the original's alone from END, a smoothstep between (on: 2.5 m, 5 m, FieldHeightBlend); off keeps the field's rule at every height; prints the state")
           .Arg("on|off|START", "the state, or the blend's start in metres", "prints it")
           .Arg("END", "the blend's end in metres (with START)")
           .Answers("`height blend on START-END` or `height blend off`; as a property the state (`wait view.heightblend = off`)")
           .Reads(_ => "off")
           .Cites("unified-lighting-plan.md 13.8")
           .NoWorld();
        // The arguments are positional and nested, so setting PLCX requires giving every value
        // before it. Omitted trailing values keep their current settings. In the door rule L =
        // min(E·X + P, 1 + E·(X − 1)): with E 0.5, X 1.7 and P 0.3, the first term is 1.15 and the
        // second 1.35, so L is 1.15. With P 0.8 the cap of 1.35 applies. With E 0, L is min(P, 1).
        r.Member("view", "objectlight", "[SHARE [R [HUE [DOORX [DOORLO [DOORHI [PLCX [PLCLO [PLCHI [TONELIMIT [TONEHUE]]]]]]]]]]|default]", "the parameters of Pelbenia's door, placeable and room part shading (view.objectshading pelbenia), for the session and applied live, for checks and sweeps (no setting; the engine's values are ObjectLighting's): SHARE the area's own baked held lights' share (0.25), R the painted self-illuminated meshes' level ratio (2), HUE how far the field's hue is taken toward grey on plain meshes (0: the full hue), DOORX the largest lift X of a self-lit door mesh in the one door rule (1.7: it draws min(E x X + P, 1 + E x (X - 1)) x its texture, P its plain light; unified-lighting-plan.md 13.13) and DOORLO, DOORHI the doors' band around the PC original's look for P (0.6, 1.2), PLCX, PLCLO, PLCHI the placeables' and room parts' X and band (1, 0.5, 1.5), TONELIMIT the reference median up to which a self-lit door takes DOORX (0.1: X x its texture's tone held under it, never below 1, so the full lift only up to a median of about 0.059, none from 0.1: unified-lighting-plan.md 13.11), and TONEHUE how far toward grey on placeables' painted self-lit (tone/level) meshes (1: the field sets their level, their texture their colour); a value left out keeps its current one, default puts all back; prints them")
           .Arg("SHARE", "the static lights' share, 0 or more", "prints them")
           .Answers("`object light share=S r=R hue=H door x=X band=LO-HI placeable x=X band=LO-HI tonelimit=T tonehue=H`")
           .Cites("unified-lighting-plan.md sections 3.2, 5, 8, 13.5, 13.9, 13.13, 15")
           .NoWorld();
        // The answer reports a count of creature-shaded materials, but the property form returns
        // only the mode. Probes wait on the mode name; the count is seen only in the command's
        // printed line.
        r.Member("view", "creatureshading", "[original|pelbenia]", "how world creatures (body, head and hand items; not GUI previews or holograms) are lit, for the session and applied live, for A/B checks (no setting: Pelbenia's is the engine's): pelbenia lights them from the area light field per vertex (its mean through the material's ambient, its direction through the diffuse, half desaturated), the area's own held lights (rooms', doors', placeables', the sun's) at 0.25 of their strength (1 for those the room pass adds live), held within 0.9-1.25 of the PC original's look, and every other held light (sabers, effects, bolts, the pulsing twins) at full strength on top (unified-lighting-plan.md stage 2; view.creaturelight moves its parameters); original is the PC original's (the area's dynamic ambient and full lights); meshes that glow keep theirs under both; prints the mode and the creature-shaded materials")
           .Arg("MODE", "original or pelbenia", "prints only")
           .Answers("`creature shading MODE materials=N`; as a property the mode (`wait view.creatureshading = pelbenia`)")
           .Reads(_ => "pelbenia")
           .Cites("unified-lighting-plan.md 13.4, 15; feature-ideas.md (Objects shaded like the walls); research/lighting.md Q1.1")
           .NoWorld();
        // Like `objectlight`, the values are positional, and omitted ones keep their current
        // settings. `default` restores all five. The band is centred on X × the reference look, so
        // with X 1 and the band 0.9-1.25 the result is held between 0.9 and 1.25 of it.
        r.Member("view", "creaturelight", "[SHARE [LOW [HIGH [HUE [X]]]]|default]", "the parameters of Pelbenia's creature shading (view.creatureshading pelbenia), for the session and applied live to every creature, for checks and sweeps (no setting; the engine's values are CreatureLighting's): SHARE the area's own held lights' share (0.25), LOW and HIGH the band around the PC original's look (0.9, 1.25), HUE how far the field's hue is taken toward grey (0.5), X the Xbox-over-PC factor the band is centred on (1); a value left out keeps its current one, default puts all back; prints them")
           .Arg("SHARE", "the static lights' share, 0 or more", "prints them")
           .Answers("`creature light share=S band=LO-HI hue=H x=X`")
           .Cites("unified-lighting-plan.md sections 3.2, 8, 13.4")
           .NoWorld();
        // The optional first word sets the mode, and the optional second sets the evaluation,
        // which stays as it was when left out. `list` and `near [R]` are separate forms that print
        // rather than switch. Each room mesh takes at most 8 lights. `overflow` counts those the
        // cap left out, and `reach` buckets meshes by how many lights reach them, with 8 and over
        // pooled as `8+`.
        r.Member("view", "roomlamps", "[off|pulse|lamps|all] [vertex|fragment|keephue] | list | near [R]", "the room lamps (the [Pelbenia] Additional Lighting graphics setting is all or off; this overrides it for the session, applied live): lights the original shows only on themselves light the room surfaces around them, on top of the original's room pass, whose held lights and weights are untouched (tex x clamp(lightmap + room pass + lamps + E, 0, 1)): pulse gives each pulsing coloured wall panel (the ones view.emissivelights finds) a room light, 0.4 x its hue, radius 4, that follows its drawn brightness (added, or around its mean where the lightmap holds its hue) and lights walls, floors, doors and placeables together (creatures keep their twins), and recolours a dynamicType 1 light a panel pairs with (K1 end_m01aa's alarms) in the room pass; lamps lets the dynamicType 2 lights within 1 m of a glowing mesh light the walls and floors by the once-per-load estimate of what the lightmap holds (whole, hue only, or not), under a per-light cap; all both; each room mesh takes up to 8, only from the lamp's own rooms and their VIS links; vertex evaluates them per vertex (for comparison), fragment (the default) per pixel, keephue per pixel scaling each pixel's add so no channel clips (a variant); list prints the verdicts' summary and each candidate as NAME:full|hue|none|away:rRADIUS:cCOLOUR:sSCALE@X,Y,Z (share, hue share, verdict); near R the lights lighting room surfaces within R m (8) of the leader, nearest first; prints the state")
           .Arg("MODE", "off, pulse, lamps or all", "prints it")
           .Arg("vertex|fragment|keephue", "the evaluation (kept when left out)")
           .Answers("`room lamps MODE EVALUATION ready=0|1 pulse=P lamps=L meshes=M/T slots=S overflow=O reach=0:N,1:N,..,8+:N` (ready: the verdicts are in; P, L: the pulse lights and lamps lit; M of the T room meshes lit, S the slots used, O those left out by the 8-a-mesh cap; reach: the room meshes by how many lights reach them); as a property the mode (`wait view.roomlamps = off`)")
           .Reads(_ => "off")
           .Cites("research/lighting.md (Pelbenia: placeable and pulsing lights on room surfaces); feature-ideas.md (Placeable and pulsing lights on room surfaces)")
           .NoWorld();
        // The verdicts are computed on a worker starting the first frame the lamps are on. A probe
        // should wait for this to read 1 before relying on what `view.roomlamps list` reports or
        // on lamp-lit pictures.
        r.Member("view", "roomlampsready", "", "check tooling: 1 once the room lamps' per-light verdicts of this area are in (they run on a worker the first frame the lamps are on), else 0: `wait view.roomlampsready = 1`")
           .Reads(_ => "0")
           .Cites("research/lighting.md (Pelbenia: placeable and pulsing lights on room surfaces)")
           .NoWorld();
        // REACH is given in radii, with a falloff of (1 − (d/R)^4)^2 on top of the base
        // attenuation. That factor is 1 at the light, about 0.88 at half of R, and 0 at R. All
        // five values are positional and keep their current settings when left out.
        r.Member("view", "roomlampstrength", "[PULSE [LAMP [RADIUS [REACH [CAP]]]]|default]", "view.roomlamps' values, for the session and applied live, for the sheets: PULSE a pulse light's colour at its panel's peak as a share of the panel's hue (0.4), LAMP a lamp's share of its colour x multiplier (1), RADIUS a pulse light's radius in metres (4), REACH how many radii a light reaches before it fades to 0 (2: (1 - (d/R)^4)^2 over the original's attenuation), CAP the most luma one lamp adds at full strength on its nearest lightmapped wall or floor (0.3); a value left out keeps its current one, default puts all back; prints them")
           .Arg("PULSE", "the pulse strength, 0 or more", "prints them")
           .Answers("`room lamp strength pulse=P lamp=L radius=R reach=X cap=C`")
           .Cites("research/lighting.md (Pelbenia: placeable and pulsing lights on room surfaces)")
           .NoWorld();
        // `estimate` applies each light's once-per-load verdict: nothing, hue only, or whole.
        // `none` ignores the verdicts and lets every candidate add whole. Switching is live, so
        // one session can produce both pictures.
        r.Member("view", "roomlampbaked", "[estimate|none]", "whether the room lamps follow their verdicts, for the session and applied live: estimate (the default) takes each lamp's once-per-load verdict (the lightmap holds it: nothing; its white pool but not its hue: its hue only; neither: whole) and each pulse light's (its hue baked: a swing around its mean); none lets every candidate, glowing mesh beside it or not, light the walls whole and every pulse light add, for the sheets; prints the rule")
           .Arg("estimate|none", "the rule", "prints it")
           .Answers("`room lamp baked estimate|none`")
           .Cites("research/lighting.md (Pelbenia: placeable and pulsing lights on room surfaces); unified-lighting-plan.md 16.6")
           .NoWorld();
        // The value is normalised against the lowest and highest brightness the light has shown so
        // far. A light that has not yet completed one pulse can therefore report a range narrower
        // than its real one. -1 means no pulsing panel is near. The example pairs a threshold wait
        // with a tiny timescale to freeze the peak.
        r.Member("view", "roomlamppulse", "", "check tooling: where the pulse of the pulsing panel's room light nearest the leader sits now, 0 at its trough to 1 at its peak (the light's eased brightness against the lowest and highest it has shown), -1 with no pulsing panel: `wait view.roomlamppulse >= 0.85` then `timescale 0.001` holds a picture at the peak")
           .Reads(_ => "-1")
           .Cites("research/lighting.md (Pelbenia: placeable and pulsing lights on room surfaces)")
           .NoWorld();
        // CAP eases the sum of all lit blades' contributions on a surface by its brightest
        // channel. With the default 0.3, additions up to 0.15 pass unchanged and larger ones
        // approach 0.3. Room surfaces get blade light only through the room lamps' slots, so with
        // `view.roomlamps` at `off` or `lamps` walls stay unlit by blades. The property reads the
        // count of blades lit now.
        r.Member("view", "saberlight", "[on|off] [ROOM [CREATURE [OBJECT [RADIUS [SMOKE [CAP]]]]]] | default", "lit lightsabers light their surroundings in the blade's colour (part of the [Pelbenia] Additional Lighting graphics setting; this overrides it for the session, applied live, for checks and tuning by eye): each lit blade has a light at its middle, its colour the blade texture's hue (its mean colour, brightest channel 1) times its shown power (dark when off or holstered, fading with powerup and powerdown); ROOM the share of the hue on walls and floors (1.2; through the room lamps' slots, so view.roomlamps off or lamps leaves room surfaces without it), CREATURE on creatures, the wielder too (1), OBJECT on doors and placeables (1.5), RADIUS in metres (4: creatures within it, room surfaces, doors, placeables and smoke out to the room lamps' reach, 2 radii), SMOKE on Normal-blended particles (smoke, dust, steam: 2, times the particle's own colour; off, every emitter draws with the original's shaders), CAP the most the lit blades together add to any surface, by its brightest channel (0.3: under half of it untouched, above eased toward it; 0 no cap); a value left out keeps its current one, default puts them back; prints the state")
           .Arg("on|off", "the state (kept when left out)")
           .Arg("ROOM", "the room surfaces' share of the hue, 0 or more")
           .Answers("`saber light on|off room=R creature=C object=O radius=X smoke=S blades=B lit=L rooms=M hue=R,G,B smokelights=P litemitters=E` (B the blades shown, L those lit now, M the room meshes the lit ones reach; hue the first lit blade's, `none` without one; P the lights smoke takes now, 8 at most; E the emitters drawn with the lit smoke shader in the last frame, 0 when off); as a property the blades lit now (`wait view.saberlight >= 1`)")
           .Reads(_ => "0")
           .Cites("research/lighting.md (Pelbenia: lightsaber light); research/emitters.md (Pelbenia implementation: Lit smoke); feature-ideas.md (Lightsabers light their surroundings)")
           .NoWorld();
        // At most six bolts carry a light at once, chosen by nearness to the camera. The answer's
        // `slots` is the area's bolt light slot count, and `lit` is how many are in use. Room
        // surfaces get bolt light after blades and steady lamps, through the same room lamp slots,
        // so a crowded mesh may receive none. Changes apply to bolts lit afterwards.
        r.Member("view", "boltlight", "[on|off] [ROOM [CREATURE [OBJECT [RADIUS [SMOKE]]]]] | default", "blaster bolts in flight light their surroundings in the bolt's colour (part of the [Pelbenia] Additional Lighting graphics setting; this overrides it for the session, applied live, for checks and tuning by eye): each bolt has a light at it for its whole flight, its colour the bolt model's hue (its emitters' colours times their textures' hues, brightest channel 1: red blaster, blue ion, white disruptor and sonic, green bowcaster), at most 6 bolts at once (the nearest the camera); on creatures, doors, placeables and smoke it takes over from the bolt model's own muzzle-keyed light as that fades (the first 0.17-0.33 s), room surfaces take it whole from the muzzle; ROOM the share of the hue on walls, floors and ceilings (0.8; through the room lamps' slots, given once per leg along the whole leg and after the blades' and steady lamps', so view.roomlamps off or lamps leaves room surfaces without it), CREATURE on creatures (0.7), OBJECT on doors and placeables (1), RADIUS in metres (1.75: creatures within it, room surfaces, doors, placeables and smoke out to 2 radii), SMOKE on Normal-blended particles (1.5, times the particle's own colour; after the blades' and effects' lights); a value left out keeps its current one (a bolt lit after the change takes it), default puts them back; prints the state")
           .Arg("on|off", "the state (kept when left out)")
           .Arg("ROOM", "the room surfaces' share of the hue, 0 or more")
           .Answers("`bolt light on|off room=R creature=C object=O radius=X smoke=S slots=N lit=L rooms=M hue=R,G,B` (N the bolt light slots of the area, L those lit now, M the room meshes the lit ones' legs reach; hue the first lit bolt's, `none` without one); as a property the bolts lit now (`wait view.boltlight >= 1`)")
           .Reads(_ => "0")
           .Cites("research/lighting.md (Pelbenia: blaster bolt light); research/hit-visuals.md 6b (Pelbenia); feature-ideas.md (Blaster bolts light their surroundings)")
           .NoWorld();
        // Counts emitters drawn with the lit smoke shader in the last frame. This needs
        // `view.saberlight` on and at least one particle light shining, from a blade or from an
        // effect via `view.effectsmoke`. With both absent it reads 0 even though smoke is drawn.
        r.Member("view", "litsmoke", "", "check tooling: how many emitters drew lit smoke in the last frame: drawn with the lit smoke shader (Normal-blended quad emitters in the main window while view.saberlight is on) while at least one particle light (a lit blade, an effect's light: view.effectsmoke) shines; 0 off (every emitter on the original's shaders) or with no blade lit: `wait view.litsmoke >= 1`")
           .Reads(_ => "0")
           .Cites("research/emitters.md (Pelbenia implementation: Lit smoke)")
           .NoWorld();
        // STRENGTH multiplies each effect light's live node colour on smoke, and that result
        // multiplies the particle's own colour. Effect lights share the 8 smoke light slots with
        // blades, which is why the answer separates those lighting smoke now (`lit`) from those
        // named in the slots (`shown`). The property reads `lit`.
        r.Member("view", "effectsmoke", "[on|off] [STRENGTH] | default", "visual effects' own lights (a frag or stun grenade's or a mine's flash, a blaster bolt's glow near the muzzle, a parry's sparks: the light nodes of effect, beam and impact models, thrown grenades, bolts and mines; no Force power model carries one) light the Normal-blended smoke around them, as lit blades do (an experiment, part of the [Pelbenia] Additional Lighting setting with view.saberlight: off there, no emitter takes any light), for the session and applied live, for checks and tuning by eye: each such light's colour on smoke is its live node colour (a flash's fade as keyed) times STRENGTH (1), times the particle's own colour; off, effect lights leave smoke alone (blades still light it); default puts both back; prints the state")
           .Arg("on|off", "the state (kept when left out)")
           .Arg("STRENGTH", "the effect lights' strength on smoke, 0 or more")
           .Answers("`effect smoke on|off strength=S effects=N lit=L shown=P smokelights=Q litemitters=E lights=NAME@X;Y;Z,...` (N the effect models' lights registered, L those lighting smoke now, P of those named in the 8 slots, Q every light smoke takes now, blades included; E the emitters drawn with the lit smoke shader in the last frame; lights the effect lights lighting smoke now, `none` without one); as a property L (`wait view.effectsmoke >= 1`)")
           .Reads(_ => "0")
           .Cites("research/lighting.md (Pelbenia: lightsaber light, Smoke); feature-ideas.md (Effect lights on smoke)")
           .NoWorld();
        // With `on`, a pulsing part beside a room light gets a creatures-only twin with the part's
        // hue. A part with no such light gets its own soft light. The answer counts the parts, the
        // twins, the own lights, and how many of the latter two are in the current light pool.
        r.Member("view", "emissivelights", "[on|off]", "pulsing coloured room parts (TSL 152HAR's red wall panels, K1 Endar Spire's alarm panels, Peragus's bay lights) tint the creatures beside them as they pulse, for the session and applied live, for A/B checks (no setting: on is the engine's, both games): on gives a room light beside such a part a creatures-only twin with the part's hue that swings with it, and a part with no light a soft creatures-only light of its own; off leaves creatures the vanilla lights; prints the state and the area's parts, twins and own lights")
           .Arg("on|off", "the state", "prints it")
           .Answers("`emissive lights on|off parts=N twins=T own=O inpool=P` (P: of the twins and own lights, those lit in the current light pool)")
           .Cites("feature-ideas.md (Pulsing lights tint creatures); research/lighting.md (Pelbenia: pulsing emissive lights on creatures)")
           .NoWorld();
        // STRENGTH and RADIUS must be above 0, and each falls back to its default of 1 and 0.5 m
        // when left out. Omitting RADIUS after `full 2` resets it to 0.5 rather than keeping the
        // previous value. The answer's `masked=C/D/P/L` counts creatures, doors and placeables on
        // layer 11 and light sources on layer 10, as last tagged.
        r.Member("view", "ao", "[off|full [STRENGTH [RADIUS]]]", "screen-space ambient occlusion for the session, overriding the SSAO graphics option ([Graphics Options] SSAO, on by default) until it changes again, for checks (research/ambient-occlusion.md): full darkens the opaque scene by Pelbenia's pass (SAO-style, 16 taps within RADIUS metres, a depth-aware blur), applied after the glow so the glow blooms from the unoccluded frame, each receiving class at its share (view.aoclass: creatures, doors and placeables known by a mask drawn by a mirror of the camera, each mesh's class in its colour; floors, walls and ceilings by the surface normal), light sources never occluded (view.aolights); STRENGTH the occlusion's intensity (1), RADIUS its reach in metres (0.5), each the default when left out; prints the state (Godot's SSAO and a contact-only mode were tried and dropped: research/ambient-occlusion.md)")
           .Arg("MODE", "off or full", "prints only")
           .Arg("STRENGTH", "the intensity, above 0 (1)")
           .Arg("RADIUS", "the reach in metres, above 0 (0.5)")
           .Answers("`ao MODE strength=S radius=R masked=C/D/P/L show=on|off|class` (the meshes on the object mask's layer 11 by class, creature, door and placeable, and on the light-source mask's layer 10, as the masks last tagged them); as a property the mode (`wait view.ao = off`)")
           .Reads(_ => "off")
           .Cites("research/ambient-occlusion.md; feature-ideas.md (Ambient occlusion)")
           .NoWorld();
        // The class-blind occlusion is raised to the class's share. If the unshared factor is 0.6,
        // a creature at share 0.3 gets 0.6^0.3 ≈ 0.86, a floor at share 1 keeps 0.6, and share 0
        // gives 1, meaning no darkening. Any number of `CLASS=SHARE` pairs can be given in one
        // call.
        r.Member("view", "aoclass", "[default|CLASS=SHARE ...]", "view.ao's share of the occlusion per receiving class, for the session and applied live: the occlusion is raised to the share (0 none, 1 the class-blind occlusion at view.ao's strength); CLASS creature, door, placeable, wall (a world pixel facing neither up nor down within ~45 degrees), floor (facing up: its share applies to the occlusion objects cast on it, the occlusion from room geometry, the baked floor-to-wall seams, taking the wall share) or ceiling (facing down); defaults the user's numbers of 2026-11-09 (creature 0.3, door 0.7, placeable 0.6, wall 0.5, floor 1, ceiling 0.35); default puts them all back; prints them")
           .Arg("CLASS=SHARE", "a class and its share, 0 or more (any number of them)", "prints them")
           .Answers("`ao class creature=C door=D placeable=P wall=W floor=F ceiling=E`")
           .Cites("research/ambient-occlusion.md")
           .NoWorld();
        // A pixel counts as a light source when its unoccluded colour passes the glow thresholds:
        // R 234, or G or B 216, rising over 16/255 below them. Such a pixel gets no occlusion
        // under `exempt`. The halo is unchanged either way because the occlusion is applied after
        // the glow.
        r.Member("view", "aolights", "[exempt|occluded]", "whether light sources keep their light under view.ao, for the session and applied live: exempt (the default; the user, 2026-11-09: lights must not be affected) gives no occlusion to a pixel whose unoccluded colour passes the Frame Buffer glow's thresholds (R 234, G or B 216, rising over 16/255 below them), so lamps, light strips and screens that bloom keep their light; their glow halo is unchanged either way (the occlusion is applied after the glow, which blooms from the unoccluded frame); occluded darkens them like any surface, for A/B checks; prints the state")
           .Arg("exempt|occluded", "the state", "prints it")
           .Answers("`ao lights occluded|exempt`")
           .Cites("research/ambient-occlusion.md")
           .NoWorld();
        // Under `mark`, ranked room parts write their pixels into the frame's alpha once every
        // room part has drawn. Anything blended afterwards then hides that occlusion in proportion
        // to its cover. Under `frame`, the blended smoke takes the wall's darkening with it.
        r.Member("view", "aoranked", "[mark|frame]", "how view.ao treats smoke and other blended effects over an opaque room part drawn in the transparent stage at its draw-order rank (lighting.md R6), for the session and applied live, for A/B checks: mark (the default) marks such a part's pixels in the frame's alpha once every room part has drawn, so whatever blends over it later (emitters, the haze volume) covers its occlusion by the share it hides, as over an opaque-stage surface (TSL 001EBO's main hold steam over its ranked walls); frame takes the frame's own share there, the smoke darkened with the wall (the rule before 2026-11-29); prints the state")
           .Arg("mark|frame", "the rule", "prints it")
           .Answers("`ao ranked mark|frame`")
           .Cites("research/ambient-occlusion.md 16")
           .NoWorld();
        // The exemption applies only while a conversation with a camera runs, which the answer's
        // `active` flag reports. `masked` counts head meshes placed on the light-source mask
        // layer. This reuses the same exemption path that `view.aolights` uses for lamps.
        r.Member("view", "aoheads", "[dialogue|occluded]", "whether creatures' heads keep out of view.ao in conversations, for the session and applied live (research/ambient-occlusion.md 11; the user, 2026-11-13): dialogue (the default) gives no occlusion to the pixels of every separate head model (its face gear included) while a conversation with a camera (not a computer panel) runs, so faces in dialogue close-ups are not darkened, while the bodies and the world around them keep theirs; occluded darkens heads like the rest of the creature, for A/B checks; prints the state")
           .Arg("dialogue|occluded", "the state", "prints it")
           .Answers("`ao heads dialogue|occluded active=0|1 masked=N` (active: the rule applies now; masked: the head meshes on the light-source mask layer as last tagged)")
           .Cites("research/ambient-occlusion.md 11; feature-ideas.md (Ambient occlusion)")
           .NoWorld();
        // Objects always take the floor share. This rule decides only how occlusion from room
        // geometry on a floor is weighted: by the wall share with `wall`, or the floor share with
        // `floor`. The reader's constant `wall` is the default.
        r.Member("view", "aofloor", "[wall|floor]", "how view.ao full darkens a floor where room geometry occludes it (objects always take the floor share), for the session and applied live, an open choice for the user (research/ambient-occlusion.md 8): wall (the default) takes the wall share, the baked floor-to-wall seams and furniture modelled into the room alike (TSL Telos's benches are room geometry); floor takes the floor share for all of it; prints the rule")
           .Arg("wall|floor", "the rule", "prints it")
           .Answers("`ao floor wall|floor`; as a property the rule (`wait view.aofloor = wall`)")
           .Reads(_ => "wall")
           .Cites("research/ambient-occlusion.md")
           .NoWorld();
        // Besides listing unmarked shaders, the command counts masked meshes that sit on none of
        // the world camera's layers except the mask layers. The property reads that count, which
        // should be 0, so `= 0` is the assertion.
        r.Member("view", "aomaskcheck", "", "lists the shaders drawing view.ao's object mask meshes (creatures, doors, placeables, drawn in one view with each mesh's class in its colour) that don't write their class there, each once with how many meshes use it; such a mesh is read as world by the occlusion, for checks after a new shader or material (research/ambient-occlusion.md 13); and counts the masked meshes (both masks) the world camera would draw only because a mask's layer is on them, such as a water reflection's underside, which must be none (section 15)")
           .Answers("`ao mask check meshes=N unmarked=U outside=O` (O: the masked meshes on none of the world camera's layers but the masks'), then one line per unmarked shader or material: `COUNT x shader FIRST LINES` (`(no material)` for a surface without one); as a property O (`wait view.aomaskcheck = 0`)")
           .Reads(_ => "0")
           .Cites("research/ambient-occlusion.md 13, 15")
           .NoWorld();
        // Half each way gives a quarter of the texels: a 1920×1080 window gets a 960×540 object
        // mask. In `halfobjects`, a pixel whose own texel fails the depth match takes the class of
        // the nearest-depth texel among the surrounding 2×2. `halfnearest` reads only the one
        // texel it falls in.
        r.Member("view", "aomask", "[full|half|halfnearest|halfobjects]", "the resolution view.ao's mask views (the object mask and the light-source mask) render at, for the session and applied live, for comparison (research/ambient-occlusion.md 13): halfobjects (the default) the object mask at half each way (a quarter of its video memory), each pixel's class read from the 2x2 mask texels around it by the nearest depth match where its own matches none, and the light-source mask at the window's; full both at the window's (the picture before 2026-11-14); half both at half (the light sources' exempt rims move by a pixel); halfnearest both at half, each pixel read from the one texel it falls in; prints the state")
           .Arg("full|half|halfnearest|halfobjects", "the resolution", "prints it")
           .Answers("`ao mask full|half|halfnearest|halfobjects`")
           .Cites("research/ambient-occlusion.md 13")
           .NoWorld();
        // With `on`, unoccluded pixels draw white, so darker grey shows occlusion strength. With
        // `class`, each receiving class draws in a fixed flat colour, and sky draws black. `off`
        // returns to the normal frame.
        r.Member("view", "aoshow", "[on|off|class]", "draws view.ao full's occlusion alone (on: white where none) or each pixel's receiving class in a flat colour (class: wall red, floor green, ceiling blue, creature yellow, door magenta, placeable cyan, sky black) instead of the frame with it, for checks; prints the state")
           .Arg("on|off|class", "the state", "prints it")
           .Answers("`ao show on|off|class`")
           .Cites("research/ambient-occlusion.md")
           .NoWorld();
        // The property reads the scale (0.25 under pelbenia), not the mode name. A probe waits on
        // the number.
        r.Member("view", "roomreflections", "[original|pelbenia]", "how strongly lightmapped surfaces (room floors and walls) show their environment map, for the session and applied live, for A/B checks (no setting: Pelbenia's is the engine's): pelbenia scales the reflection by 0.25, as subtle as the Xbox's floors; original is the PC formula's full term; creature, armour and other unlightmapped env maps, the bumped reflections and water are unchanged either way; prints the mode and the scale")
           .Arg("MODE", "original or pelbenia", "prints only")
           .Answers("`room reflections MODE scale=S`; as a property the scale (`wait view.roomreflections = 0.25`)")
           .Reads(_ => "0.25")
           .Cites("feature-ideas.md (Subtler reflections on lightmapped surfaces); research/lighting.md Q6")
           .NoWorld();
        // Worked threshold: a 1920x1080 window has one axis over 1024, so pelbenia reduces every
        // pixel into the 512² target. At 1024x768 both modes take the original's single bilinear
        // tap, so an A/B at that size shows no difference.
        r.Member("view", "glowsampling", "[original|pelbenia]", "how the Frame Buffer glow's bright pass reads the frame, for the session and applied live, for A/B checks (no setting: Pelbenia's is the engine's): pelbenia reduces every screen pixel into the 512² target (each through the thresholds, averaged by coverage) on an axis of more than 1024 pixels, so small lights and thin edges keep a steady halo as the camera moves; original is the PC original's one bilinear tap per target texel at every size; at 1024 pixels or less on an axis both are the original's tap; prints the mode")
           .Arg("MODE", "original or pelbenia", "prints only")
           .Answers("`glow sampling MODE`; as a property the mode (`wait view.glowsampling = pelbenia`)")
           .Reads(_ => "pelbenia")
           .Cites("feature-ideas.md (Glow that holds still at any resolution); research/lighting.md Round 2 C")
           .NoWorld();
        // The property reads 1 or 0, and the constant reader returns 1, the on state. A probe
        // therefore waits `= 0` or `= 1`, not on the mode word the command prints.
        r.Member("view", "dot3", "[on|off]", "the dot3 bump lighting, for the session and applied live, for A/B checks (no setting: the bump is the original's look): on draws technique 5's rigid and dangly meshes (the turret frames, the eyes of hutts, rancors and Rakata) and the skinned bodies (K1's c_hutt, c_rancor, n_rakata; TSL's c_bomabeast, c_malbeast, c_rancor, n_rakata) lit per pixel by the model's bump light; off gives each its plain per-vertex colour; prints the mode")
           .Arg("MODE", "on or off", "prints only")
           .Answers("`dot3 MODE`; as a property 1 or 0 (`wait view.dot3 = 0`)")
           .Reads(_ => "1")
           .Cites("research/lighting.md 14.13, \"Skinned dot3\"")
           .NoWorld();
        // `at X Y Z` samples the field at a game-space point. It answers the combined colour and
        // the six directional faces in 0-255, in the order +X, -X, +Y, -Y, +Z, -Z. Without an area
        // field the grid part reads `(no field)`. The property reads only the mode.
        r.Member("view", "field", "[off|on|raw|at X Y Z]", "the area light field's debug view (unified-lighting-plan.md stage 1; checks only, no setting), for the session and applied live: on draws every door, placeable and creature (not rooms, saber blades, additive effects) as its texture lit by the light field F alone, raw as F alone (white lit by it); off is the normal look. F is the rooms' lightmaps splatted into probes over the walkmesh, six directions each, read per vertex by the normal; query object prints it at an object (field, field_faces), `at X Y Z` at a game-space point. Prints the mode and the area's grid (cells, layers, cell size, probes, probes with data, GPU MB)")
           .Arg("MODE", "off, on or raw; or at X Y Z", "prints only")
           .Answers("`field MODE WxHxL cell=C probes=P data=D mb=M` (`(no field)` without an area field); `at`: `field_at=X,Y,Z field=R,G,B field_faces=+X;-X;+Y;-Y;+Z;-Z` (0-255); as a property the mode (`wait view.field = on`)")
           .Reads(_ => "off")
           .Cites("unified-lighting-plan.md 4, 13 (stage 1)")
           .NoWorld();
        // N caps how many lights each object selects, from 1 to 8, and `original` means 3. The
        // room pass stays at 3 regardless. The answer's `held` histogram runs from 0 to 8 lights
        // per visible model, and `table` gives rows used out of rows.
        r.Member("view", "lights", "[N|original]", "how many dynamic lights each creature, placeable and door is lit by, for the session and applied live (the selection only: the shaders always have 8 slots), for A/B checks (no setting yet): Pelbenia's 8, or the original's 3; the room pass stays at 3 either way; prints the cap, the visible lit models by how many lights they hold, and the light table's rows")
           .Arg("N|original", "1-8, or original (3)", "prints only")
           .Answers("`lights: cap N (original 3) models=M held=0:A,1:B,...,8:I table=USED/ROWS`")
           .Cites("todo.md (More dynamic lights per object); research/lighting.md Q3, Q17.8; feature-ideas.md (More dynamic lights per object)")
           .NoWorld();
        // With `off`, every blade draws still. The answer lists each live trail's node with its
        // steps, the time delta, the movement and the swing, so a probe can check a trail was
        // sampled this frame.
        r.Member("view", "sabertrail", "[on|off]", "lightsaber motion trails for the session; off draws every blade as a still one (the static strips or Round's capsule alone), for A/B checks; prints the state, the trails live and the ones drawn this frame")
           .Arg("on|off", "the state", "prints it")
           .Answers("`sabertrail: on|off trails=N drawn=M (NODE: steps K delta MS move M swing DEG samples S; ...)`")
           .Cites("research/lightsabers.md 4.4, 5 \"Motion trail\", 6.8")
           .NoWorld();
        // K averages the glow profile between x·(1 − K) and x·(1 + K) from the axis, so K 0.25
        // spans 0.75x to 1.25x. `crisp` corresponds to K 0 and `soft` is the default. Values above
        // 0.25 fall outside the stated range.
        r.Member("view", "saberglow", "[soft|crisp|K]", "the Round lightsaber blade's glow outline for the session (A/B checks): soft eases each glow layer's tail out (the default), crisp draws the earlier outline that ended on a visible line, K a softness from 0 (crisp) to 0.25 for tuning")
           .Arg("soft|crisp|K", "the outline, or the softness: the profile averaged over x·(1 ± K) from the axis", "prints it")
           .Answers("`saberglow: soft|crisp (K)`")
           .Cites("research/lightsabers.md 5 \"Round blade\" (The glow's soft edge)")
           .NoWorld();
        // Without an argument the readout toggles. It draws whether or not a panel is open, so it
        // can cover UI in screenshots taken while it is on.
        r.Member("view", "fps", "[on|off]", "a frame rate and frame time readout in the top right corner, panel or not")
           .Arg("on|off", "the state", "toggles")
           .Answers("`fps: on|off`")
           .Cites("scenarios/README.md")
           .NoWorld();
        // Only visibility changes: the HUD and combat text keep updating while hidden, so turning
        // them back on shows the current state rather than a frozen one.
        r.Member("view", "hud", "[on|off]", "the HUD and the floating combat text out of sight for the session (clean screenshots); everything behind them keeps running")
           .Arg("on|off", "the state", "toggles")
           .Answers("`hud: on|off`")
           .Cites("scenarios/README.md")
           .NoWorld();
        // The wireframe copies are made only for meshes built after the first wireframe request.
        // The first use in a session shows earlier meshes incompletely until the module is
        // reloaded. `off` is accepted as `normal`.
        r.Member("view", "draw", "[normal|wireframe|overdraw|unshaded|lighting]", "the viewport's debug draw mode; wireframe needs wireframe copies of the meshes, made only for meshes built after its first use (reload the module)")
           .Arg("MODE", "normal (or off), wireframe, overdraw, unshaded or lighting", "prints the mode")
           .Answers("`draw: MODE`")
           .Cites("scenarios/README.md")
           .NoWorld();
        // Toggles without an argument. It has no `NoWorld` call, as does the group of VIS members
        // that follows.
        r.Member("view", "walkmesh", "[on|off]", "the walkmesh overlay (F1)")
           .Arg("on|off", "the state", "toggles")
           .Answers("`walkmesh: on|off`")
           .Cites("research/pathfinding.md");
        // The first argument picks the action, and the second is read only after `room` or
        // `camera`. `room` with no name unpins. `camera` with no value describes, so the same word
        // both switches and reports depending on what follows.
        r.Member("view", "vis", "[on|off|objects|room [NAME]|camera [on|off]]", "VIS room culling switched or described: off draws every room, objects lists each object's filing, room NAME pins the current room (no NAME: the environment's room again), camera on|off draws the render camera's room's VIS set with the current room's or not (Pelbenia's fix for lists authored for 4:3, on by default)")
           .Arg("on|off|objects|room|camera", "what to do", "describes the culling")
           .Arg("NAME|on|off", "after room: the room to pin; after camera: the camera room's set", "room: unpins; camera: describes")
           .Answers("the culling's description (`vis on|off: room NAME, camera room NAME (drawn|off), N of M rooms and N of M objects drawn`), the objects' filing, or `pinned room NAME|none`")
           .Cites("research/ui.md 8e");
        // The current room follows the dialogue camera during a conversation shot, not the leader.
        // Lighting and the audio environment read this room too, so it is the value to check when
        // either looks wrong in a cutscene.
        r.Member("view", "visroom", "", "VIS culling's current room (the leader's, or the dialogue camera's in a conversation shot; the one lighting and the audio environment read), or none")
           .Reads(_ => "none")
           .Cites("research/ui.md 8e");
        // The render camera's room is what VIS culling last found for the camera. Its VIS set is
        // drawn alongside the current room's unless `view.vis camera off` was given.
        r.Member("view", "viscameraroom", "", "the render camera's room as VIS culling last found it (its VIS set is drawn too unless `view.vis camera off`), or none")
           .Reads(_ => "none")
           .Cites("research/ui.md 8e");
        // Room names are space-separated in layout order, so `~ NAME` matches a room anywhere in
        // the list. `all` means culling is not narrowing anything: no current room, no VIS file,
        // or culling off.
        r.Member("view", "visrooms", "", "the rooms VIS culling draws, in layout order separated by spaces, or `all` (no current room, no VIS file or culling off); `wait view.visrooms ~ NAME`")
           .Reads(_ => "all")
           .Cites("research/ui.md 8e");
        // Setting the option behaves as the Graphics screen's box does. The answer then reports
        // what was built in the area, or the fixed text when the area has none.
        r.Member("view", "grass", "[on|off]", "the Grass option set (as the Graphics screen's box does) and what is built")
           .Arg("on|off", "the option", "prints only")
           .Answers("the grass built in the area, or `no grass in this area`")
           .Cites("research/grass.md");
        // The first argument names the part (quality, style, suncasters, heldcasters or finemap)
        // and the second its value. Without arguments it prints the state. `style` maps onto
        // quality: `pelbenia` to High, and `original` to Medium, or to Low when the quality is
        // already Low. The three High switches are on by default.
        r.Member("view", "shadows", "[quality high|medium|low|off | style original|pelbenia | suncasters on|off | heldcasters on|off | finemap on|off]", "the dynamic shadow: the Shadows quality, the held shadow light and its weight, the Godot light drawing it and the casters switched on; quality sets the Shadows quality for the session (High = Medium with better casters: creatures' drawn meshes, held items the original lets cast nothing (a saber's hilt, a blaster) and large placeables in the sun; Medium and Low the original's with and without Soft Shadows), applied live, until the menu next changes it (checks; research/shadows.md \"The Shadows quality setting\"); style is its old alias (pelbenia = High, original = Medium, or Low from Low); suncasters and heldcasters switch High's sun casters and held item casters for A/B, finemap High's fine sun map (8192² in four splits against Medium's 4096² in two: research/shadows.md \"The sun's map under High\") (on by default)")
           .Arg("PART", "quality, style, suncasters, heldcasters or finemap", "prints the state")
           .Arg("VALUE", "a level, original|pelbenia or on|off")
           .Answers("`LEVEL (QUALITY): LIGHT wW RR at POS; strength S, disc D; objects on its term (row N)|off; omni|directional|not drawn; casters N of M models on; sun casters on|off: N of M on`, or `LEVEL (QUALITY): none`")
           .Cites("research/shadows.md 7; research/shadows.md (The Shadows quality setting); research/shadows.md (Held items cast under High)");
        // The reader's constant is `Off (Off)`, the level and filter in one string. Probes match
        // with `~ ^High` so the filter in parentheses does not matter.
        r.Member("view", "shadowlevel", "", "check tooling: the Shadows quality drawn now and its filter, `High (Soft)` (research/shadows.md \"The Shadows quality setting\"): `wait view.shadowlevel ~ ^High`")
           .Reads(_ => "Off (Off)")
           .Cites("research/shadows.md (The Shadows quality setting)")
           .NoWorld();
        // Under any level but High, and indoors or out of range, this reads 0. `> 0` therefore
        // asserts both that High is active and that a qualifying placeable is in reach.
        r.Member("view", "suncasters", "", "check tooling: how many models' sun casters are switched on (Shadows High: large placeables with no shadow mesh casting from the sun; 0 under Medium, Low and Off, indoors or out of reach): `wait view.suncasters > 0`")
           .Reads(_ => "0")
           .Cites("research/shadows.md (Placeables cast from the sun under High)")
           .NoWorld();
        // Counts bodies and heads casting from their drawn meshes. It reads 0 below High, and
        // complements `view.headproxies`, which counts the proxy casters under Medium and Low.
        r.Member("view", "headdrawn", "", "check tooling: how many creature models (bodies and heads) cast now from their drawn meshes (Shadows High; 0 under Medium and Low): `wait view.headdrawn > 0`")
           .Reads(_ => "0")
           .Cites("research/shadows.md (Real-mesh casters under High)")
           .NoWorld();
        // Under High this should read 0, since drawn meshes replace the proxies. Creatures that
        // fall back to proxies at every level are counted separately by `view.headfallback`.
        r.Member("view", "headproxies", "", "check tooling: how many creature models (bodies and heads) cast now from their *_g shadow proxies (Medium and Low; 0 under High, where their drawn meshes cast): `wait view.headproxies = 0`")
           .Reads(_ => "0")
           .Cites("research/shadows.md (Real-mesh casters under High)")
           .NoWorld();
        // A model falls back to its proxies at every level only when none of its drawn meshes may
        // cast because all are blended. Punch-through meshes still cast, so party and player heads
        // are expected to read 0.
        r.Member("view", "headfallback", "", "check tooling: how many creature models (bodies and heads) cast now from their *_g shadow proxies under every level because none of their drawn meshes may cast (all blended); 0 for the party and player heads since punch-through meshes cast (research/shadows.md \"Cut-out meshes\"): `wait view.headfallback = 0`")
           .Reads(_ => "0")
           .Cites("research/shadows.md (Cut-out meshes)")
           .NoWorld();
        // `8192x4` is High's fine map: 8192² in four splits. `4096x2` covers Medium, Low, and High
        // with `view.shadows finemap off`. The reader's constant is the latter.
        r.Member("view", "sunmap", "", "check tooling: the sun's shadow map drawn now, `8192x4` (Shadows High's fine map: 8192² in four splits) or `4096x2` (Medium's, Low's, High with `view.shadows finemap off`): `wait view.sunmap = 8192x4`")
           .Reads(_ => "4096x2")
           .Cites("research/shadows.md (The sun's map under High)")
           .NoWorld();
        // Counts hand items such as hilts and blasters made to cast under High. It reads 0 at
        // every other level, and also under High with `view.shadows heldcasters off`.
        r.Member("view", "heldcasters", "", "check tooling: how many held item meshes (a lightsaber's hilt, a blaster: hand items whose model casts nothing in the original) cast now (Shadows High; 0 under Medium, Low and Off): `wait view.heldcasters > 0`")
           .Reads(_ => "0")
           .Cites("research/shadows.md (Held items cast under High)")
           .NoWorld();
        // The count runs from the last `view.pipelinemark`, or from launch. A probe sets the mark
        // just before the action it measures, so pipelines built during the load are excluded.
        r.Member("view", "drawpipelines", "", "check tooling: the render pipelines Godot built at draw time (the frame that draws them waits for them) since the last `view.pipelinemark`, or since launch: 0 over a first Force cast after the load's pipeline warm-up, `wait view.drawpipelines = 0 timeout 0`")
           .Reads(_ => "0")
           .Cites("research/ui.md 14.5 (Pipeline warm-up)")
           .NoWorld();
        // Sets the baseline `view.drawpipelines` counts from. Its own answer is the count since
        // launch, not since any earlier mark.
        r.Member("view", "pipelinemark", "", "check tooling: `view.drawpipelines` counts from now")
           .Answers("`draw pipelines N` (the count since launch)")
           .Cites("research/ui.md 14.5 (Pipeline warm-up)")
           .NoWorld();
        // The file is appended to, and its existing lines are read first, so combinations already
        // listed are not added again. A bare call or `off` stops recording. Frames that build
        // pipelines at draw time with no new combination are logged as unexplained.
        r.Member("view", "pipelinerecord", "[PATH|off]", "check tooling: records each render pipeline combination (shader, vertex format, view, sample count, pass) the first time it is drawn, appended to a seed list file (as `PELBENIA_PIPELINE_RECORD=PATH` from launch); `off` or nothing stops it; frames that build pipelines at draw time with no new combination are logged `pipeline record: unexplained`")
           .Arg("PATH", "the seed list file (appended; its lines are read first)", "none: stop")
           .Answers("the recorder's counts (`frames=N combinations=N lines=N added=N draw_builds=N unexplained_frames=N ...`) or `pipeline record: off`")
           .Cites("research/ui.md 14.5 (Pipeline keys and the recorder)")
           .NoWorld();
        // `finish` runs the rest of the queue pass immediately, as a load does. Without it the
        // command only reports the state and the journal's counts.
        r.Member("view", "pipelinequeue", "[finish]", "check tooling: the content-independent pipeline queue's state (stand-ins made, phase, main-thread time, the last pass's summary) and its journal's counts; `finish` makes what is left now, as a load does")
           .Arg("finish", "finish the pass now", "none: the state")
           .Answers("`pipeline queue running: ...` or `pipeline queue done: ...`, then the journal's `journal N keys (N added, N frames keyed)`")
           .Cites("research/ui.md 14.5 (The pipeline queue)")
           .NoWorld();
        // Reads 1 once the session's pipeline queue pass is done, or when its stamp is already
        // held. A probe waits on this before measuring draw-time pipeline builds.
        r.Member("view", "pipelinequeued", "", "check tooling: 1 once the session's pipeline queue pass is done (or its stamp held), else 0: `wait view.pipelinequeued = 1`")
           .Reads(_ => "0")
           .Cites("research/ui.md 14.5 (The pipeline queue)")
           .NoWorld();
        // The check posts a no-op task and reads 1 if it runs within 2 s. A reading of 0 therefore
        // shows only after at least that delay, which a probe's timeout must allow.
        r.Member("view", "lowpriority", "", "check tooling: 1 when Godot's worker pool still starts low-priority tasks (a no-op posted now runs within 2 s), 0 when they are stalled: `wait view.lowpriority = 1`")
           .Reads(_ => "1")
           .Cites("research/ui.md 14.5 (The hand-off and Godot's low-priority slots)")
           .NoWorld();
        // Reads back the same counts `view.pipelinerecord` answers, or `off`. A probe can assert
        // on them without changing the recorder's state.
        r.Member("view", "pipelinerecorded", "", "check tooling: the pipeline recorder's counts (`view.pipelinerecord`), or `off`")
           .Reads(_ => "off")
           .Cites("research/ui.md 14.5 (Pipeline keys and the recorder)")
           .NoWorld();
        // Registered with a description and `NoWorld` only: no `Answers`, `Cites` or `Reads`. Each
        // caster is one `ROOT/MODEL:MESH:LEVELS:TRIANGLES; ` entry, and the name of the caster
        // mesh shows which path it comes from.
        r.Member("view", "casterlist", "", "check tooling: every shadow caster mesh on now, `ROOT/MODEL:MESH:LEVELS:TRIANGLES; ` (MODEL the body, head or item it is built in; `shadow_drawn` High's drawn caster, `shadow` the proxies, the fallback's name when a model falls back to its proxies under High)")
           .NoWorld();
        // The described answer is five counters. `fallback` is the same figure as
        // `view.headfallback`, and `triangles` sums every caster on, since the shadow pass draws
        // them all. The reader's constant is `none`.
        r.Member("view", "castertris", "", "check tooling: the shadow casters on now: drawn-mesh and proxy creature casters and the triangles of every caster on (the shadow pass draws them): `drawn=N proxies=N fallback=N held=N triangles=N` (fallback: `view.headfallback`)")
           .Reads(_ => "none")
           .Cites("research/shadows.md (Real-mesh casters under High)")
           .NoWorld();
        // With one rectangle it reports the mean luma in 0-255. With two it reports the first mean
        // divided by the second. For example, a shadow at 60 beside floor at 120 gives 0.5, which
        // passes `view.luma < 0.8`. Coordinates are window pixels, so the same rectangle covers
        // different scenery at another window size.
        r.Member("view", "lumasample", "X Y W H [X2 Y2 W2 H2]", "check tooling: the last drawn frame's mean luma (0-255) over a window-pixel rectangle, or with a second rectangle the first's mean over the second's (a shadow against the lit floor beside it); `view.luma` reads it back for a probe's assertion")
           .Answers("`luma V` or `luma A / B = RATIO`")
           .Cites("docs/control-channel.md")
           .NoWorld();
        // Holds only the last `view.lumasample` result, and reads 0 before any. A probe must run
        // the sample before each assertion, or it compares against a stale value.
        r.Member("view", "luma", "", "check tooling: the last `view.lumasample`'s value (a mean luma, or a ratio with two rectangles; 0 before any): `wait view.luma < 0.8 timeout 0`")
           .Reads(_ => "0")
           .Cites("docs/control-channel.md")
           .NoWorld();
        // `on` darkens the shadow light's whole term by the walls' disc factor, and also applies
        // it to the band's reference, so the band cannot lift a shadowed surface back up. `share`
        // darkens only the 0.25 share of baked light. In the debug views, red shows the walls'
        // darkening weight and green shows 4× what the shadow term can remove. `full` and
        // `fulldebug` are accepted as `on` and `debug`.
        r.Member("view", "objectshadow", "[on|off|share|debug|sharedebug]", "whether doors and placeables on the light field (view.objectshading pelbenia) receive the dynamic shadow, for the session and applied live, for A/B checks (no setting: on is the engine's): on darkens the shadow light's whole term in their drawn light by the walls' disc factor (the user, 2026-11-10: unified-lighting-plan.md 13.6, 15), with the same factor in the band's reference so the band never pushes a shadow back up, never the field (their lightmaps already carry the baked shadows), so a creature's shadow crosses a door about as it crosses the wall beside it; share (the stage-4 rule, an A/B) darkens only the share an area's baked light adds to them (0.25: the field carries the rest of it), a faint shadow; off draws them unshadowed; debug (sharedebug: with share) draws each receiving mesh as its shadow terms (red: the walls' darkening weight there, the disc falloff × the shadow map; green: 4 × what the shadow light's term can take from its colour, 0 where the mesh doesn't hold that light); creatures never receive; full and fulldebug are on and debug; prints the state")
           .Arg("STATE", "on, off, share, debug or sharedebug", "prints only")
           .Answers("`object shadow on|off|share|debug|sharedebug`; as a property the state (`wait view.objectshadow = on`)")
           .Reads(_ => "on")
           .Cites("unified-lighting-plan.md 13.6, 15; research/shadows.md 7");
    }
}
