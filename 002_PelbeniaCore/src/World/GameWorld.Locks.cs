using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>Action passes, locks and keys, mines, and area transitions.</summary>
public sealed partial class GameWorld
{
    /// <summary>Advances an object's action queue through one fixed step of <c>dt</c>: runs
    /// eligible actions from the head of the queue until one that owns the step is the head.</summary>
    private void RunActionPass(GameObject obj, float dt)
    {
        var chainStart = double.NaN;
        // The previous action ended with its timer; any action reaching now already cost that.
        var startsAtTimedEnd = false;
        // The start of this step; no action is ever given a start time earlier than this.
        var deviceHorizon = Time - dt;
        // Sixteen passes cap one step, so actions that keep yielding, continuing or rotating to
        // the tail can't spin the loop forever within a step.
        for (var passes = 0; passes < 16; passes++)
        {
            var node = obj.Actions.First;
            if (node == null)
            {
                break;
            }

            var action = node.Value;
            if (double.IsNaN(action.StartTime))
            {
                // The first action in a pass starts at its queue time, or at the step start if it
                // has none. Later ones start where the previous timer ended. E.g. Time 10.00, dt
                // 0.05: an action queued at 9.00 starts at 9.95.
                var queuedAt = double.IsNaN(chainStart)
                    ? (double.IsNaN(action.QueuedAt) ? deviceHorizon : action.QueuedAt)
                    : chainStart;
                // A chained start may run up to ReferenceFrameGrid.Seconds(1) past Time. An
                // unchained one stays within the step.
                action.StartTime = Math.Clamp(queuedAt, deviceHorizon,
                    double.IsNaN(chainStart) ? Time : Time + ReferenceFrameGrid.Seconds(1));
                // Copied only when the start time is first set, so an action resumed in a later
                // step keeps its original flag.
                action.StartsAtTimedEnd = startsAtTimedEnd;
            }

            using var scope = Profiler.Scope("Action", action.GetType().Name);
            // Only on the first pass, so the note is made once per step and only for the action at
            // the head.
            if (passes == 0 && obj is CreatureObject stalled)
            {
                NoteCombatScriptAction(stalled, action);
            }
            var occupies = action.Update(this, obj, dt);
            if (action.MoveToTail)
            {
                // A remove leaves the bit set, so go to the tail but keep the horizon.
                action.MoveToTail = false;
                // A rotated action doesn't update chainStart, so the next head starts as if this
                // one never ran. One that occupies the step, or has left the queue, is not
                // rotated.
                if (!occupies && obj.Actions.Holds(node))
                {
                    obj.Actions.Remove(node);
                    obj.Actions.AddLastRaw(node);
                    continue;
                }
            }
            // An action that yields without a timer.
            if (!occupies)
            {
                // The flag is cleared each time, so the action must set it again to let the next
                // action run in this same step.
                if (action.ContinuesPass)
                {
                    action.ContinuesPass = false;
                    continue;
                }
                break;
            }

            // The next action starts where this one's timer ended instead of waiting
            // out a whole step from Time.
            var startedAt = double.IsNaN(action.StartTime) ? deviceHorizon : action.StartTime;
            // How far the timer may look ahead, so timed senses can reach in.
            var end = action.EndTime ?? (double.IsNaN(action.StartTime) ? Time : action.StartTime);
            // chainStart is the timer's end, clamped between this action's start and Time. With
            // EndsAhead the upper bound becomes Time plus ReferenceFrameGrid.Seconds(1). E.g.
            // start 9.95, EndTime 12 and no EndsAhead gives 10.00.
            chainStart = Math.Clamp(end, startedAt,
                Math.Max(startedAt, action.EndsAhead ? Time + ReferenceFrameGrid.Seconds(1) : Time));
            // Keep the horizon between passes.
            startsAtTimedEnd = action.EndTime != null ||
                (!double.IsNaN(action.StartTime) && action.StartsAtTimedEnd);
            // A yielding action isn't in the queue, so it can't stall itself.
            if (obj.Actions.Holds(node))
            {
                // Update may already have removed the node or cleared the queue, so removing it
                // again is skipped.
                obj.Actions.Remove(node);
            }
            Stalls.ActionDone(obj, action);
            // EndsUpdate stops the pass even with more actions queued, leaving them for the next
            // step.
            if (action.EndsUpdate)
            {
                break;
            }
        }

        // Motion drops to Idle only once the queue is empty.
        if (obj is CreatureObject idle && idle.Actions.Count == 0 && idle.Motion != CreatureMotion.Idle)
        {
            idle.Motion = CreatureMotion.Idle;
        }
        ForgetTargetsWhenIdle(obj);
    }

