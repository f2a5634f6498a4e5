/*
 * Registers the console's "view" and "minigame" command groups and the turret aiming routine that
 * "minigame aim" runs. The handlers are mostly alike: with no argument a member only prints its
 * current state, and with an argument it validates the value, writes it, then prints it. Bad input
 * throws c.Usage() before anything is written. Most view settings live on world.Data.Options,
 * while the weather haze, the weather drawing switch, the effect loop range and the obstacle
 * switch are static state that holds whatever world is loaded. Aim turns a target into turret
 * pitch and yaw, either directly or through a few passes that allow for the barrels' offset from
 * the pivot.
 */
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// Part of the built-in console: the "view" and "minigame" command tables.
/// </summary>
public static partial class WorldConsole
{
    // The "view" root and its members.
    private static void View(ConsoleRegistry r)
    {
        // The view's switches: each presentation change for the session.
        r.Root("view", "rendering and presentation switches for the session (the game adds its own)", "");

        // Speed blur effects: set for the session, printed with Force Speed's blur.
        r.Member("view", "speedblur", "[off|original|pelbenia]",
                "Speed Blur Effects ([Graphics Options] ForceSpeed) for the session (A/B checks in one run; the options screen saves it); prints it and Force Speed's blur")
            .Arg("MODE", "off, original or pelbenia (enhanced, its old name, too)", "prints only")
            .Answers("`speed blur MODE; force speed on, ratio R|off`")
            .Cites("feature-ideas.md (Speed Blur Effects, speed blur)")
            .Runs(c =>
            {
                GameWorld world = c.World;
                // With no argument the member skips the write and only prints the current mode and
                // Force Speed's state.
                if (c.Has(0))
                {
                    // The word "enhanced" is mapped to the enum name "Pelbenia" before parsing, so
                    // either spelling selects that mode. Enum.IsDefined is still needed because
                    // Enum.TryParse also accepts numeric strings such as "7", which name no
                    // member.
                    if (!Enum.TryParse(c.Arg(0).Equals("enhanced", StringComparison.OrdinalIgnoreCase) ? "Pelbenia" : c.Arg(0), true, out SpeedBlurMode mode) || !Enum.IsDefined(mode))
                    {
                        // The usage error is thrown, not returned, so the saved option stays as it
                        // was when the word is not recognised.
                        throw c.Usage();
                    }
                    // This mode is stored with the Graphics options, not with the Pelbenia ones
                    // that the other view switches use.
                    world.Data.Options.Graphics.ForceSpeed = mode;
                }
                // ForceSpeedBlur reports whether the blur is active right now and gives its ratio
                // through the out parameter. The ratio is printed only when the blur is active, so
                // an inactive blur shows as "off" whatever the ratio holds.
                bool active = world.ForceSpeedBlur(out float ratio);
                // Invariant formatting keeps the decimal point a '.' in any locale; "0.###" prints
                // 0.12345 as "0.123" and 1 as "1".
                return string.Create(Inv, $"speed blur {world.Data.Options.Graphics.ForceSpeed}; force speed {(active ? $"on, ratio {ratio:0.###}" : "off")}");
            });

        // Restarts the profiler's STEADY summary from the next frame.
        r.Member("view", "profilesteady", "",
                "check tooling: PELBENIA_PROFILE's STEADY summary at exit counts from the next frame (a measured view after its set-up: a load, a routed conversation); nothing without PELBENIA_PROFILE")
            .Answers("`profile steady from now` or `profile off`")
            .Cites("command-line.md (PELBENIA_PROFILE)")
            .Runs(_ =>
            {
                // The restart is called even when profiling is off; only the reply tells the two
                // cases apart.
                Profiler.RestartSteady();
                return Profiler.Enabled ? "profile steady from now" : "profile off";
            });

        // The STEADY window's summary so far.
        r.Member("view", "profilewindow", "",
                "check tooling: the STEADY window so far (from the run's 300th frame or the last view.profilesteady) on one line: its frames and the median and p95 of the frame time and of each profiler series (render gpu ms, render cpu ms, draws), so one launch measures several views (view.profilesteady, a wait, view.profilewindow); nothing without PELBENIA_PROFILE")
            .Answers("`window frames=N frame_median=MS frame_p95=MS render_gpu_ms_median=MS ...` or `profile off`")
            .Cites("command-line.md (PELBENIA_PROFILE)")
            .Runs(_ => Profiler.WindowReport());

        // Canopy Glass.
        r.Member("view", "canopyglass", "[off|original|enhanced]",
                "[Pelbenia] Canopy Glass for the session, applied live")
            .Arg("MODE", "off, original or enhanced", "prints only")
            .Answers("`canopy glass MODE`")
            .Cites("feature-ideas.md (canopy glass)")
            .Runs(c =>
            {
                GameWorld world = c.World;
                if (c.Has(0))
                {
                    // This uses the same two-step check as speedblur but has no "enhanced" alias,
                    // because "enhanced" is already one of this enum's names.
                    if (!Enum.TryParse(c.Arg(0), true, out CanopyGlassMode mode) || !Enum.IsDefined(mode))
                    {
                        throw c.Usage();
                    }
                    // The value is written at once; the help text says the change applies live,
                    // with no area reload.
                    world.Data.Options.Pelbenia.CanopyGlass = mode;
                }
                return $"canopy glass {world.Data.Options.Pelbenia.CanopyGlass}";
            });

        // Better Water.
        r.Member("view", "water", "[original|enhanced]",
                "[Pelbenia] Water for the session, from the next area load (module.warp the module again for an A/B check)")
            .Arg("MODE", "original or enhanced", "prints only")
            .Answers("`water MODE`")
            .Cites("feature-ideas.md (better water)")
            .Runs(c =>
            {
                GameWorld world = c.World;
                if (c.Has(0))
                {
                    // An unknown word or a bare number fails here and throws usage, leaving the
                    // water mode unchanged.
                    if (!Enum.TryParse(c.Arg(0), true, out WaterMode mode) || !Enum.IsDefined(mode))
                    {
                        throw c.Usage();
                    }
                    // Only the option is written here; the help text says it takes effect from the
                    // next area load.
                    world.Data.Options.Pelbenia.Water = mode;
                }
                return $"water {world.Data.Options.Pelbenia.Water}";
            });

        // Weather: the mode, the drawing hidden or shown, and the haze's strength and pass.
        r.Member("view", "weather", "[original|enhanced|off|on|haze [STRENGTH|reset|off|on]]",
                "[Pelbenia] Weather for the session, applied live (A/B checks in one run; the options screen saves it): rain and snow in the original's 10 m column round the camera, or on out into the distance with a haze; off and on hide and show the drawing (check tooling: a cost measurement's baseline; the simulation runs on); haze sets Enhanced's distant haze for the session (2 the default, 0 none, 1 lighter, 3-4 stronger: tries values live); haze off and haze on hide and show the haze pass alone (check tooling: splits Enhanced's cost between the flakes and the haze, weather.md \"Cost\")")
            .Arg("MODE", "original, enhanced, off or on", "prints only")
            .Arg("haze STRENGTH", "the haze's strength, 0 or more (the optical depth times it, the cover 1 - (1 - cover)^STRENGTH)", "prints it")
            .Arg("haze reset", "back to the default strength (2)", null)
            .Arg("haze off|on", "check tooling: the haze pass hidden or drawn (drawn at start)", null)
            .Answers("`weather MODE` (` (hidden)` after off); `weather haze S` (` (pass hidden)` after haze off)")
            .Cites("weather.md \"The weather renderer\", \"The haze\"; feature-ideas.md (Weather: Enhanced)")
            .Runs(c =>
            {
                GameWorld world = c.World;
                // haze: the haze's strength, its pass hidden or not.
                if (c.Has(0) && c.Arg(0).Equals("haze", StringComparison.OrdinalIgnoreCase))
                {
                    // "weather haze" with no second word changes nothing and only prints the
                    // strength and the pass state.
                    if (c.Has(1))
                    {
                        if (c.Arg(1).Equals("reset", StringComparison.OrdinalIgnoreCase))
                        {
                            // Reset writes 2, the same default named in the usage text.
                            WeatherHaze.Strength = 2f;
                        }
                        else if (c.Arg(1).Equals("off", StringComparison.OrdinalIgnoreCase) || c.Arg(1).Equals("on", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only "off" sets PassHidden; "on" clears it, so the pass is drawn
                            // again.
                            WeatherHaze.PassHidden = c.Arg(1).Equals("off", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (float.TryParse(c.Arg(1), System.Globalization.NumberStyles.Float, Inv, out float strength) && strength >= 0f && float.IsFinite(strength))
                        {
                            // This is reached only after TryParse succeeds with a value >= 0 that
                            // is finite. NaN fails the >= test and infinity fails IsFinite, so
                            // "1.5" is stored while "-1" and "inf" throw usage.
                            WeatherHaze.Strength = strength;
                        }
                        else
                        {
                            throw c.Usage();
                        }
                    }
                    // "0.###" prints 2 as "2" and 1.25 as "1.25". The suffix shows a hidden pass
                    // even when the strength was just changed.
                    return $"weather haze {WeatherHaze.Strength.ToString("0.###", Inv)}{(WeatherHaze.PassHidden ? " (pass hidden)" : "")}";
                }
                if (c.Has(0))
                {
                    // The argument is lower-cased once, so "OFF" and "On" match the string tests
                    // below.
                    string mode = c.Arg(0).ToLowerInvariant();
                    // "off" and "on" are handled before the enum parse. They only toggle the
                    // drawing and never touch the stored weather mode.
                    if (mode is "off" or "on")
                    {
                        // Hides or shows the weather's drawing; the simulation runs on.
                        WeatherParticles.Hidden = mode == "off";
                    }
                    else
                    {
                        // The same TryParse and IsDefined pair as the other switches rejects
                        // numeric strings that name no WeatherMode member.
                        if (!Enum.TryParse(mode, true, out WeatherMode modeValue) || !Enum.IsDefined(modeValue))
                        {
                            throw c.Usage();
                        }
                        world.Data.Options.Pelbenia.Weather = modeValue;
                    }
                }
                // The " (hidden)" suffix comes from the static drawing switch, so it still shows
                // after a module load and on a plain query.
                return $"weather {world.Data.Options.Pelbenia.Weather}{(WeatherParticles.Hidden ? " (hidden)" : "")}";
            });

        // The range of the visual effects' duration loops: full volume within the first distance, silent beyond the second.
        r.Member("view", "effectlooprange", "[FULL SILENT|reset]",
                "the range of visual effects' SoundDuration loops for the session (Pelbenia's own short range, not the sound group's 25/40 m): full volume within FULL metres, x FULL/d beyond, silent beyond SILENT; playing loops follow at once (one-shot effect sounds and beams' loops keep their group's range)")
            .Arg("FULL", "metres of full volume (> 0)", "prints only")
            .Arg("SILENT", "metres beyond which it is silent (>= FULL)", null)
            .Arg("reset", "back to the defaults (2 and 10 m)", null)
            .Answers("`effect loop range: full=Fm silent=Sm`")
            .Cites("feature-ideas.md (Short range for effect duration loops); research/effects.md 9.7b")
            .NoWorld()
            .Runs(c =>
            {
                // This member reads no c.World; it only touches EffectLoopRange's static state.
                // "reset" puts back its defaults, which the help text gives as 2 and 10 m.
                if (c.Has(0) && c.Arg(0).Equals("reset", StringComparison.OrdinalIgnoreCase))
                {
                    EffectLoopRange.Reset();
                }
                else if (c.Has(0))
                {
                    // Both numbers are required, so a single number throws usage. The rules are
                    // full > 0, silent >= full and silent finite, and because full <= silent, full
                    // is finite too. A NaN for full fails the > 0 test. "2 10" is accepted; "10 2"
                    // and "0 5" are not.
                    if (c.Has(1) && float.TryParse(c.Arg(0), System.Globalization.NumberStyles.Float, Inv, out float full)
                        && float.TryParse(c.Arg(1), System.Globalization.NumberStyles.Float, Inv, out float silent) && full > 0f && silent >= full && float.IsFinite(silent))
                    {
                        EffectLoopRange.Set(full, silent);
                    }
                    else
                    {
                        throw c.Usage();
                    }
                }
                // "0.##" prints 2 as "2" and 2.5 as "2.5"; the reply always shows the current
                // pair, whether it was just set, reset or only queried.
                return $"effect loop range: full={EffectLoopRange.FullVolumeDistance.ToString("0.##", Inv)}m silent={EffectLoopRange.SilentDistance.ToString("0.##", Inv)}m";
            });

        // Lightsaber Blades: the four crossed planes or the round blade.
        r.Member("view", "saberblades", "[original|round]",
                "[Pelbenia] Lightsaber Blades for the session, applied live (A/B checks in one run; the options screen saves it)")
            .Arg("MODE", "original (the four crossed planes) or round", "prints only")
            .Answers("`saber blades MODE`")
            .Cites("research/lightsabers.md 5 \"Round blade\"")
            .Runs(c =>
            {
                GameWorld world = c.World;
                if (c.Has(0))
                {
                    // The same two-step parse applies here: names are matched without case, and
                    // numbers that are not defined members are rejected.
                    if (!Enum.TryParse(c.Arg(0), true, out LightsaberBladeMode mode) || !Enum.IsDefined(mode))
                    {
                        throw c.Usage();
                    }
                    world.Data.Options.Pelbenia.LightsaberBlades = mode;
                }
                return $"saber blades {world.Data.Options.Pelbenia.LightsaberBlades}";
            });

        // The graphics options: frame buffer and anti-aliasing.
        r.Member("view", "framebuffer", "[on|off]",
                "[Graphics Options] Frame Buffer for the session (the frame-buffer glow and the effects that need it), applied live as the Graphics screen's box does (glow on/off pictures in one run; --framebuffer=0|1 on the command line overrides it)")
            .Arg("on|off", "the option", "prints only")
            .Answers("`frame buffer on|off`")
            .Cites("research/lighting.md (frame-buffer glow), research/options.md")
            .Runs(c =>
            {
                GraphicsSettings graphics = c.World.Data.Options.Graphics;
                if (c.Has(0))
                {
                    // The on/off word is parsed by the OnOff helper; the setting is written
                    // through the graphics options object read above.
                    graphics.FrameBuffer = OnOff(c, 0);
                }
                return $"frame buffer {(graphics.FrameBuffer ? "on" : "off")}";
            });
        r.Member("view", "antialiasing", "[0|2|4|8]",
                "[Graphics Options] Anti Aliasing (the root view's MSAA samples) for the session, applied live as the Graphics screen applies it (checks of a change in play: the pipeline warm-up draws everything again at once at the new sample count)")
            .Arg("SAMPLES", "0 (off), 2, 4 or 8", "prints only")
            .Answers("`anti-aliasing N`")
            .Cites("research/ui.md 14.5 \"Pipeline warm-up\", research/lighting.md (anti-aliasing)")
            .Runs(c =>
            {
                GraphicsSettings graphics = c.World.Data.Options.Graphics;
                if (c.Has(0))
                {
                    // The argument must parse as an invariant integer and appear in
                    // AntiAliasing.SupportedSamples. A number that parses but is not in that list
                    // throws usage the same way as text does.
                    if (!int.TryParse(c.Arg(0), System.Globalization.NumberStyles.Integer, Inv, out int samples) || !AntiAliasing.SupportedSamples.Contains(samples))
                    {
                        throw c.Usage();
                    }
                    graphics.AntiAliasing = samples;
                }
                // The sample count is formatted with the invariant culture, like the other numeric
                // replies.
                return string.Create(Inv, $"anti-aliasing {graphics.AntiAliasing}");
            });
    }

    // minigame: the running mini-game's own console — boost, kill, restart, auto-win, obstacle hits, damage and the turret's aim.
    private static void MiniGame(ConsoleRegistry r)
    {
        // "minigame": its members are cheats.
        r.Root("minigame", "the running mini-game (swoop race, turret)", "swoop-racing.md, turret-minigame.md").MembersCheat = true;

        // boost: a simulated accelerator-pad hit through the next frame's collision step.
        r.Member("minigame", "boost",
                "", "a simulated accelerator-pad hit through the next frame's collision step: the pad (the nearest live one the bike already missed, else the next ahead) counts as overlapping the bike, so the swoop's accelpad and the pad's own script run once as for a real pass (the pad dies and leaves the enemy list, 5.3); with the ~ panel open in a race B runs it; each boost logs minigame camera:/minigame bike: lines every frame for 1.5 s")
            .Answers("`boost: ...` (the pad taken), or `not in a mini-game`")
            .Cites("swoop-racing.md 10.4, probe k1/swoop-boost")
            .Runs(c =>
            {
                // ForceTriggerHit's own return string is the reply. Outside a mini-game the
                // world's MiniGame is null and nothing runs.
                MiniGameWorld? game = c.World.MiniGame;
                return game == null ? "not in a mini-game" : game.ForceTriggerHit();
            });

        // kill: enemy N, or every enemy, loses all its hit points.
        r.Member("minigame", "kill", "[N|all]",
                "enemy N of the enemy list, or every enemy, loses all its hit points through its OnDamage and OnDeath, as a kill (the turret's k_pebo_sthdeathN count the fighters down and the last sends the party on)")
            .Arg("N|all", "the enemy index, or all", "0")
            .Answers("`killed NAME, ...; N enemies left`")
            .Cites("turret-minigame.md 8.2")
            .Runs(c =>
            {
                MiniGameWorld? game = c.World.MiniGame;
                if (game == null)
                {
                    return "not in a mini-game";
                }
                // A copy of the enemies is taken so the loop below walks a fixed list while Damage
                // may change game.Enemies. The count printed at the end is read from the live list
                // after the kills.
                List<MiniEnemy> all = game.Enemies.ToList();
                bool every = c.Is(0, "all");
                // "all" and a missing argument both use index 0; otherwise the first argument is
                // read as an integer.
                int index = every || !c.Has(0) ? 0 : c.Int(0);
                // Skip plus Take(1) gives an empty list for an index past the end instead of
                // throwing. For example, index 5 with three enemies leads to "no such enemy".
                List<MiniEnemy> pick = every ? all : all.Skip(index).Take(1).ToList();
                if (pick.Count == 0)
                {
                    return "no such enemy";
                }
                foreach (MiniEnemy enemy in pick)
                {
                    // Damage takes a signed change, and a negative value removes hit points.
                    // Math.Max makes the change at least -1, so an enemy already at 0 still goes
                    // through OnDamage and OnDeath. An enemy at 300 gets -300.
                    game.Damage(enemy, -Math.Max(1, enemy.HitPoints));
                }
                return $"killed {string.Join(", ", pick.Select(e => e.Name))}; {game.Enemies.Count} enemies left";
            });

        // restart: the current module entered again, so the mini-game starts fresh.
        r.Member("minigame", "restart",
                "", "the cheat console's restartminigame: the current module entered again as a script's StartNewModule to it with no waypoint (loading screen, OnModLoad, the area load), so the race or the turret starts fresh; nothing outside a mini-game area")
            .Answers("`restarting MODULE`, or `not in a mini-game`")
            .Cites("minigame-framework.md 3.5, debug-shortcut.md 7.9")
            .Runs(c => CheatCommands.RestartMiniGame(c.World) ? "restarting " + c.World.ModuleName : "not in a mini-game");

        // win: while on, every turret fighter dies as soon as the game runs.
        r.Member("minigame", "win", "[on|off]",
                "while on (for the session, across module loads), every turret fighter dies as minigame.kill all kills it as soon as the game runs, so the turret game ends as a win through its own scripts (--console=0,minigame.win on covers a turret reached later); swoop races are not affected")
            .Arg("on|off", "the state", "prints it")
            .Answers("`mini-game auto-win on|off`")
            .Cites("turret-minigame.md")
            .Runs(c =>
            {
                GameWorld world = c.World;
                if (c.Has(0))
                {
                    // Only "on" and "off" are accepted, without case; any other word throws usage
                    // before the flag is touched.
                    bool on = c.Is(0, "on");
                    if (!on && !c.Is(0, "off"))
                    {
                        throw c.Usage();
                    }
                    // The flag lives on world.Data rather than on the mini-game object, which is
                    // what lets it outlast the mini-game that is running now.
                    world.Data.DebugMiniGameAutoWin = on;
                }
                return "mini-game auto-win " + (world.Data.DebugMiniGameAutoWin ? "on" : "off");
            });

        // obstacles: whether the swoop bike collides with the race's obstacles and bump enemies.
        r.Member("minigame", "obstacles", "[on|off]",
                "whether the swoop bike collides with the race's obstacles and bump enemies (TSL's mines and traffic swoops; the pads still trigger); off for the session lets a check race at full speed")
            .Arg("on|off", "the state", "prints it")
            .Answers("`mini-game obstacle hits on|off`")
            .Cites("swoop-racing.md 5, swoop-racing-tsl.md 5.2")
            .Runs(c =>
            {
                if (c.Has(0))
                {
                    bool on = c.Is(0, "on");
                    if (!on && !c.Is(0, "off"))
                    {
                        throw c.Usage();
                    }
                    // The switch is static on MiniGameWorld, so it can be set with no mini-game
                    // running, and it holds for the next race.
                    MiniGameWorld.DebugObstacleHits = on;
                }
                return "mini-game obstacle hits " + (MiniGameWorld.DebugObstacleHits ? "on" : "off");
            });

        // hit: the player or an enemy loses hit points, or goes to a given total, through its OnDamage.
        r.Member("minigame", "hit", "player|N AMOUNT|=HP",
                "the player or enemy N loses AMOUNT hit points, or goes to HP in one change, through its OnDamage (minigame.hit player =2240 puts the Hawk at Health03 with the alarm and the red light)")
            .Arg("player|N", "the player, or enemy N", null)
            .Arg("AMOUNT|=HP", "the damage, or =HP for the total to go to", null)
            .Answers("`NAME: N hit points`")
            .Cites("turret-minigame.md 8.1")
            .Runs(c =>
            {
                MiniGameWorld? game = c.World.MiniGame;
                if (game == null)
                {
                    return "not in a mini-game";
                }

                // ElementAtOrDefault returns null for an index past the end, which gives "no such
                // follower" rather than an exception.
                TrackFollower? target = c.Is(0, "player") ? game.Player : game.Enemies.ElementAtOrDefault(c.Int(0));
                if (target == null)
                {
                    return "no such follower";
                }
                // "=HP" is turned into the amount needed to reach that total. At 3000 hit points,
                // "=2240" gives 760, and Damage then receives -760. An HP above the current total
                // gives a negative amount, so the passed change is positive and raises the hit
                // points.
                int amount = c.Arg(1).StartsWith('=') ? target.HitPoints - int.Parse(c.Arg(1)[1..], Inv) : c.Int(1);
                game.Damage(target, -amount);
                // The reply reads HitPoints after Damage has run, so it shows whatever OnDamage
                // left.
                return $"{target.Name}: {target.HitPoints} hit points";
            });

        // aim: the turret aimed at an enemy, a tagged object, or given angles.
        r.Member("minigame", "aim", "[N|TAG[#N]] | PITCH YAW",
            "the turret aimed straight at enemy N (default the nearest), or at the nearest area object tagged TAG, or TAG#N the Nth live one in object order (TSL's 107PER targets: a creature 1.2 above its feet, a placeable 0.5 above its base, measured in the turret hook's frame), or at those angles in degrees (yaw 0 = the hook's +Y, counter-clockwise); pitch clamped to the tunnel")
            .Arg("N|TAG[#N]", "the enemy index, or an object tag (#N: the Nth live one)", "the nearest enemy")
            .Arg("PITCH YAW", "the angles, in degrees", null)
            .Answers("`aim at NAME (D units): pitch P yaw Y` or `aim: pitch P yaw Y`")
            .Cites("turret-minigame.md 4.4, turret-minigame-tsl.md 4.4")
            .Runs(Aim);
    }

    /// <summary>
    /// Handles three forms of "minigame aim". Two numbers are explicit angles, a non-integer first
    /// word is an object tag, and an integer or no argument picks an enemy. Each form ends by
    /// writing Offset as (pitch, 0, yaw) in degrees and clearing LateralVelocity.
    /// </summary>
    private static string Aim(ConsoleCall c)
    {
        MiniGameWorld? game = c.World.MiniGame;
        // Aiming needs a TSL-type mini-game whose player is a MiniPlayer; the pattern also binds
        // that player as turret for the rest of the method.
        if (game == null || game.Type != (int)MiniGameType.TSL || game.Player is not MiniPlayer turret)
        {
            return "not in the turret";
        }

        // Explicit angles: the pitch clamped to the tunnel, the yaw as given.
        if (c.Has(1))
        {
            // The pitch limits are the tunnel bounds shifted by Origin.X. With TunnelNeg.X -10,
            // Origin.X 5 and TunnelPos.X 30, the range is -5 to 35, so a request of 50 becomes 35.
            float clamped = Math.Clamp(c.Float(0), turret.TunnelNeg.X + turret.Origin.X, turret.TunnelPos.X + turret.Origin.X);
            // Only the pitch is clamped; the yaw is stored exactly as typed.
            turret.Offset = new Vector3(clamped, 0, c.Float(1));
            // The velocity is cleared together with the new offset, as in every branch of this
            // method that sets an aim.
            turret.LateralVelocity = Vector3.Zero;
            return $"aim: pitch {clamped.ToString("0.0", Inv)} yaw {turret.Offset.Z.ToString("0.0", Inv)}";
        }

        // An integer first argument falls through to the enemy branch below; anything else is
        // treated as a tag.
        if (c.Has(0) && !int.TryParse(c.Arg(0), System.Globalization.NumberStyles.Integer, Inv, out _))
        {
            // A tag, plain or tag#N (the Nth live one in object order): a creature aimed at 1.2 above its position, anything else 0.5 above.
            Vector3 pivotTag = turret.Position;
            string tag = c.Arg(0);
            int index = -1;
            // The last '#' splits off an ordinal only when it is not the first character and the
            // rest parses as an integer. "gun#2" gives tag "gun" and index 2, while "gun#x" and
            // "#2" stay whole tags.
            int hash = tag.LastIndexOf('#');
            if (hash > 0 && int.TryParse(tag[(hash + 1)..], System.Globalization.NumberStyles.Integer, Inv, out int ordinal))
            {
                index = ordinal;
                tag = tag[..hash];
            }

            // Destroyed objects are skipped and tags match without case; the order of
            // World.Objects decides which match counts as the Nth.
            List<GameObject> matches = c.World.Objects.Where(o => !o.Destroyed && o.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToList();
            // An ordinal past the end yields null. Without an ordinal the nearest match wins, and
            // squared distance gives the same order as distance without a square root.
            GameObject? chosen = index >= 0 ? matches.ElementAtOrDefault(index) : matches.MinBy(o => Vector3.DistanceSquared(o.Position, pivotTag));
            if (chosen == null)
            {
                return "no such object";
            }

            // The aim point is raised along world Z: 1.2 for a creature and 0.5 for anything else.
            Vector3 targetWorldTag = chosen.Position + new Vector3(0, 0, chosen is CreatureObject ? 1.2f : 0.5f);
            Matrix4x4 nodeTag = turret.HookWorld;
            // Zeroing the translation leaves only the hook's rotation part, so its inverse maps
            // world directions into the hook frame.
            nodeTag.M41 = nodeTag.M42 = nodeTag.M43 = 0;
            // A matrix that cannot be inverted ends the command with "no hook frame", with no aim
            // written.
            if (!Matrix4x4.Invert(nodeTag, out Matrix4x4 nodeInvTag))
            {
                return "no hook frame";
            }

            // This is the target seen from the pivot, expressed in the hook frame in which the
            // angles are solved.
            Vector3 targetRealTag = Vector3.TransformNormal(targetWorldTag - pivotTag, nodeInvTag);

            // The first gun bank's bullet hook, seen from the aim frame: the offset of the barrels from the pivot.
            Vector3 pivotOffsetTag = Vector3.Zero;
            // With no gun bank the barrel offset stays zero, and the aim runs straight from the
            // pivot.
            MiniGunBank? bankTag = turret.GunBanks.FirstOrDefault();
            if (bankTag != null)
            {
                nodeTag = turret.AimWorld;
                nodeTag.M41 = nodeTag.M42 = nodeTag.M43 = 0;
                // If the aim frame cannot be inverted, the offset also stays zero and the solve
                // goes on without it.
                if (Matrix4x4.Invert(nodeTag, out Matrix4x4 nodeAimInvTag))
                {
                    Matrix4x4 bankWorldTag = turret.GunWorld(bankTag, true);
                    MdlNode? hookTag = bankTag.BulletHook(0);
                    // The bullet hook's rest pose times the bank's world matrix gives the barrel
                    // position in the world; a bank with no hook falls back to the bank's own
                    // origin.
                    Vector3 hookWorldTag = hookTag != null ? (HookPose.RestWorld(hookTag) * bankWorldTag).Translation : bankWorldTag.Translation;
                    // The barrel position relative to the pivot is turned into the aim frame, so
                    // the guess angles below can rotate it.
                    pivotOffsetTag = Vector3.TransformNormal(hookWorldTag - pivotTag, nodeAimInvTag);
                }
            }

            float yawTag = 0, pitchTag = 0;
            // The barrels' position depends on the angles being solved. Each pass rotates the
            // offset by the last guess, takes it away from the target and solves again. The first
            // pass starts from 0 and 0, and the loop runs exactly four times with no test for
            // convergence.
            for (int pass = 0; pass < 4; pass++)
            {
                Vector3 parentTag = Vector3.TransformNormal(pivotOffsetTag, MiniPlayer.TurretRotation(new Vector3(pitchTag, 0, yawTag)));
                Vector3 trueTag = targetRealTag - parentTag;
                // FacingOf's result is converted to degrees by the 180/π factor, and negative
                // values are wrapped into 0 to 360, so -90 becomes 270.
                yawTag = GameGeometry.FacingOf(trueTag) * 180f / MathF.PI;
                if (yawTag < 0)
                {
                    yawTag += 360;
                }

                // Pitch is the elevation above the horizontal plane. For (3, 4, 5) the horizontal
                // length is 5, so the pitch is atan2(5, 5) = 45 degrees before the tunnel clamp.
                pitchTag = Math.Clamp(MathF.Atan2(trueTag.Z, MathF.Sqrt(trueTag.X * trueTag.X + trueTag.Y * trueTag.Y)) * 180f / MathF.PI,
                    turret.TunnelNeg.X + turret.Origin.X, turret.TunnelPos.X + turret.Origin.X);
            }

            turret.Offset = new Vector3(pitchTag, 0, yawTag);
            turret.LateralVelocity = Vector3.Zero;
            // The distance printed is the length of the target from the pivot before the barrel
            // correction.
            return $"aim at {chosen} ({targetRealTag.Length().ToString("0", Inv)} units): pitch {pitchTag.ToString("0.0", Inv)} yaw {yawTag.ToString("0.0", Inv)}";
        }

        if (game.Enemies.Count == 0)
        {
            return "no enemy";
        }

        // With an argument, an index past the end gives null; without one, the enemy nearest the
        // turret's position is chosen.
        MiniEnemy? enemy = c.Has(0) ? game.Enemies.ElementAtOrDefault(c.Int(0)) : game.Enemies.MinBy(e => Vector3.DistanceSquared(e.Position, turret.Position));
        if (enemy == null)
        {
            return "no such enemy";
        }

        Vector3 pivot = turret.Position;
        // This branch aims along the world-space direction from the pivot to the enemy's position,
        // with no hook frame, height lift or barrel correction.
        Vector3 d = enemy.Position - pivot;
        // The same wrap into 0 to 360 is used as in the tag branch.
        float yaw = GameGeometry.FacingOf(d) * 180f / MathF.PI;
        if (yaw < 0)
        {
            yaw += 360;
        }

        // An enemy at d = (0, 10, 0) gives pitch 0, and one at (0, 10, 10) gives 45 before the
        // clamp.
        float pitch = Math.Clamp(MathF.Atan2(d.Z, MathF.Sqrt(d.X * d.X + d.Y * d.Y)) * 180f / MathF.PI,
            turret.TunnelNeg.X + turret.Origin.X, turret.TunnelPos.X + turret.Origin.X);
        turret.Offset = new Vector3(pitch, 0, yaw);
        turret.LateralVelocity = Vector3.Zero;
        // The reply shows the distance in world units and the angles actually written, after the
        // clamp.
        return $"aim at {enemy.Name} ({d.Length().ToString("0", Inv)} units): pitch {pitch.ToString("0.0", Inv)} yaw {yaw.ToString("0.0", Inv)}";
    }
}
