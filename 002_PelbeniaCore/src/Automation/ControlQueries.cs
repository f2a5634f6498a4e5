using System.Globalization;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.Automation;

/// <summary>
/// Builds the data behind control commands that ask a question of the game:
/// the dump, world-info, object, inventory and conversation reports. They change
/// nothing; each one describes what the client should report and hands it over.
/// </summary>
public static class ControlQueries
{
    /// <summary>
    /// Every number in these reports is formatted with this culture, so decimal points never turn
    /// into commas on a client machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The fields <see cref="MiniGameValue"/> recognizes after <c>minigame</c>, rendered
    /// as one line so a command can answer a bare <c>help</c>.
    /// </summary>
    public const string MiniGameFields =
        "speed | maxspeed | minspeed | accel | x | y | offset | height | jump | bank"
        + " | invulnerable | started | mode | pitch | yaw | hp | bolts | playerbolts"
        + " | enemies";

    /// <summary>
    /// Formats a vector the way control commands report positions — two
    /// decimal places, comma-separated, in a single field.
    /// </summary>
    public static string Format(Vector3 v) => string.Create(CultureInfo.InvariantCulture,
        $"{v.X:0.00},{v.Y:0.00},{v.Z:0.00}");

    /// <summary>
    /// Flags are reported as 1 or 0 so the client can parse them without knowing the words for true
    /// and false.
    /// </summary>
    private static string Bool(bool value) => value ? "1" : "0";

    /// <summary>
    /// One field of the current minigame's player, by the name a debug command uses.
    /// Returns null when there is no minigame, or the field is not recognized, so the
    /// caller can tell "no such field" from a zero reading.
    /// </summary>
    public static float? MiniGameValue(GameWorld world, string field)
    {
        var game = world.MiniGame;
        if (game == null)
            return default;

        // A count is returned as a float so every field shares one return type.
        if (field.Equals("bolts", StringComparison.OrdinalIgnoreCase))
            return game.Bolts.Count;
        if (field.Equals("enemies", StringComparison.OrdinalIgnoreCase))
            return game.Enemies.Count;
        if (field.Equals("started", StringComparison.OrdinalIgnoreCase))
            return game.Started ? 1 : 0;
        if (field.Equals("mode", StringComparison.OrdinalIgnoreCase))
            return world.MiniGameInputMode;

        // The game-level fields above are answered even without a player; every field below needs
        // one and reads null without it.
        var player = game.Player;
        if (player == null)
            return default;

        // `playerbolts` counts the player's own shots still in flight.
        if (field.Equals("playerbolts", StringComparison.OrdinalIgnoreCase))
        {
            var own = 0;
            foreach (var bolt in game.Bolts)
                if (ReferenceEquals(bolt.Owner, player) && bolt.State == MiniBoltState.Flying)
                    own++;
            return own;
        }

        // Lower-casing the field makes the switch match the case-insensitive tests above.
        return field.ToLowerInvariant() switch
        {
            "speed" => player.Speed,
            "maxspeed" => player.MaxSpeed,
            "minspeed" => player.MinSpeed,
            "accel" => player.Acceleration,
            "x" => player.Position.X,
            "y" => player.Position.Y,
            "offset" => player.Offset.X,
            "height" => player.Offset.Z,
            "jump" => player.JumpSpeed,
            "bank" => player.BankLevel,
            "invulnerable" => player.InvulnerabilityTimer,
            // A turret's aim is kept in its offset, so pitch and yaw read those axes.
            "pitch" => player.Offset.X,
            "yaw" => player.Offset.Z,
            "hp" => player.HitPoints,
            _ => null,
        };
    }