    /// <summary>Drops a creature's targets once its queue has emptied.</summary>
    private static void ForgetTargetsWhenIdle(GameObject obj)
    {
        if (obj is CreatureObject creature && obj.Actions is { Count: 0 })
        {
            creature.AttemptedAttackTarget = null;
            creature.AttackTarget = null;
            creature.AttemptedSpellTarget = null;
            creature.SpellTarget = null;
            creature.LastBumped = null;
        }
    }

    /// <summary>Queues a security attempt on a lock: a creature picks it with its skill and
    /// an optional tool, any other object unlocks it outright. The roll lives in
    /// <c>ResolveSecurity</c>; the time it takes is in <c>SecurityAction</c>.</summary>
    public bool UseSecurity(GameObject target, GameObject user, ItemObject? tool = null)
    {
        // A tool is only used on a lock that is locked.
        if (tool != null && !IsLocked(target))
        {
            return false;
        }
        // And only a skilled hand uses one at all.
        if (user is CreatureObject skillUser && !CharacterRules.HasSkill(this, skillUser, Skill.Security))
        {
            SendFeedback(skillUser, Data.Tlk.GetString(CannotUseSkillStrRef), false);
            return false;
        }
        // Commandability is checked after the skill, so an unskilled creature gets feedback even
        // when it couldn't act.
        if (!user.Commandable)
        {
            return false;
        }
        ObjectAction action = user is CreatureObject
            ? new SecurityAction(target, tool)
            : new ObjectUnlockAction(target);
        user.Actions.AddLast(action);
        return true;
    }

    /// <summary>The DC to pick a lock: in TSL a door's or placeable's written DC is rescaled
    /// through the table its <c>OpenLockDiff</c> picks (<see cref="TslOpenLockDC"/>);
    /// otherwise the written DC stands.</summary>
    public int OpenLockDC(GameObject obj)
    {
        var written = WrittenOpenLockDC(obj);
        // Outside TSL, or for objects that aren't situated, the template DC is used unchanged.
        return IsTsl && obj is SituatedObject situated
            ? TslOpenLockDC(situated.OpenLockDiff, written, situated.OpenLockDiffMod,
                situated.PCLevelAtSpawn, DifficultyModifier)
            : written;
    }

    /// <summary>The DC written in a door's or placeable's template, before the game's table rescale.</summary>
    private static int WrittenOpenLockDC(GameObject obj) => obj switch
    {
        DoorObject door => door.Template.OpenLockDC,
        PlaceableObject placeable => placeable.Template.OpenLockDC,
        _ => 0
    };

    public static int TslOpenLockDC(int openLockDiff, int writtenDC, int openLockDiffMod, int pcLevelAtSpawn, int d)
    {
        // An unscaled lock keeps its written DC, shifted by the difficulty modifier and floored at 0.
        if (openLockDiff == 4)
        {
            var shifted = writtenDC + d;
            if (shifted <= 0)
            {
                return 0;
            }
            // The result is cut to a byte. E.g. a written DC of 270 with modifier 0 becomes 14.
            return unchecked((byte)shifted);
        }
        // The table's XPTable value (0 Beginner, 30 Advanced, 70 Master, 100 Epic),
        // written once beside the difficulty modifier.
        var xpTable = openLockDiff switch { 0 => 0, 1 => 30, 2 => 70, 3 => 100, _ => 30 };
        // xpTable / 100 is integer division, so 0 and 70 add nothing. E.g. Epic, d 0, level at
        // spawn 10, mod 2 gives 21 + 17 + 2 = 40. The byte cast wraps any negative sum into
        // 0..255.
        return unchecked((byte)(21 + d + (xpTable / 100 * (pcLevelAtSpawn + 7)) + openLockDiffMod));
    }

    private static bool IsLocked(GameObject target) => target switch
    {
        DoorObject door => door.Locked,
        PlaceableObject placeable => placeable.Locked,
        _ => false
    };

