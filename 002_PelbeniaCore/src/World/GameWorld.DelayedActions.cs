#nullable enable warnings
using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Common;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.ShadowwaypointText;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Data.Options;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using static Pelbenia.Core.World.ScriptBuiltins;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The player's pazaak game while one is being played, else null.</summary>
    public Pazaak.PazaakSession? Pazaak { get; private set; }

    /// <summary>True while the player sits at the pazaak table.</summary>
    public bool PazaakRunning => Pazaak != null;

    /// <summary>The table opened: the harness shows the game, the host shows it in its own way.</summary>
    public event Action<Pazaak.PazaakSession>? PazaakRequested;

    /// <summary>The game finished, or was dropped with the module.</summary>
    public event Action<Pazaak.PazaakSession>? PazaakEnded;

    /// <summary>The shuffle source. The harness pins it for a replay; null for the random one.</summary>
    public Func<int>? PazaakRandom { get; set; }

    /// <summary>
    /// StartPazaakGame at one deck. Any raise or lower card throws the game with the raising
    /// opponent as its loser (968796 Opponent, 968808 Crezar); a dealer reading a deck with none in
    /// it sits idle, and 968859's zhell gets a deck without them. <paramref name="endScript"/> runs
    /// on the selected event's cloned locals once the game finishes (TO_977539).
    /// </summary>
    public bool PlayPazaak(int deck, string endScript, int maxWager, bool tutorial = false, uint opponent = ObjectIdFlags.ObjectInvalid)
    {
        // Only one table at a time. A second request returns false and leaves the running game
        // untouched.
        if (Pazaak != null)
        {
            if (Trace) Log($"[trace] PlayPazaak({deck}, \"{endScript}\", {maxWager}) dropped: a game is running");
            return false;
        }
        // The leader's gold caps the wager (978007). ogpifsank's opponent owes 1000 and it takes
        // whatever he has; he carries none, so they walk away even.
        int wager = maxWager;
        // Only a positive maximum with a leader is capped: a maximum of 500 with 120 gold wagers
        // 120. A negative maximum reaches the session as 0 through the Math.Max below.
        if (maxWager > 0 && Leader is { } leader) wager = Math.Min(maxWager, GoldOf(leader));
        // Cleared when the game starts, so LastPazaakResult reads what the dialog measures (978183).
        Campaign.LastPazaakResult = 0;
        // A null script name becomes empty, which EndPazaak treats as no end script.
        _pazaakEndScript = endScript ?? "";
        var session = new Pazaak.PazaakSession(deck, Math.Max(0, wager), tutorial, opponent,
            Data.TryGet2DA("pazaakdecks"), Party,
            PazaakRandom ?? (() => Random.Next(RuleHookInstructionLimit)),
            (win, w) => EndPazaak(win, w), ObjectIdFlags.ObjectInvalid, Data.Install.Game, Data.Features.PazaakTslRules);
        // StartPazaakGame reads GetPartyLeader at call time, so a leader changed at the table names
        // the new one; Open already took its deal under the old, so the leader's first turn is the
        // named creature's either way (sp_opendlgtfpcheck).
        session.PlayerCreatureAtTable = s => s.PlayerCreature = Leader?.Id ?? ObjectIdFlags.ObjectInvalid;
        // Assigned before Open, so if Open ends the game at once, EndPazaak still finds the
        // session and raises PazaakEnded.
        Pazaak = session;
        if (Trace) Log($"[trace] PlayPazaak({deck}, \"{endScript}\", {maxWager}, {tutorial}) wager {wager}, opponent deck {string.Join(' ', session.Game.OpponentDeck)}");
        session.Open();
        PazaakRequested?.Invoke(session);
        return true;
    }

    /// <summary>
    /// One game's result, from the player's side (TO_976423/TO_976614). A win pays the wager from
    /// the opponent; a loss takes it, capped at what the leader holds.
    /// </summary>
    private void EndPazaak(bool playerWon, int wager)
    {
        // The session is kept before the property is cleared so PazaakEnded can still be given it.
        // The property is cleared before the end script runs, so that script may start another
        // game.
        var session = Pazaak;
        Campaign.LastPazaakResult = playerWon ? 1 : 0;  // 978183
        Pazaak = null;
        if (Leader is { } leader && wager > 0)
        {
            int before = GoldOf(leader);
            // A win adds the full wager. A loss stops at zero: 50 gold and a 200 wager leave 0,
            // and the notification reports -50.
            int after = playerWon ? before + wager : Math.Max(before - wager, 0);
            if (after != before)
            {
                SetGold(leader, after);
                // The shortfall goes to the module's foreign-currency variable (sp_payoffamt); none
                // of this build's continues carries one.
                if (GoldOf(leader) - before != 0) Notify(NotificationType.Credits, GoldOf(leader) - before);
            }
        }
        // sp_pazakendtestnw: an empty end-script name does nothing.
        if (Trace) Log($"[trace] pazaak ended: {(playerWon ? "win" : "loss")}, wager {wager}, end script \"{_pazaakEndScript}\"");
        if (_pazaakEndScript.Length > 0) RunScript(_pazaakEndScript, ObjectIdFlags.ObjectInvalid, null);
        if (session != null) PazaakEnded?.Invoke(session);
    }

    private void StepPazaak(float dt) => Pazaak?.Tick(dt);

    /// <summary>
    /// Force feedback output. Null on a core without gamepad rumble, and the queue then parks
    /// every request forever (sp_rumble_checkoption reads the two switch globals first).
    /// </summary>
    public Input.Rumble? Rumble { get; set; }

    private Vector3? RumbleReference() =>
        Input.Rumble.Reference(Leader?.Position, Conversation is { Ended: false }, Rumble?.Listener);

    /// <summary>
    /// A melee hit on the leader transmits a critical-impact pattern (sp_rumble_from_melee:
    /// SetMaxAndMinimumForce(0.63f), rumbleID 20, cut-off 10).
    /// </summary>
    private void RumbleForHit(GameObject target, int result)
    {
        // Only result 2 on the leader itself rumbles; hits on anyone else never do.
        if (Rumble is { } rumble && result == 2 && ReferenceEquals(target, Leader))
            rumble.Queue(20, "critical hit");
    }

    /// <summary>
    /// A died or critical visual effect that carries a rumble pattern (sp_rumble_from_vfx_device,
    /// reached from EvtVisualEffectObject::SetEffect) transmits it. The text column is ignored:
    /// its dataextract.fixed typecast cannot parse it and the shared 8 KB fixed-buffer read leaves
    /// one row short, so every row is garbage (0.631-4 through 0.631-9).
    /// </summary>
    private void RumbleForVisual(VisualEffectPlayed effect)
    {
        if (Rumble is not { } rumble) return;
        // Rows without a pattern are cached as null too, so the table is searched at most once per
        // row.
        if (!_visualRumble.TryGetValue(effect.Row, out var pattern))
        {
            pattern = null;
            if (Data.TryGet2DA("visualeffects") is { } table
                && table.FindRow(effect.Row.ToString(CultureInfo.InvariantCulture)) is >= 0 and var at
                && table.GetInt(at, "rumblepattern") is { } p)
                pattern = (p, table.GetFloat(at, "rumblecutoff") ?? 10f);
            _visualRumble[effect.Row] = pattern;
        }
        // A targeted effect rumbles from its target's current position, otherwise from where it
        // was placed.
        if (pattern is (int id, float cutoff))
            rumble.QueueNear(id, cutoff, effect.Target?.Position ?? effect.Position, RumbleReference(), "a visual effect");
    }

    /// <summary>
    /// A footstep at a surface that carries a rumble pattern transmits it, distance-gated to a
    /// second past the step's audible radius (sp_rumble_on_hitreaction, idle and roll alike).
    /// </summary>
    private void RumbleForFootstep(CreatureObject creature, int row, SoundGroup group)
    {
        if (Rumble is not { } rumble) return;
        if (!_footstepRumble.TryGetValue(row, out var pattern))
        {
            // Rows past the table's end, or without a pattern, cache as no pattern.
            if (Data.TryGet2DA("footstepsounds") is { } table
                && row < table.RowCount
                && table.GetInt(row, "rumblepattern") is { } p)
                pattern = (p, table.GetFloat(row, "rumblecutoff") ?? 10f);
            _footstepRumble[row] = pattern;
        }
        if (pattern is not (int id, float cutoff)) return;
        // Distance is measured from the rumble listener when set, else the leader. With neither,
        // nothing is queued.
        if ((rumble.Listener ?? Leader?.Position) is not { } at) return;
        float silent = FootstepSilentDistance(Data.TryGet2DA("prioritygroups"), group);
        if (Input.Rumble.FootstepAudible(creature.Position, at, silent))
            rumble.QueueNear(id, cutoff, creature.Position, RumbleReference(), "a footstep");
    }

    /// <summary>
    /// What sp_rumble_on_hitreaction passes as a footstep's cut-off distance: the footstep
    /// group's own silent distance from prioritygroups.2da, falling back to the surface-light
    /// default (sp_soundballoff) when the group row does not say, and to the calibrated value
    /// when there is no such table at all (the evidence cores).
    /// </summary>
    internal static float FootstepSilentDistance(TwoDATable? groups, SoundGroup group) =>
        groups?.GetFloat((int)group, SoundGroupInfo.Column(groups, "minvolumedist")) is { } d
            ? d
            : SoundGroupInfo.Defaults.SilentDistance;

    /// <summary>
    /// The Darth Krayt mastery force speed pushed through FUN_0065b160's visual-effect path: the
    /// engine is NOT in slow motion — it decimates the camera's ray steps (every other sample,
    /// 169 -> 85 — the blur), picks the target under the mortar
    /// (strongest case: even the crosshair ray alone), swaps the 3D model, and adds the leader guide.
    /// The 3D model is bundled (skin_gpu_tgach) but null in the noglow archive.
    ///
    /// The wave-game races never read player input and own the camera, so WHETHER the effect is on
    /// is this effect's alone to decide; the blur's STRENGTH there is the one draw-time rule.
    /// <para>The ratio is the one GetDriveBlurAmount gives (977621) while a vehicle creature is on
    /// the field: the drive's top in-game speed, not the engine's free-drive equivalent.</para>
    /// </summary>
    public bool ForceSpeedBlur(out float ratio)
    {
        ratio = 0;
        // Any one of these turns the blur off: no leader, a mini-game running, no speed-blur
        // visual on the leader, or a debilitated leader.
        if (Leader is not { } leader || MiniGame is not null || !HasSpeedBlurVisual(leader)
            || CharacterRules.IsDebilitated(this, leader)) return false;   // CBaseGameObject::AddMasteryForceSpeedEffect (0x00498a90)
        float top = DriveMaxSpeed(leader);
        // The same 3/4 either way (GetDriveBlurAmount, FUN_0065b5a0): here a drive with no waypoint
        // edge reads 0, so it runs at zero strength.
        ratio = 0.75f * (top > 0 ? MathF.Min(1, leader.DriveSpeed / top) : 0);
        return true;
    }

    /// <summary>
    /// Which of a drawn frame's two blur passes it takes, and at what draw-time strength. Mortar is
    /// an exhaust-nozzle effect on top of the still-camera one; a mastery adds the slow-motion
    /// power-sweep twist (no new blur shader). The wave-game race blur is game-defined (mortar/simple
    /// renderer based, 0.0085112f base mortar offset) — but only where FUN_00668A90 returns 1, not on
    /// every core, so before that return is calibrated. A disabled option draws nothing at all: the
    /// strength factor is zero and no constant buffer is written for the pass.
    /// </summary>
    public MiniGames.SpeedBlurPasses SpeedBlurThisFrame(bool frameBuffer, out float ratio, out bool race)
    {
        // In a mini-game the game's own enable flag and ratio decide; the leader's effects are not
        // read.
        race = MiniGame is not null;
        bool drawn;
        if (race)
        {
            // A SpeedBlur game leaves its own factor and enable on every frame (987423, 979869)
            // ahead of the wave-blur code's draw-time decision reading them.
            drawn = InMiniGame && SpeedBlurEnabled;
            ratio = SpeedBlurRatio;
        }
        else drawn = ForceSpeedBlur(out ratio);
        return MiniGames.SpeedBlur.Drawn(drawn, race, Data.Options.Graphics.ForceSpeed, frameBuffer);
    }

    private bool HasSpeedBlurVisual(CreatureObject creature)
    {
        foreach (var effect in creature.Effects)
            if (effect.Type == EffectType.VisualEffect && IsSpeedBlurRow(effect.Ints[0])) return true;
        return false;
    }

    /// <summary>A row is the speed blur proper when it is the mastery's own, or names the engine's
    /// blur drawing in its progfx_duration (FUN_00668a90).</summary>
    private bool IsSpeedBlurRow(int row)
    {
        // Both hits and misses are cached per row.
        if (_speedBlurRows.TryGetValue(row, out bool known)) return known;
        var table = Data.TryGet2DA("visualeffects");
        int id = table?.FindRow(row.ToString(CultureInfo.InvariantCulture)) ?? -1;
        bool hit = row == ForceSpeedVisualRow
            || (id >= 0 && table!.GetInt(id, "progfx_duration") is { } prog
                        && prog - SpeedBlurProgFx is 0 or 1);
        _speedBlurRows[row] = hit;
        return hit;
    }

    private float DriveMaxSpeed(CreatureObject creature)
    {
        float factor = creature.MovementFactorClamped;
        // A single-entry cache: it reloads only when the leader's appearance or clamped factor
        // changes from the last call.
        if (creature.AppearanceType != _forceSpeedDriveAppearance || factor != _forceSpeedDriveFactor)
        {
            _forceSpeedDriveAppearance = creature.AppearanceType;
            _forceSpeedDriveFactor = factor;
            // override first, so an exception on a missing appearance.2da row or drive.utd
            // template leaves the cache consistent with the key being stored.
            try { _forceSpeedDriveMax = DriveParameters.Load(Data, creature.AppearanceType, factor).MaxSpeed; }
            catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException
                                       or InvalidDataException or NullReferenceException)
            { _forceSpeedDriveMax = DriveParameters.From(0, 0, 0, 0, factor).MaxSpeed; }
        }
        return _forceSpeedDriveMax;
    }

    /// <summary>The drive a creature uses, read once per (appearance, rate factor). K1's retail
    /// factor is 2 in this build, so the two-edge ramp that makes legacy K1 differ from K2 runs.</summary>
    public DriveParameters DriveOf(CreatureObject creature)
    {
        // Keyed on RateFactor, unlike DriveMaxSpeed's clamped movement factor, so the two caches
        // can hold different drives for one creature.
        var key = (creature.AppearanceType, creature.RateFactor);
        if (!_drives.TryGetValue(key, out DriveParameters? drive))
        {
            try { drive = DriveParameters.Load(Data, key.Item1, key.Item2); }
            catch (Exception ex) when (ex is FileNotFoundException or KeyNotFoundException
                                       or InvalidDataException or NullReferenceException)
            { drive = DriveParameters.From(0, 0, 0, 0, key.Item2); }
            // The fallback drive is cached as well, so a failing load is not retried every call.
            _drives[key] = drive;
        }
        return drive;
    }

    /// <summary>
    /// A datapad read in place through the game's own oversized-dialog path (sp_oversizeddlgopen),
    /// raised from an OnDisturbed script flagged for it. Kreia's appearance-0x2c clone delivers
    /// hers the same way, so the pages and icon arrive with the message.
    /// </summary>
    public event Action<IReadOnlyList<DatapadRead>>? DatapadsRead;

    /// <summary>
    /// Reads a datapad of a just-emptied container in place, TO_895834's datapadsfound:
    /// ReadDataPad's flag, then sp_oversizeddlgopen at once; null where the game passes the
    /// datapad by. sp_showdatapadswnd is panel-driven and has no caller here, so the bodies'
    /// {kI<n>} slot captures are refused and never raised either.
    /// </summary>
    internal DatapadRead? LootDatapad(PlaceableObject container, ItemObject item)
    {
        // Only a core that reads on loot, and only a datapad item, go further.
        if (!DatapadRules.ReadsOnLoot(Data.Install.Game, Data.Options) || !DatapadRules.IsDatapad(Data, item))
            return null;
        // TO_896066's *_dnm_dp containers skip it, wherever the string came from (SW.EXE:0x0a72490).
        if (DatapadRules.IsSilentContainer(container.Tag))
        {
            // The item is flagged here even though nothing is shown.
            item.LocalBooleans[94] = true;
            return null;
        }
        // An item already read is passed by without being flagged again.
        if (DatapadRules.IsRead(item)) return null;            // NF_COLLECTINVENTORY's ReadDataPad gate
        item.LocalBooleans[94] = true;  // AddToInventory's SetAIPending(952939, object)
        string body = SubstituteTokens(item.Description);
        // The flag is already set, so an item whose substituted text is empty counts as handled
        // but shows nothing.
        return body.Length == 0 ? null
            : new(item, item.Name.Length > 0 ? item.Name : item.Tag, body,
                  ItemRules.Icon(this, item));
    }

    private void RaiseDatapadsRead(List<DatapadRead> reads)
    {
        if (Trace)
            foreach (var r in reads)
                Log($"[trace] datapad read: {r.Item.Tag} \"{r.Name}\"");
        // The ShowGUIEvent is scheduled on the same reference clock as everything else.
        Defer(() => DatapadsRead?.Invoke(reads));
    }

    /// <summary>
    /// ReadDataPad, TSLPatcher's ssh_cop3 book from inventory: the same in-place view, without the
    /// container bookkeeping a just-emptied one goes through.
    /// </summary>
    public void DisplayDatapad(ItemObject item)
    {
        // The flag is set with no already-read check, so an item can be opened from inventory any
        // number of times.
        item.LocalBooleans[94] = true;
        string body = SubstituteTokens(item.Description);
        if (body.Length > 0)
            RaiseDatapadsRead(new List<DatapadRead>(1)
            {
                new(item, item.Name.Length > 0 ? item.Name : item.Tag, body, ItemRules.Icon(this, item))
            });
    }
}