    /// <summary>
    /// The minigame block of a <c>dump</c> reply: the type and input mode, the player's
    /// physics and position, the camera and vehicle layer stacks, speed blur, the live
    /// counts, the turret's state in a turret game, and the race clock.
    /// </summary>
    public static void MiniGame(GameWorld world, List<string> lines)
    {
        var game = world.MiniGame;
        if (game == null)
        {
            lines.Add("minigame=0");
            return;
        }

        lines.Add("minigame=1");
        lines.Add($"type={game.Type}");
        lines.Add("started=" + Bool(game.Started));
        lines.Add($"input_mode={world.MiniGameInputMode}");

        var player = game.Player;
        if (player != null)
        {
            lines.Add(string.Create(Inv, $"speed={player.Speed:0.00}"));
            lines.Add(string.Create(Inv, $"min_speed={player.MinSpeed:0.00}"));
            lines.Add(string.Create(Inv, $"max_speed={player.MaxSpeed:0.00}"));
            lines.Add(string.Create(Inv, $"accel={player.Acceleration:0.00}"));
            lines.Add("position=" + Format(player.Position));
            lines.Add("offset=" + Format(player.Offset));
            lines.Add("tunnel=" + Format(player.TunnelNeg) + ".." + Format(player.TunnelPos));
            lines.Add(string.Create(Inv, $"bank={player.BankLevel} ({player.Bank:0.000})"));
            lines.Add(string.Create(Inv, $"invulnerable={player.InvulnerabilityTimer:0.000}"));
            lines.Add(string.Create(Inv,
                $"jump_speed={player.JumpSpeed:0.00} hp={player.HitPoints}/{player.MaxHitPoints}"));
            lines.Add("running=" + Bool(player.Running));
        }

        lines.Add("camera=" + game.CameraModel?.Name);
        var camera = game.CameraModel;
        if (camera != null)
            lines.Add("camera_layers=" + Layers(camera, skipTimerDigits: true));

        var rider = game.Player;
        if (rider != null)
        {
            // The camera rides among the player's models, so the first other model is taken as the
            // vehicle; with no other model the first model is used, which may be the camera
            // itself.
            var bike = rider.Models.FirstOrDefault(m => !ReferenceEquals(m, game.CameraModel))
                ?? rider.FirstModel;
            if (bike != null)
                lines.Add("bike_layers=" + Layers(bike));
        }

        lines.Add("forced_pad=" + game.ForcedPad?.Name);
        lines.Add(string.Create(Inv,
            $"speed_blur={Bool(world.SpeedBlurEnabled)} ({world.SpeedBlurRatio:0.000})"));
        lines.Add($"enemies={game.Enemies.Count} obstacles={game.Obstacles.Count}");

        // Type 2 is the turret game.
        if (game.Type == (int)MiniGameType.TSL)
        {
            var turret = game.Player;
            if (turret != null)
            {
                lines.Add(string.Create(Inv,
                    $"aim=pitch {turret.Offset.X:0.00} yaw {turret.Offset.Z:0.00}"));
                lines.Add($"hp={turret.HitPoints}/{turret.MaxHitPoints}");
                lines.Add($"bolts={game.Bolts.Count}");
                // Bolts already gone are left out, so the count covers only live bolts the cull
                // has not marked seen.
                var unseen = game.Bolts.Count(b => !b.Seen && b.State != MiniBoltState.Gone);
                lines.Add(string.Create(Inv, $"cull_aspect={game.ViewAspect:0.000} bolts_unseen={unseen}"));
                lines.Add("player_bolts=" + string.Join(' ', game.Bolts
                    .Where(b => ReferenceEquals(b.Owner, turret))
                    .Select(b => $"{b.Model.Name}:{b.State}@{Format(b.Position)}")));
                lines.Add("fighters=" + string.Join(' ', game.Enemies.Select(e => $"{e.Name}:{e.HitPoints}")));
                foreach (var model in turret.Models)
                    if (!ReferenceEquals(model, game.CameraModel) && model.Layers.Count > 0)
                        lines.Add("layers_" + model.Name + "=" + Layers(model));
            }
        }

        var globals = world.Globals;
        lines.Add($"MIN_RACE_GEAR={globals.GetNumber("MIN_RACE_GEAR")}");
        lines.Add($"MIN_TENTH_GEAR={globals.GetNumber("MIN_TENTH_GEAR")}");

        // The race clock's globals are prefixed by the planet the track is on.
        var module = world.ModuleName;
        // Modules starting "tat" or "man" map to those prefixes, three named modules use their own
        // name upper-cased, and every other module falls back to "TAR".
        string prefix;
        if (module.StartsWith("tat", StringComparison.OrdinalIgnoreCase))
            prefix = "TAT";
        else if (module.StartsWith("man", StringComparison.OrdinalIgnoreCase))
            prefix = "MAN";
        else
            prefix = module.ToUpperInvariant() is "211TEL" or "371NAR" or "510OND"
                ? module.ToUpperInvariant()
                : "TAR";

        var minutes = globals.GetNumber(prefix + "_SWOOP_MIN");
        var seconds = globals.GetNumber(prefix + "_SWOOP_SEC");
        var hundredths = globals.GetNumber(prefix + "_SWOOP_MSEC");
        // Seconds and hundredths are padded to two digits, so 1, 5 and 7 read as 1:05.07.
        lines.Add(string.Create(Inv, $"race_time={minutes}:{seconds:00}.{hundredths:00}"));
    }