    /// <summary>An unlock ordered on an object: a lock that needs a key fails to open, an
    /// unlock by another object counts as a failed one, and an object unlocking itself opens
    /// and announces it.</summary>
    public void ResolveObjectUnlock(GameObject target, GameObject actor)
    {
        // The item's own bits.
        var (locked, keyed) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired),
            _ => (false, false)
        };
        if (!locked)
        {
            return;
        }
        if (keyed)
        {
            FailToOpenEvent(target, actor, false);
            return;
        }

        // Only an object unlocking itself opens. Any other actor gets the failed path instead.
        if (!(target == actor))
        {
            PostFailedUnlock(target, actor);
            return;
        }
        switch (target)
        {
            case DoorObject door:
                door.Locked = false;
                // The door opens away from the side the actor stands on.
                OpenDoor(door, actor, door.OpenSideFor(actor.Position));
                break;
            case PlaceableObject placeable:
                placeable.Locked = false;
                break;
        }
        PostUnlockEvent(target, actor);
    }

    /// <summary>In TSL, fires the target's <c>OnUnlock</c> event after the current update,
    /// recording who unlocked it.</summary>
    private void PostUnlockEvent(GameObject target, GameObject actor)
    {
        if (!Data.IsTsl)
        {
            return;
        }
        // Deferred, so the event doesn't run inside its caller.
        Defer(() =>
        {
            // The deferred call can run after the target is gone; a destroyed target gets no
            // event.
            if (target.Destroyed)
            {
                return;
            }
            if (Trace) Log($"[trace] {Time:0.000}s OnUnlock {target} (unlocked by {actor})");
            if (target is SituatedObject toggler)
            {
                // LastUnlocker is set just before the event, so OnUnlock can read who did it.
                toggler.LastUnlocker = actor.Id;
            }
            FireEvent(target, "OnUnlock");
        });
    }

    /// <summary>In TSL, a failed unlock runs the target's fail-to-open handling, arming it first.</summary>
    private void PostFailedUnlock(GameObject target, GameObject actor)
    {
        if (Data.IsTsl)
        {
            FailToOpenEvent(target, actor, true);
        }
    }

    /// <summary>Resolves a security attempt: a carried key opens the lock; otherwise a d20
    /// (taken as 20 out of combat) plus the Security skill and the tool's bonus is rolled
    /// against the lock's DC, the roll shown beside the stat.</summary>
    public void ResolveSecurity(GameObject target, CreatureObject user, ItemObject? tool = null, int property = 0)
    {
        var (locked, keyed, keyName, autoKey) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired,
                door.Template.KeyName, door.Template.AutoRemoveKey),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired,
                placeable.Template.KeyName, placeable.Template.AutoRemoveKey),
            _ => (false, false, "", false)
        };
        // The key is tried before the key-required check, so a carried key opens even a keyed
        // lock. It takes no roll, gives no XP, uses up no tool, and goes through Unlock without
        // posting OnUnlock.
        if (locked && UseKey(user, keyName, autoKey))
        {
            Unlock(target, user);
            return;
        }
        if (!locked)
        {
            // A creature _can_ command security on a door that isn't locked
            SendFeedback(user, Data.Tlk.GetString(1430), false);
            return;
        }
        // A keyed lock without its key never rolls and doesn't use up the tool.
        if (keyed)
        {
            SendFeedback(user, Data.Tlk.GetString(1431), false);
            ShowSecurityResult(target, user, SecurityResult.Impossible);
            PlaySoundSet(user, 24, SoundSetSource.Server);
            FailToOpenEvent(target, user);
            return;
        }

        // Next(1, 21) gives 1 to 20.
        var roll = user.InCombat ? Random.Next(1, 21) : 20;
        var skill = CharacterRules.SkillRank(this, user, Skill.Security) + SecurityToolBonus(tool, property);
        // The DC is at least 1. E.g. roll 20 plus skill 8 against DC 25 gives 28, a success.
        var dc = Math.Max(1, OpenLockDC(target));
        var success = roll + skill >= dc;
        var result = success
            ? SecurityResult.Success
            : user.InCombat
                ? SecurityResult.FailedInCombat
                : dc >= ImpossibleLockDC
                    ? SecurityResult.Impossible
                    : SecurityResult.SkillTooLow;
        if (result != SecurityResult.Impossible)
        {
            SendFeedback(user, SecurityRollLine(user, roll, skill, dc, success), false);
        }
        UnlockResultBark(user, success);
        ShowSecurityResult(target, user, result);
        if (success)
        {
            Unlock(target, user);
            PostUnlockEvent(target, user);
            // 5 XP per leader level below the DC threshold, 10 at or above it.
            AwardSkillXp(user, dc, 5, 10);
        }
        else
        {
            PostFailedUnlock(target, user);
        }
        // The tool is used up whether the pick succeeds or fails.
        UseUpSecurityTool(tool, user);
    }

    /// <summary>Skill XP for the party under the level-cap rules: the low or the high amount,
    /// by whether the DC is under the leader's total level plus 20, times that level.</summary>
    internal void AwardSkillXp(CreatureObject user, int dc, int low, int high)
    {
        if (!TslRules.LevelCap(Data) || !IsPartyMember(user) || Leader is not { } leader)
        {
            return;
        }
        var level = LevelRules.TotalLevel(leader);
        // E.g. leader level 8: DC 25 is under 28, giving 5 × 8 = 40; DC 30 gives 10 × 8 = 80.
        var amount = (dc < level + 20 ? low : high) * level;
        if (Trace) Log($"[trace] {Time:0.00}s skill XP {amount} ({user}, DC {dc}, leader level {level})");
        AddPartyXP(amount, XpSource.Skill);
    }

    /// <summary>Shows the leader's failed attempt over the target as a temporary name for
    /// five seconds.</summary>
    internal void ShowSecurityResult(GameObject target, CreatureObject user, SecurityResult result)
    {
        // Only the leader's attempts show; Succeeded maps to null and shows nothing.
        if (user != Leader)
        {
            return;
        }
        var strref = result switch
        {
            SecurityResult.FailedInCombat => (uint?)FailureStrRef,
            SecurityResult.SkillTooLow => (uint)SkillTooLowStrRef,
            SecurityResult.Impossible => (uint)ImpossibleStrRef,
            _ => null
        };
        if (strref is not { } word)
        {
            return;
        }
        target.TemporaryName = SecurityResultName(Data.Tlk.GetString(SecurityStrRef), Data.Tlk.GetString(word));
        target.TemporaryNameUntil = Time + FeedbackTextSeconds;
    }

    /// <summary>The label "Action *Word*" with the word capitalized; a label longer than 20
    /// characters shows the word alone.</summary>
    public static string SecurityResultName(string action, string word)
    {
        // An empty word is left as it is, so word[0] is never read on it.
        if (word.Length > 0 && char.IsLower(word[0]))
        {
            word = char.ToUpperInvariant(word[0]) + word[1..];
        }
        var line = $"{action} *{word}*";
        // E.g. "Pick" and "failed" give "Pick *Failed*", 13 characters; past 20 characters only
        // "*Failed*" shows.
        return line.Length <= 20 ? line : $"*{word}*";
    }

    /// <summary>The security roll's feedback line: who, the result, the total, the roll, the
    /// skill and the DC.</summary>
    internal string SecurityRollLine(CreatureObject user, int roll, int skill, int dc, bool success)
    {
        var prompt = Data.Tlk.GetString(SecurityStrRef);
        return Data.Tlk.GetString(1408).Replace("<CUSTOM0>", user.Name)
            .Replace("<CUSTOM1>", Data.Tlk.GetString(success ? 1392u : FailureStrRef))
            .Replace("<CUSTOM2>", prompt)
            .Replace("<CUSTOM3>", (roll + skill).ToString())
            .Replace("<CUSTOM4>", roll.ToString())
            .Replace("<CUSTOM5>", skill < 0 ? "-" : "+")
            .Replace("<CUSTOM6>", prompt)
            .Replace("<CUSTOM7>", Math.Abs(skill).ToString())
            .Replace("<CUSTOM8>", dc.ToString());
    }

    /// <summary>Opens a lock with a carried key, destroying the key if the lock removes it.</summary>
    private bool UseKey(CreatureObject user, string keyName, bool autoRemoveKey)
    {
        var key = FindKey(user, keyName);
        if (key == null)
        {
            return false;
        }
        // The feedback goes out before the key is destroyed, and the key is kept unless the lock
        // removes it.
        SendFeedback(user, Data.Tlk.GetString(1432), false);
        if (autoRemoveKey)
        {
            Destroy(key);
        }
        return true;
    }

    /// <summary>Whether the key is carried: in the party's repository when the user shares
    /// it, else in the user's own inventory.</summary>
    public bool CarriesKey(CreatureObject user, string keyName)
        => FindKey(user, keyName) != null;

    /// <summary>A carried copy of the key, or null.</summary>
    private ItemObject? FindKey(CreatureObject user, string keyName)
    {
        // An empty key name never matches any item.
        if (keyName.Length == 0)
        {
            return null;
        }
        // The repository is searched by tag. The inventory search ignores case and skips destroyed
        // items.
        return UsesPartyRepository(user)
            ? PartyRepository.FindByTag(keyName)
            : user.Inventory.FirstOrDefault(i => !i.Destroyed
                && i.Tag.Equals(keyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Unlocks a door (and opens it) or a placeable (opening its inventory for the
    /// player or the leader).</summary>
    private void Unlock(GameObject target, CreatureObject user)
    {
        switch (target)
        {
            case DoorObject door:
                door.Locked = false;
                OpenDoor(door, user, door.OpenSideFor(user.Position));
                break;
            case PlaceableObject placeable:
                placeable.Locked = false;
                // Only the player or the leader gets the container opened; anyone else just
                // unlocks it.
                if (placeable.Template.HasInventory && (user.IsPC || user == Leader))
                {
                    OpenContainer(placeable, user, ActionQueue.NewGroup);
                }
                break;
        }
    }

    /// <summary>Locks a door or placeable: one without a close DC can't be locked, a locked
    /// one shows that it is, one that needs a key fails to open, and a creature locking
    /// something else rolls its Security skill against the close DC.</summary>
    public bool ResolveLock(GameObject target, GameObject actor)
    {
        var (locked, keyed, dc) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired, door.Template.CloseLockDC),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired,
                placeable.Template.CloseLockDC),
            _ => (false, false, -1)
        };
        // A negative close DC means no lock. Targets other than doors and placeables get -1 here,
        // so only doors and placeables reach the cast below.
        if (dc < 0)
        {
            return false;
        }
        if (locked)
        {
            // Only the leader is told the target is already locked.
            if (actor is CreatureObject && actor == Leader)
            {
                ShowLocked(target);
            }
            return false;
        }
        if (keyed)
        {
            FailToOpenEvent(target, actor, false);
            return false;
        }
        // A creature locking itself, and any non-creature, skips the roll.
        if (actor is CreatureObject locker && actor != target)
        {
            var roll = locker.InCombat ? Random.Next(1, 21) : 20;
            var skill = CharacterRules.SkillRank(this, locker, Skill.Security);
            // The DC is floored at 1 only for this roll.
            dc = Math.Max(1, dc);
            var success = roll + skill >= dc;
            SendFeedback(locker, SecurityRollLine(locker, roll, skill, dc, success), false);
            if (!success)
            {
                // A failed lock changes nothing and fires no event.
                return false;
            }
        }
        switch (target)
        {
            case DoorObject door:
                door.Locked = true;
                break;
            case PlaceableObject placeable:
                placeable.Locked = true;
                break;
        }
        ((SituatedObject)target).LastLocker = actor.Id;
        // LastLocker is set first, so OnLock can read who locked it.
        FireEvent(target, "OnLock");
        return true;
    }

    public void HackCloseDoor(GameObject target)
    {
        if (target is DoorObject door)
        {
            door.CloseAtOnce();
        }
    }

    /// <summary>Shows a feedbacktext row's string over the object for five seconds.</summary>
    public void DisplayFeedbackText(GameObject obj, int row)
    {
        var table = Data.Get2DA("feedbacktext");
        // A row outside the table, or a missing or non-positive strref, shows ExeWords.BadStrRef.
        var strref = row >= 0 && row < table.RowCount ? (table.GetInt(row, "strref") ?? 0) : 0;
        obj.TemporaryName = strref > 0 ? Data.Tlk.GetString((uint)strref) : ExeWords.BadStrRef;
        obj.TemporaryNameUntil = Time + 5;
    }

    /// <summary>Whether a conversation or the creature's own uncommandable state holds it.</summary>
    internal bool ScriptHolds(CreatureObject creature)
        => Conversation is { Ended: false } || !creature.Commandable;

    /// <summary>How many traps party members have found.</summary>
    public int MineFinds { get; private set; }

    internal void AddTrapDetector(TriggerObject trap, CreatureObject creature)
    {
        // A creature counts once per trap, and only party members add to MineFinds.
        if (trap.DetectedBy.Add(creature.Id) && IsPartyMember(creature))
        {
            MineFinds++;
        }
    }

    /// <summary>Whether a mover plans its path around known mines.</summary>
    internal bool PlansRoundMines(CreatureObject mover)
        => Traps.Count > 0 && IsPartyMember(mover) && !ScriptHolds(mover);

    /// <summary>The party-detected traps in the member's area that are hostile to it and
    /// have a polygon.</summary>
    internal void CollectMines(CreatureObject member, List<TriggerObject> mines)
    {
        // The caller's list is reused, so it is cleared before filling.
        mines.Clear();
        var traps = Traps;
        for (var i = 0; i < traps.Count; i++)
        {
            var trap = traps[i];
            // DetectedBy.Count is the cheap test, done before the party scan. A polygon needs at
            // least three corners.
            if (trap.DetectedBy.Count > 0 && !trap.Destroyed && trap.AreaId == member.AreaId
                && trap.Area?.Polygon is { Length: >= 3 }
                && PartyDetected(trap) && TrapHostileTo(trap, member))
            {
                mines.Add(trap);
            }
        }
    }

    /// <summary>A walkable, unblocked spot just outside the mine the spot lies on, or null
    /// when the spot is clear of mines or no such spot is found.</summary>
    internal Vector3? SpotOffMines(CreatureObject creature, Vector3 spot, List<TriggerObject> mines)
    {
        var walkmesh = Walkmesh;
        if (walkmesh == null || NearMine(creature, new Vector2(spot.X, spot.Y), mines) is not { } mine)
        {
            return null;
        }
        var polygon = mine.Area.Polygon;
        var center = Vector2.Zero;
        foreach (var corner in polygon)
        {
            center += corner;
        }
        // The center is the average of the corners. The radius below is the farthest corner plus
        // personal space plus 0.1, so the circle encloses the whole polygon. E.g. corners at (±1,
        // ±1) with personal space 0.5 give 1.414 + 0.6 = 2.014.
        center /= polygon.Length;
        var radius = 0f;
        foreach (var corner in polygon)
        {
            radius = MathF.Max(radius, Vector2.Distance(center, corner));
        }
        radius += creature.PersonalSpace + 0.1f;
        var away = MathF.Atan2(spot.Y - center.Y, spot.X - center.X);
        var blockers = CreatureCollision.Blockers(this, creature);
        for (var i = 0; i < 12; i++)
        {
            // Alternate to either side of the way out, 30 degrees a step.
            var angle = away + (i + 1) / 2 * (i % 2 == 0 ? 1 : -1) * (MathF.PI / 6);
            var point = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            // A point outside this mine can still lie on another one.
            if (NearMine(creature, point, mines) != null)
            {
                continue;
            }
            // The original spot's height is the reference, and the returned height is the walkmesh
            // floor there.
            if (!walkmesh.IsPositionWalkable(point, spot.Z, creature.PersonalSpace, creature.Size.Height, out var floor))
            {
                continue;
            }
            var clear = true;
            foreach (var other in blockers)
            {
                // The mover itself is skipped; every other blocker must be at least contact
                // distance from the point.
                clear &= other == creature
                    || Vector2.Distance(new Vector2(other.Position.X, other.Position.Y), point)
                        >= CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other);
            }
            if (clear)
            {
                return new Vector3(point, floor);
            }
        }
        return null;
    }

    private static TriggerObject? NearMine(CreatureObject creature, Vector2 point, List<TriggerObject> mines)
    {
        foreach (var mine in mines)
        {
            // The first mine within personal space of the point is returned, not the nearest.
            if (MineGeometry.Distance(mine.Area.Polygon, point) <= creature.PersonalSpace)
            {
                return mine;
            }
        }
        return null;
    }

    private bool PartyDetected(TriggerObject trap)
    {
        var members = PartyMembers;
        for (var i = 0; i < members.Count; i++)
        {
            if (trap.DetectedBy.Contains(members[i].Id))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The bonus a tool's index-th passive property adds to Security: its cost value
    /// when installed, else nothing.</summary>
    public static int SecurityToolBonus(ItemObject? tool, int index)
    {
        if (tool == null || tool.Destroyed || index < 0)
        {
            return 0;
        }
        // Only passive properties count toward the index. E.g. with [active, passive A, passive
        // B], index 1 selects B.
        var i = 0;
        foreach (var property in tool.Properties)
        {
            if (!ItemPropertyRows.IsPassive(property.Property))
            {
                continue;
            }
            if (i++ == index)
            {
                return tool.IsInstalled(property) ? property.CostValue : 0;
            }
        }
        return 0;
    }

    /// <summary>Whether the item is a security tool: of the security item type with its
    /// unlock property installed.</summary>
    public bool IsSecurityTool(ItemObject item) => !item.Destroyed
        && item.BaseInt(Data, "itemtype") == SecurityToolItemType
        && item.HasInstalledProperty(ItemPropertyRows.ThievesTools);

    /// <summary>The security tools the leader can use on the target.</summary>
    public void SecurityTools(GameObject target, CreatureObject leader, List<ItemObject> into)
    {
        into.Clear();
        // The list is left empty when the target offers no security.
        if (!TargetBoxes.OffersSecurity(this, target, leader))
        {
            return;
        }
        foreach (var item in RepositoryOf(leader))
        {
            if (IsSecurityTool(item))
            {
                into.Add(item);
            }
        }
    }

    /// <summary>One use out of a stacked tool; the last one is detached and destroyed.</summary>
    private void UseUpSecurityTool(ItemObject? tool, CreatureObject user)
    {
        // Only a tool still in the user's repository is used up.
        if (tool == null || tool.Destroyed || !RepositoryOf(user).Contains(tool))
        {
            return;
        }
        if (Trace) Log($"[trace] {Time:0.00}s security tool {tool.TemplateResRef} used by {user} (stack {tool.StackSize})");
        if (tool.StackSize > 1)
        {
            tool.StackSize--;
            return;
        }
        // The last use detaches the tool before its destroy event is posted.
        ItemRules.Detach(tool, this);
        PostDestroyEvent(tool, 0, user.Id);
    }

    /// <summary>Whether the mover can walk straight from one point to the other: on the
    /// walkmesh and past the other creatures.</summary>
    public bool WalkableLine(CreatureObject mover, Vector3 from, Vector3 to)
    {
        var start = new Vector2(from.X, from.Y);
        var end = new Vector2(to.X, to.Y);
        // Start and end on the same spot count as walkable.
        if (Vector2.DistanceSquared(start, end) < 1e-10f)
        {
            return true;
        }
        // Without a walkmesh only the creatures are tested.
        if (Walkmesh is { } walkmesh && !walkmesh.LineWalkable(from, end, mover.PersonalSpace))
        {
            return false;
        }
        return CreatureCollision.Test(CreatureCollision.Blockers(this, mover), start, end, mover,
            null, null, false, false) == null;
    }

    /// <summary>The walkmesh floor under the point, or 0 when there is none.</summary>
    public float FloorHeight(Vector2 point, float referenceZ)
        => Walkmesh is { } walkmesh && walkmesh.TryFindFloor(point, referenceZ, out var floor) ? floor : 0f;

    public void SetAreaFogColor(Vector3 color)
    {
        // Each channel is held to 0..1.
        Fog = Fog with { Color = Vector3.Clamp(color, Vector3.Zero, Vector3.One) };
    }

    /// <summary>Whether a transition is waiting out its fade before the module change.</summary>
    public bool TransitionPending { get; private set; }
    /// <summary>Identifies the pending transition, so a delayed commit from another one is ignored.</summary>
    public byte PendingTransitionId { get; private set; }

    private void SetTransitionPending(bool pending, byte id)
    {
        TransitionPending = pending;
        // 0 means no pending transition.
        PendingTransitionId = pending ? id : (byte)0;
    }

    private byte NextTransitionId()
    {
        // Wraps from 255 to 1, skipping 0, so an issued id never matches the cleared state.
        _lastTransitionId = (byte)(_lastTransitionId == 255 ? 1 : _lastTransitionId + 1);
        return _lastTransitionId;
    }

    /// <summary>Whether the party may cross a transition: in TSL everyone must be standing,
    /// otherwise everyone must be within the combat log range of the leader.</summary>
    public bool IsPartyGathered()
    {
        if (Leader is not { } leader)
        {
            // With no leader the party always counts as gathered.
            return true;
        }
        // In TSL a knocked-out leader or member blocks the crossing.
        if (IsTsl)
        {
            // In TSL distance doesn't matter, only hit points.
            if (leader.CurrentHitPoints < 1)
            {
                return false;
            }
            for (var i = 0; i < PartyMembers.Count; i++)
            {
                if (PartyMembers[i].CurrentHitPoints < 1)
                {
                    return false;
                }
            }
            return true;
        }
        // Any member out of the combat log range holds the crossing.
        var player = Player;
        // The player is tested on its own. Party ids without a live creature are skipped.
        if (player is { Destroyed: false } &&
            Vector3.DistanceSquared(player.Position, leader.Position) > CombatLogRangeSquared)
        {
            return false;
        }
        foreach (var id in Party.Members)
        {
            if (_partyCreatures.TryGetValue(id, out var member) && !member.Destroyed &&
                Vector3.DistanceSquared(member.Position, leader.Position) > CombatLogRangeSquared)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The transition flow: the party's crossing fades out, and half a second later
    /// the delayed commit requests the module change (or clears the fade for a dead creature).</summary>
    public void HandleTransitionEvent(GameObject exit, TransitionLink? link, GameObject entering, byte id = 0)
    {
        // A non-creature or a running conversation cancels any pending transition.
        if (entering is not CreatureObject warped
            || Conversation is { Ended: false })
        {
            if (TransitionPending)
            {
                // The fade raised for the pending transition is lowered with it.
                RaiseFade(false, 0f, 0f, Vector3.Zero);
            }
            SetTransitionPending(false, 0);
            return;
        }
        // A link without a module is ignored and leaves the pending state untouched.
        if (link is not { Module.Length: > 0 } target)
        {
            return;
        }
        if (!TransitionPending)
        {
            // Only the player or the leader can start a crossing.
            if (!warped.IsPC && warped != Leader)
            {
                return;
            }
            // An ungathered party fails the crossing and runs the fail script.
            if (!IsPartyGathered())
            {
                Log($"transition by {exit}: the party isn't gathered ({TransitionFailScript})");
                RunScript(TransitionFailScript, warped.Id);
                return;
            }
            var next = NextTransitionId();
            // The commit lands half a second after the fade starts.
            var creatureId = warped.Id;
            // The delayed call looks the creature up again by id. If that no longer yields a
            // creature, the first check cancels the transition.
            After(TransitionDelaySeconds, () => HandleTransitionEvent(exit, target, Get(creatureId), next));
            RaiseFade(true, 0f, TransitionFadeSeconds, Vector3.Zero);
            SetTransitionPending(true, next);
            Unpause(PauseSource.Player);
            Log($"transition by {exit} to {target.Module}/{target.TargetTag} pending ({next})");
            return;
        }
        // A delayed commit from an earlier transition carries a stale id and does nothing.
        if (id != PendingTransitionId)
        {
            return;
        }
        if (warped.IsDead)
        {
            // A dead creature clears the fade and stays in the module.
            RaiseFade(false, 0f, 0f, Vector3.Zero);
        }
        else
        {
            RequestModuleChange(new(target.Module, target.TargetTag, []));
        }
        // Either way the commit lands once.
        SetTransitionPending(false, 0);

    }

    /// <summary>A click on a door: a transition door crosses like a transition, any other
    /// runs its <c>OnClick</c> event.</summary>
    public void DoorClicked(DoorObject door, CreatureObject clicker)
    {
        // LastEntered is set before the click runs, so the transition or OnClick sees it.
        door.LastEntered = clicker.Id;
        if (door.IsAreaTransition)
        {
            HandleTransitionEvent(door, door.Link, clicker);
        }
        else
        {
            FireEvent(door, "OnClick");
        }
    }

    /// <summary>One trigger poll per fixed step: each creature that moved, was placed, or has
    /// corners to test updates its subareas.</summary>
    private void UpdateTriggers()
    {
        var candidates = _triggerCreatures;
        Snapshot(candidates);
        SnapshotSubareas();
        Snapshot(_doorBuffer);
        foreach (var candidate in candidates)
        {
            if (candidate.Destroyed)
            {
                continue;
            }
            var at = candidate.Position;
            var tested = candidate.SubareaTestedAt;
            var testedCorners = candidate.SubareaCorners;
            // A creature is tested if it moved, was just placed, or has corners waiting.
            if (tested != at || candidate.SubareaPlaced || (testedCorners?.Count ?? 0) > 0)
            {
                // A placed creature is tested as if it had no previous position.
                if (candidate.SubareaPlaced)
                {
                    // With no previous position, no step time is passed either.
                    tested = null;
                }
                candidate.SubareaTestedAt = at;
                candidate.SubareaPlaced = false;
                UpdateSubareas(candidate,
                    tested is { } t ? new Vector2(t.X, t.Y) : null, new Vector2(at.X, at.Y),
                    tested is null ? null : _stepDt, testedCorners);
                // The corners are used once and cleared here.
                testedCorners?.Clear();
            }
        }
    }
}