    /// <summary>
    /// The raw layer-stack composition of a model — one <c>[i]Name @time/weight xflags</c>
    /// token per layer, in model order.
    /// </summary>
    /// <param name="skipTimerDigits">Drops the <c>Min</c>, <c>Sec</c> and <c>MilSec</c>
    /// race-timer digit layers. Their count and order depend on the race timer crossing
    /// a digit boundary, so leaving them in would make the stack appear to drift between
    /// otherwise-identical runs.</param>
    public static string Layers(MiniModel model, bool skipTimerDigits = false)
    {
        var parts = new StringBuilder();
        // The index starts one below zero and advances before the skip test, so each token keeps
        // its position in the full stack even when timer digits are dropped.
        var i = -1;
        foreach (var layer in model.Layers)
        {
            i++;
            if (skipTimerDigits
                && (layer.Name.StartsWith("Min", StringComparison.Ordinal)
                    || layer.Name.StartsWith("Sec", StringComparison.Ordinal)
                    || layer.Name.StartsWith("MilSec", StringComparison.Ordinal)))
                continue;

            // A separator only goes before a token after the first, so the result has no leading
            // or trailing space; an empty stack gives an empty string.
            if (parts.Length > 0)
                parts.Append(' ');
            parts.Append(string.Create(CultureInfo.InvariantCulture,
                $"[{i}]{layer.Name}@{layer.Time:0.000}/{layer.Weight:0.00}x{(int)layer.Flags:X}"));
        }
        return parts.ToString();
    }

    /// <summary>
    /// The name of an object's current action — its type name without the <c>Action</c>
    /// suffix — or <c>none</c> when it has no action.
    /// </summary>
    public static string ActionName(GameObject obj)
    {
        var action = obj.Actions.First?.Value;
        if (action == null)
            return "none";
        // A type name without its suffix is a stable handle for a trace.
        var name = action.GetType().Name;
        // The length test keeps a type named exactly "Action" whole; without it the slice would
        // leave an empty name.
        return name.EndsWith("Action", StringComparison.Ordinal) && name.Length > 6
            ? name[..^6]
            : name;
    }

    /// <summary>
    /// Resolves a name to an object: the keywords <c>leader</c>, <c>player</c> and
    /// <c>corpsebag</c>, or a tag. A <c>#n</c> suffix selects the nth object sharing
    /// that tag, counted from 0 — so <c>droid.c#1</c> is a second droid; without it
    /// the first is taken.
    /// </summary>
    public static GameObject? Find(GameWorld world, string name)
    {
        if (name.Equals("leader", StringComparison.OrdinalIgnoreCase))
            return world.Leader;
        if (name.Equals("player", StringComparison.OrdinalIgnoreCase))
            return world.Player;
        if (name.Equals("corpsebag", StringComparison.OrdinalIgnoreCase))
            return CorpseBag(world);

        // An instance index after the tag picks the Nth object sharing it.
        var hash = name.LastIndexOf('#');
        // hash > 0 leaves a name that starts with '#' to be looked up whole as a tag. A suffix
        // that does not parse as an integer, such as "a#b", also falls through to a plain tag
        // lookup.
        if (hash > 0
            && int.TryParse(name[(hash + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var index))
            return world.FindByTag(name[..hash], index);

        return world.FindByTag(name, 0);
    }

    /// <summary>
    /// The last corpse bag that is not destroyed and not in area <c>0x7F000000</c>,
    /// or null when there is none.
    /// </summary>
    public static GameObject? CorpseBag(GameWorld world)
        => world.Objects.OfType<PlaceableObject>()
            .Where(p => p.IsCorpse && !p.Destroyed && p.AreaId != GameWorld.Invalid)
            .LastOrDefault();

    /// <summary>Reports an object's state as <c>key=value</c> lines.</summary>
    public static void Object(GameObject obj, List<string> lines)
    {
        lines.Add("tag=" + obj.Tag);
        lines.Add($"id={obj.Id:X}");
        lines.Add($"kind={obj.Kind}");
        lines.Add("name=" + obj.Name);
        lines.Add("template=" + obj.TemplateResRef);
        lines.Add("position=" + Format(obj.Position));
        lines.Add(string.Create(CultureInfo.InvariantCulture,
            $"facing={obj.Facing * 180 / float.Pi:0.0}"));
        lines.Add("action=" + ActionName(obj));
        lines.Add($"actions={obj.Actions.Count}");
        lines.Add("destroyed=" + Bool(obj.Destroyed));

        if (obj is CreatureObject creature)
        {
            // The figure includes temporary hit points, so it can exceed max_hp.
            lines.Add($"hp={creature.HitPointsWithTemporary}");
            lines.Add($"max_hp={creature.MaxHitPoints}");
            lines.Add("dead=" + Bool(creature.IsDead));
            lines.Add("poisoned=" + Bool(creature.Poisoned));
            lines.Add("animation=" + creature.Animation);

            // The combat side, which the animation state alone does not show.
            lines.Add($"queued_oneshots={creature.QueuedOneShotCount}");
            lines.Add($"motion={creature.Motion}");
            lines.Add("walking_backward=" + Bool(creature.WalkingBackward));
            lines.Add("stealth=" + Bool(creature.StealthMode));
            lines.Add("will_not_render=" + Bool(creature.WillNotRender));
            lines.Add("force_always_update=" + Bool(creature.ForceAlwaysUpdate));
            lines.Add("drive_run_latched=" + Bool(creature.DriveRunLatched));
            lines.Add("moving_at_run=" + Bool(creature.MovingAtRun));
            lines.Add("combat_mode=" + Bool(creature.CombatMode));
            lines.Add("in_combat=" + Bool(creature.InCombat));
            lines.Add($"combat_state={creature.CombatStateMode}");
            lines.Add(string.Create(CultureInfo.InvariantCulture,
                $"combat_seconds={creature.InCombatSeconds:0.00}"));
            // Slots 4 and 5 are the right and left hands.
            lines.Add("right_hand=" + HandTag(creature, 4));
            lines.Add("left_hand=" + HandTag(creature, 5));
            lines.Add("attack_target=" + creature.AttackTarget?.Tag);

            // What the presentation pose is aimed at, distinct from what the creature is
            // attacking.
            lines.Add("look_target=" + creature.Presentation.HeadLookTarget?.Tag);

            // The highest animation state and the held pose.
            lines.Add($"state={creature.HighestState}");
            lines.Add($"held_pose={creature.HeldPoseState}");
            lines.Add("commandable=" + Bool(creature.Commandable));
        }
        else if (obj is DoorObject door)
        {
            lines.Add($"open_state={door.OpenState}");
            lines.Add($"committed_state={door.CommittedOpenState}");
            lines.Add("moving=" + Bool(door.Moving));
            lines.Add("swing=" + (door.SwingClip ?? string.Empty));
            lines.Add("locked=" + Bool(door.Locked));
        }
        else if (obj is PlaceableObject placeable)
        {
            lines.Add("open=" + Bool(placeable.IsOpen));
            lines.Add("locked=" + Bool(placeable.Locked));
            lines.Add($"items={placeable.Inventory.Count}");
        }

        // Hit points and plot state of situated objects.
        if (obj is SituatedObject situated)
        {
            // A placeable is also a situated object, so it gets its own lines and then these; a
            // creature's hp line is separate from this one.
            lines.Add($"hp={situated.CurrentHitPoints}");
            lines.Add($"max_hp={situated.HitPoints}");
            lines.Add("plot=" + Bool(situated.Plot));
            lines.Add("dead=" + Bool(situated.IsDead));
        }
    }

    /// <summary>The tag of the item in a creature's equipment slot, or empty when the
    /// slot is bare or its item is destroyed.</summary>
    private static string HandTag(CreatureObject creature, int slot)
        => creature.Equipment.GetValueOrDefault(slot) is { Destroyed: false } item ? item.Tag : string.Empty;

    /// <summary>
    /// Reports an object's inventory: every item when none is named, and a single item's
    /// state otherwise. The listing carries each item's template and stack size directly,
    /// not only the instance identifiers the game mints for them. Returns false when a
    /// named item is not found.
    /// </summary>
    public static bool Inventory(GameWorld world, GameObject owner, string? itemTag, List<string> lines)
    {
        // Owners with no inventory, such as doors, give an empty list, so the listing reports
        // items=0 rather than failing.
        var items = (owner switch
        {
            CreatureObject creature => world.RepositoryOf(creature),
            PlaceableObject placeable => placeable.Inventory,
            StoreObject store => store.Inventory,
            _ => new List<ItemObject>(),
        }).Where(i => !i.Destroyed).ToList();

        // Equipped items are kept apart from the carried ones and sorted by slot number, so the
        // listing order does not depend on dictionary order.
        var equipped = owner is CreatureObject carrier
            ? carrier.Equipment.Where(kv => !kv.Value.Destroyed).OrderBy(kv => kv.Key).ToList()
            : [];

        static string Item(ItemObject i)
            => $"{i.Tag} template={i.TemplateResRef} stack={i.StackSize} name={i.Name}";

        if (itemTag != null)
        {
            // Carried items are searched first, so when a carried and an equipped item share a tag
            // the carried one is reported.
            var found = items.FirstOrDefault(i => i.Tag.Equals(itemTag, StringComparison.OrdinalIgnoreCase))
                ?? equipped.Select(kv => kv.Value)
                    .FirstOrDefault(i => i.Tag.Equals(itemTag, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                return false;
            lines.Add("item=" + Item(found));
            lines.Add($"id={found.Id:X}");
            // Reference equality, so only this exact instance counts as equipped, not another item
            // with the same tag.
            lines.Add("equipped=" + Bool(equipped.Exists(kv => kv.Value == found)));
            lines.Add("plot=" + Bool(found.Plot));
            lines.Add("stolen=" + Bool(found.Stolen));
            lines.Add("new=" + Bool(found.NewItem));
            lines.Add($"charges={found.Charges}");
            lines.Add($"upgrades={found.Upgrades}");
        }
        else
        {
            lines.Add($"items={items.Count}");
            // Items are numbered from 1 in the listing, matching the reply numbering in the
            // conversation report.
            for (var i = 0; i < items.Count; i++)
                lines.Add($"item.{i + 1}={Item(items[i])}");
            foreach (var (slot, held) in equipped)
                lines.Add($"equipped.{slot}={Item(held)}");
        }
        return true;
    }

    /// <summary>
    /// Whether a conversation is on and offers replies.
    /// </summary>
    public static bool RepliesWaiting(Conversation? talk)
        => talk != null && talk.RepliesOffered;

    /// <summary>
    /// One line summarising the conversation —
    /// <c>{resref}:{entry index}</c>, or <c>none</c>.
    /// </summary>
    public static string Summary(Conversation? talk)
        => talk == null || talk.Ended
            ? "none"
            : talk.ResRef + ":" + (talk.Entry?.Index.ToString(CultureInfo.InvariantCulture) ?? "-");

    /// <summary>Reports the conversation's state and the replies on offer, numbered from 1.</summary>
    public static void Conversation(Conversation? talk, List<string> lines)
    {
        // A conversation that has ended is reported as inactive exactly as if there were none.
        lines.Add("active=" + Bool(talk is { Ended: false }));
        if (talk == null || talk.Ended)
            return;

        lines.Add("resref=" + talk.ResRef);
        lines.Add("entry=" + talk.Entry?.Index.ToString(CultureInfo.InvariantCulture));
        lines.Add("node=" + DialogNodeRef.Current(talk));
        lines.Add($"serial={talk.EntrySerial}");
        lines.Add("speaker=" + talk.Speaker?.Tag);
        // Breaks are escaped because each report line is one key=value pair, and a raw newline
        // would start a new, bogus line.
        lines.Add("text=" + OneLine(talk.Text));
        lines.Add("speaking=" + Bool(talk.IsSpeaking));
        lines.Add("paused=" + Bool(talk.Paused));
        lines.Add("voice_playing=" + Bool(talk.VoicePlaying));
        lines.Add("voice_kept=" + Bool(talk.VoiceKept));
        lines.Add("voice_speaker=" + talk.VoiceSpeaker?.Tag);
        lines.Add("end_waits_for_voice=" + Bool(talk.EndWaitsForVoice));
        lines.Add("skip_throttle=" + Bool(talk.SkipThrottled));
        lines.Add("computer=" + Bool(talk.IsComputer));
        lines.Add("continue_only=" + Bool(talk.IsContinueOnly));
        lines.Add("replies_waiting=" + Bool(RepliesWaiting(talk)));
        lines.Add($"replies={talk.Replies.Count}");
        for (var i = 0; i < talk.Replies.Count; i++)
        {
            lines.Add($"reply.{i + 1}={OneLine(talk.Replies[i].Text)}");
            // The R prefix marks the index as a reply node's own index in the dialog file, apart
            // from its position in this list, which is numbered from 1.
            lines.Add($"reply.{i + 1}.dlg=R" + talk.Replies[i].Index.ToString(CultureInfo.InvariantCulture));
            if (!talk.Replies[i].Active)
                lines.Add($"reply.{i + 1}.inactive=1");
        }
    }

    /// <summary>Reports the world-level scripting state — module, clocks, pause, party, conversation.</summary>
    public static void World(GameWorld world, List<string> lines)
    {
        lines.Add("module=" + world.ModuleName);
        lines.Add(string.Create(CultureInfo.InvariantCulture, $"time={world.Time:0.000}"));
        lines.Add(string.Create(CultureInfo.InvariantCulture,
            $"campaign_time={world.CampaignTime:0.000}"));
        lines.Add("paused=" + Bool(world.IsPaused));
        lines.Add($"paused_by={world.PausedBy}");
        lines.Add("loading=" + Bool(world.Loading));
        lines.Add("transition_pending=" + Bool(world.TransitionPending));
        lines.Add("dialog_state=" + Bool(world.DialogState));
        lines.Add("conversation=" + Summary(world.Conversation));
        lines.Add("combat_mode=" + Bool(world.InCombatMode));
        lines.Add(string.Create(CultureInfo.InvariantCulture,
            $"video_effect={world.VideoEffectRow}"));
        lines.Add("video_effect_script=" + Bool(world.VideoEffectScriptFlag));
        lines.Add("force_sight=" + Bool(world.ActiveVideoEffect?.ForceSight ?? false));
        lines.Add("force_sight_scene=" + Bool(world.ForceSightSceneOn));
        lines.Add("leader=" + world.Leader?.Tag);
        lines.Add("leader_id=" + world.Leader?.Id.ToString("X", CultureInfo.InvariantCulture));
        // A member with an empty tag is shown as "player", so the list never holds an empty entry.
        lines.Add("party=" + string.Join(',', world.PartyMembers.Select(m => m.Tag.Length > 0 ? m.Tag : "player")));
        lines.Add("solo_mode=" + Bool(world.Party.SoloMode));
    }

    /// <summary>
    /// Reports which creatures outside the party the player has perceived, nearest
    /// first, and how many are not perceived.
    /// </summary>
    public static void Perceived(GameWorld world, List<string> lines)
    {
        var leader = world.Leader;
        // A leader with an empty tag is shown as "player"; no leader at all leaves the value
        // empty.
        lines.Add("leader=" + (leader == null ? "" : leader.Tag.Length > 0 ? leader.Tag : "player"));

        var perceived = new List<(float Distance, string Tag)>();
        var hidden = 0;
        foreach (var creature in world.Objects.OfType<CreatureObject>())
        {
            // The leader and party are skipped before the perception test, so they count toward
            // neither the perceived nor the hidden total.
            if (creature == leader || world.IsPartyMember(creature))
                continue;
            if (!world.PerceivedByPlayer(creature))
            {
                hidden++;
                continue;
            }

            // The same tag the control side resolves an object by, so the reported
            // names can be passed back into reads and commands unchanged.
            var copies = 0;
            // Counts how many objects with the same tag come before this one in FindByTag order,
            // so "tag#n" resolves back to this creature. The loop stops on the creature itself or
            // when FindByTag returns null.
            while (world.FindByTag(creature.Tag, copies) is { } sibling && sibling != creature)
                copies++;
            // The first holder of a tag is reported bare, matching Find, which takes index 0 when
            // no suffix is given.
            var tag = copies == 0
                ? creature.Tag
                : string.Create(CultureInfo.InvariantCulture, $"{creature.Tag}#{copies}");

            // Without a leader every distance is zero, and the list then stays in object order
            // after the sort.
            perceived.Add((leader == null ? 0f : Vector3.Distance(leader.Position, creature.Position), tag));
        }

        // Distances are compared as floats; rounding happens only in the output, so two creatures
        // shown at the same metre keep their true order.
        perceived.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        lines.Add($"perceived={perceived.Count}");
        lines.Add($"hidden={hidden}");
        lines.Add("creatures=" + string.Join(',', perceived.Select(
            d => string.Create(CultureInfo.InvariantCulture, $"{d.Tag}({d.Distance:0}m)"))));
    }

    /// <summary>Flattens a line's text onto one line, escaping its breaks.</summary>
    private static string OneLine(string text)
        => text.Replace("\r", "").Replace("\n", "\\n");
}
