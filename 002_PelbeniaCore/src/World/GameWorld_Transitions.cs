using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Runs up to 16 actions from the head of an object's queue this frame. Each new action
    /// starts where the one before it ended, so several short ones can share a frame.
    /// </summary>
    private void RunActionPass(GameObject obj, float dt)
    {
        // NaN means no action has finished yet this pass; once one finishes, the next fresh action
        // starts where that one ended.
        double lastEnd = double.NaN;
        bool lastTimed = false;
        // The frame covers [Time - dt, Time]; start times are kept inside this window so they
        // don't land before the frame began.
        double passStart = Time - dt;
        // The cap of 16 bounds the work per object per frame even if actions keep completing
        // immediately or keep moving themselves to the tail.
        for (int step = 0; step < 16; step++)
        {
            LinkedListNode<ObjectAction>? node = obj.Actions.First;
            if (node == null)
            {
                break;
            }
            ObjectAction action = node.Value;
            bool fresh = double.IsNaN(action.StartTime);
            if (fresh)
            {
                // Order of preference: the previous action's end, then when this action was
                // queued, then the start of the frame.
                double start = !double.IsNaN(lastEnd) ? lastEnd
                    : double.IsNaN(action.QueuedAt) ? passStart
                    : action.QueuedAt;
                // Clamped to the frame window. After a completed action the upper bound stretches
                // one second past Time so a chain can run slightly ahead; e.g. at Time 10 with no
                // prior end, a QueuedAt of 3 becomes the frame start.
                action.StartTime = Math.Clamp(start, passStart,
                    double.IsNaN(lastEnd) ? Time : Time + ReferenceFrameGrid.Seconds(1L));
                // Records whether the previous action ended at a timed end, so a chain of timed
                // actions keeps that flag even when this one has no EndTime.
                action.StartsAtTimedEnd = lastTimed;
            }
            using Profiler.ScopeHandle scope = Profiler.Enabled
                ? Profiler.Scope("Action", action.GetType().Name)
                : default;
            if (obj is CreatureObject actor)
            {
                NoteCombatScriptAction(actor, action);
            }
            // Update may add to or remove from the queue, so the node is checked again before
            // being moved or removed.
            bool done = action.Update(this, obj, dt);
            if (action.MoveToTail)
            {
                action.MoveToTail = false;
                // Only an unfinished action still in the list is rotated; AddLastRaw takes the
                // same node back. The next step then looks at the new head.
                if (!done && obj.Actions.Holds(node))
                {
                    obj.Actions.Remove(node);
                    obj.Actions.AddLastRaw(node);
                    continue;
                }
            }
            if (!done)
            {
                // An unfinished action can let the pass move on to the next one this frame. The
                // flag is cleared so it applies only once.
                if (action.ContinuesPass)
                {
                    action.ContinuesPass = false;
                    continue;
                }
                // The head action is still running, so later actions must wait; the idle reset
                // below is skipped as well.
                return;
            }
            // Only a fresh action may end before its own start. One carried over from an earlier
            // frame can end no earlier than this frame's start.
            double earliest = fresh ? action.StartTime : passStart;
            // EndTime is kept between earliest and Time, or up to a second past Time when
            // EndsAhead is set. Math.Max keeps the bounds in order if earliest is already past
            // Time. Without an EndTime, a fresh action ends at its start and a carried-over one
            // ends at Time.
            lastEnd = action.EndTime is double end
                ? Math.Clamp(end, earliest, Math.Max(earliest, action.EndsAhead ? Time + ReferenceFrameGrid.Seconds(1L) : Time))
                : fresh ? action.StartTime : Time;
            lastTimed = action.EndTime.HasValue || fresh && action.StartsAtTimedEnd;
            if (obj.Actions.Holds(node))
            {
                obj.Actions.Remove(node);
            }
            Stalls.ActionDone(obj, action);
            if (action.EndsUpdate)
            {
                // EndsUpdate stops the pass so nothing else runs this frame after this action.
                break;
            }
        }
        // Reached only when the pass broke or used up its steps. A creature with an empty queue is
        // returned to idle motion.
        if (obj is CreatureObject creature && creature.Actions.Count == 0 && creature.Motion != CreatureMotion.Idle)
        {
            creature.Motion = CreatureMotion.Idle;
        }
        ForgetTargetsWhenIdle(obj);
    }

    /// <summary>A creature with nothing left to do drops its attack and spell targets.</summary>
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

    /// <summary>
    /// Queues an attempt to open a lock; creatures need the Security skill, and a tool
    /// is only spent on something that is actually locked.
    /// </summary>
    public bool UseSecurity(GameObject target, GameObject user, ItemObject? tool = null)
    {
        // A tool is never spent on something already open, so the call is refused before anything
        // is queued.
        if (tool != null && !IsLocked(target))
        {
            return false;
        }
        if (user is CreatureObject creature && !CharacterRules.HasSkill(this, creature, Skill.Security))
        {
            SendFeedback(creature, Data.Tlk.GetString(1435u), false);
            return false;
        }
        if (!user.Commandable)
        {
            return false;
        }
        // A creature makes a skill attempt; any other kind of user queues the object's own unlock.
        ObjectAction action = user is CreatureObject
            ? new SecurityAction(target, tool, 0)
            : new ObjectUnlockAction(target);
        user.Actions.AddLast(action);
        return true;
    }

    private static bool IsLocked(GameObject target) => target switch
    {
        DoorObject door => door.Locked,
        PlaceableObject placeable => placeable.Locked,
        _ => false,
    };

    /// <summary>An object unlocking itself; a lock that needs a key fails instead.</summary>
    public void ResolveObjectUnlock(GameObject target, GameObject actor)
    {
        (bool locked, bool keyRequired) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired),
            _ => (false, false),
        };
        if (!locked)
        {
            return;
        }
        if (keyRequired)
        {
            FailToOpenEvent(target, actor);
            return;
        }
        // Only an object unlocking itself proceeds; another actor on this path leaves the lock as
        // it is.
        if (target != actor)
        {
            return;
        }
        if (target is DoorObject lockedDoor)
        {
            lockedDoor.Locked = false;
            OpenDoor(lockedDoor, actor, lockedDoor.OpenSideFor(actor.Position));
        }
        else if (target is PlaceableObject lockedPlaceable)
        {
            lockedPlaceable.Locked = false;
        }
    }

    /// <summary>
    /// A creature's attempt at a lock: a carried key opens it outright, otherwise a
    /// Security roll (taking 20 out of combat) plus the tool's bonus against the lock's DC.
    /// </summary>
    public void ResolveSecurity(GameObject target, CreatureObject user, ItemObject? tool = null, int property = 0)
    {
        (bool locked, bool keyRequired, string keyName, bool autoRemoveKey, int dc) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired, door.Template.KeyName,
                door.Template.AutoRemoveKey, door.Template.OpenLockDC),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired, placeable.Template.KeyName,
                placeable.Template.AutoRemoveKey, placeable.Template.OpenLockDC),
            _ => (false, false, "", false, 0),
        };
        // A key is checked before the locked or key-required tests, so a carried key beats a
        // key-required lock.
        if (locked && UseKey(user, keyName, autoRemoveKey))
        {
            Unlock(target, user);
            return;
        }
        if (!locked)
        {
            SendFeedback(user, Data.Tlk.GetString(1430u), false);
            return;
        }
        if (keyRequired)
        {
            SendFeedback(user, Data.Tlk.GetString(1431u), false);
            ShowSecurityResult(target, user, SecurityResult.Impossible);
            PlaySoundSet(user, 24, SoundSetSource.Server, null);
            FailToOpenEvent(target, user);
            return;
        }
        // Out of combat the roll is taken as 20. In combat it is a d20 from 1 to 20, since the
        // upper bound of Random.Next is exclusive.
        int roll = user.InCombat ? Random.Next(1, 21) : 20;
        int skill = CharacterRules.SkillRank(this, user, Skill.Security, null) + SecurityToolBonus(tool, property);
        // A DC of 0 or less counts as 1.
        dc = Math.Max(1, dc);
        bool success = roll + skill >= dc;
        SecurityResult result = success ? SecurityResult.Success
            : user.InCombat ? SecurityResult.FailedInCombat
            : dc >= 60 ? SecurityResult.Impossible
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
            AwardSkillXp(user, dc, 5, 10);
        }
        // The tool is used up whether the attempt succeeds or fails.
        UseUpSecurityTool(tool, user);
    }

    /// <summary>
    /// Party experience for a skill success, per leader level: <paramref name="low"/> when the
    /// DC is below the leader's level plus 20, otherwise <paramref name="high"/>.
    /// </summary>
    internal void AwardSkillXp(CreatureObject user, int dc, int low, int high)
    {
        if (!TslRules.LevelCap(Data) || !IsPartyMember(user) || Leader is not { } leader)
        {
            return;
        }
        int level = LevelRules.TotalLevel(leader);
        // Example: with a leader at level 8 and DC 25, 25 < 28, so the award is low × 8, e.g. 5 ×
        // 8 = 40.
        int xp = (dc < level + 20 ? low : high) * level;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s skill XP {xp} ({user}, DC {dc}, leader level {level})");
        }
        AddPartyXP(xp, XpSource.Skill, true);
    }

    /// <summary>Shows a failed attempt by the leader over the target's name for five seconds.</summary>
    internal void ShowSecurityResult(GameObject target, CreatureObject user, SecurityResult result)
    {
        if (user != Leader)
        {
            return;
        }
        uint? word = result switch
        {
            SecurityResult.FailedInCombat => 1393u,
            SecurityResult.SkillTooLow => 1519u,
            SecurityResult.Impossible => 1370u,
            _ => null,
        };
        if (word is not uint strRef)
        {
            return;
        }
        // Data.Tlk string 329 is also the skill name used in the roll line.
        target.TemporaryName = SecurityResultName(Data.Tlk.GetString(329u), Data.Tlk.GetString(strRef));
        target.TemporaryNameUntil = Time + 5d;
    }

    /// <summary>"Action *Word*", or just "*Word*" when that runs past 20 characters.</summary>
    public static string SecurityResultName(string action, string word)
    {
        // The word is capitalised so the marked result reads as a heading.
        if (word.Length > 0 && char.IsLower(word[0]))
        {
            word = char.ToUpperInvariant(word[0]) + word[1..];
        }
        string name = action + " *" + word + "*";
        // Example: if "Security *Impossible*" runs past 20 characters, only "*Impossible*" is
        // shown.
        return name.Length <= 20 ? name : "*" + word + "*";
    }

    private bool UseKey(CreatureObject user, string keyName, bool autoRemoveKey)
    {
        ItemObject? key = FindKey(user, keyName);
        if (key == null)
        {
            return false;
        }
        SendFeedback(user, Data.Tlk.GetString(1432u), false);
        if (autoRemoveKey)
        {
            Destroy(key);
        }
        return true;
    }

    public bool CarriesKey(CreatureObject user, string keyName)
    {
        return FindKey(user, keyName) != null;
    }

    private ItemObject? FindKey(CreatureObject user, string keyName)
    {
        // An empty key name never matches, so a lock without a key name can't be opened by a key.
        if (keyName.Length == 0)
        {
            return null;
        }
        // For users who share the party repository, the key is looked up there instead of in the
        // user's own inventory.
        if (UsesPartyRepository(user))
        {
            return PartyRepository.FindByTag(keyName);
        }
        return user.Inventory.FirstOrDefault(item =>
            !item.Destroyed && item.Tag.Equals(keyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The feedback line spelling out a Security roll against its DC.</summary>
    internal string SecurityRollLine(CreatureObject user, int roll, int skill, int dc, bool success)
    {
        string skillName = Data.Tlk.GetString(329u);
        // Format string 1408 has two slots for the skill name. The sign is written separately and
        // the skill is given as its absolute value, so a negative skill reads "- 3" instead of "+
        // -3".
        string outcome = Data.Tlk.GetString(success ? 1392u : (uint)FailureStrRef);
        return Data.Tlk.GetString(1408u)
            .Replace("<CUSTOM0>", user.Name)
            .Replace("<CUSTOM1>", outcome)
            .Replace("<CUSTOM2>", skillName)
            .Replace("<CUSTOM3>", (roll + skill).ToString())
            .Replace("<CUSTOM4>", roll.ToString())
            .Replace("<CUSTOM5>", skill < 0 ? "-" : "+")
            .Replace("<CUSTOM6>", skillName)
            .Replace("<CUSTOM7>", Math.Abs(skill).ToString())
            .Replace("<CUSTOM8>", dc.ToString());
    }

    /// <summary>Unlocks and opens a door, or unlocks a container and opens it for the player.</summary>
    private void Unlock(GameObject target, CreatureObject user)
    {
        if (target is DoorObject door)
        {
            door.Locked = false;
            OpenDoor(door, user, door.OpenSideFor(user.Position));
            return;
        }
        if (target is not PlaceableObject placeable)
        {
            return;
        }
        placeable.Locked = false;
        // Only the player character or the leader get the container window opened for them.
        if (placeable.Template.HasInventory && (user.IsPC || user == Leader))
        {
            OpenContainer(placeable, user, 65535);
        }
    }

    /// <summary>
    /// Locks a door or placeable that has a close-lock DC; a creature other than the
    /// target itself has to make the Security roll.
    /// </summary>
    public bool ResolveLock(GameObject target, GameObject actor)
    {
        (bool locked, bool keyRequired, int dc) = target switch
        {
            DoorObject door => (door.Locked, door.Template.KeyRequired, door.Template.CloseLockDC),
            PlaceableObject placeable => (placeable.Locked, placeable.Template.KeyRequired, placeable.Template.CloseLockDC),
            _ => (false, false, -1),
        };
        // A negative close-lock DC means the object can't be locked. Anything other than a door or
        // placeable also falls here.
        if (dc < 0)
        {
            return false;
        }
        if (locked)
        {
            if (actor is CreatureObject && actor == Leader)
            {
                ShowLocked(target);
            }
            return false;
        }
        if (keyRequired)
        {
            FailToOpenEvent(target, actor);
            return false;
        }
        // An object locking itself needs no roll. This roll adds no tool bonus.
        if (actor is CreatureObject locker && actor != target)
        {
            int roll = locker.InCombat ? Random.Next(1, 21) : 20;
            int skill = CharacterRules.SkillRank(this, locker, Skill.Security, null);
            dc = Math.Max(1, dc);
            bool success = roll + skill >= dc;
            SendFeedback(locker, SecurityRollLine(locker, roll, skill, dc, success), false);
            if (!success)
            {
                return false;
            }
        }
        if (target is DoorObject shutDoor)
        {
            shutDoor.Locked = true;
        }
        else if (target is PlaceableObject shutPlaceable)
        {
            shutPlaceable.Locked = true;
        }
        target.LastLocker = actor.Id;
        FireEvent(target, "OnLock", null);
        return true;
    }

    public void HackCloseDoor(GameObject target)
    {
        if (target is DoorObject door)
        {
            door.CloseAtOnce();
        }
    }

    /// <summary>Shows a feedbacktext.2da row's string over an object for five seconds.</summary>
    public void DisplayFeedbackText(GameObject obj, int row)
    {
        TwoDATable table = Data.Get2DA("feedbacktext");
        // A row that is out of range, or has no strref or a strref of 0 or less, shows the
        // bad-strref text.
        int strRef = row >= 0 && row < table.RowCount ? table.GetInt(row, "strref") ?? 0 : 0;
        obj.TemporaryName = strRef > 0 ? Data.Tlk.GetString((uint)strRef) : ExeWords.BadStrRef;
        obj.TemporaryNameUntil = Time + 5d;
    }

    /// <summary>Whether a conversation or a script currently has the creature in hand.</summary>
    internal bool ScriptHolds(CreatureObject creature)
    {
        return Conversation is { Ended: false } || !creature.Commandable;
    }

    /// <summary>How many mines the party has detected.</summary>
    public int MineFinds { get; private set; }

    internal void AddTrapDetector(TriggerObject trap, CreatureObject creature)
    {
        // HashSet.Add returns false for a creature already counted, so each creature adds to
        // MineFinds at most once per trap. Only party members count.
        if (trap.DetectedBy.Add(creature.Id) && IsPartyMember(creature))
        {
            MineFinds++;
        }
    }

    internal bool PlansRoundMines(CreatureObject mover)
    {
        return Traps.Count > 0 && IsPartyMember(mover) && !ScriptHolds(mover);
    }

    /// <summary>The party-detected mines in the member's area that are hostile to it.</summary>
    internal void CollectMines(CreatureObject member, List<TriggerObject> mines)
    {
        mines.Clear();
        IReadOnlyList<TriggerObject> traps = Traps;
        for (int i = 0; i < traps.Count; i++)
        {
            TriggerObject trap = traps[i];
            if (trap.DetectedBy.Count > 0
                && !trap.Destroyed
                && trap.AreaId == member.AreaId
                && trap.Area?.Polygon is { Length: >= 3 }
                && PartyDetected(trap)
                && TrapHostileTo(trap, member))
            {
                mines.Add(trap);
            }
        }
    }

    /// <summary>
    /// A walkable, uncrowded spot just outside the mine that <paramref name="spot"/> lies on,
    /// trying twelve directions round the mine starting from the spot's; null when the spot
    /// isn't on a mine or nothing nearby will do.
    /// </summary>
    internal Vector3? SpotOffMines(CreatureObject creature, Vector3 spot, List<TriggerObject> mines)
    {
        AreaWalkmesh? walkmesh = Walkmesh;
        if (walkmesh == null)
        {
            return null;
        }
        TriggerObject? mine = NearMine(creature, new Vector2(spot.X, spot.Y), mines);
        if (mine == null)
        {
            return null;
        }
        Vector2[] polygon = mine.Area.Polygon;
        Vector2 centre = Vector2.Zero;
        foreach (Vector2 corner in polygon)
        {
            centre += corner;
        }
        // The centre is the average of the corners, and the radius is its distance to the farthest
        // corner. Together they form a circle that covers the polygon.
        centre /= polygon.Length;
        float radius = 0f;
        foreach (Vector2 corner in polygon)
        {
            radius = MathF.Max(radius, Vector2.Distance(centre, corner));
        }
        // Adding the creature's personal space plus 0.1 keeps candidate spots clear of the
        // NearMine test on this same mine.
        radius += creature.PersonalSpace + 0.1f;
        float heading = MathF.Atan2(spot.Y - centre.Y, spot.X - centre.X);
        List<CreatureObject> blockers = CreatureCollision.Blockers(this, creature);
        for (int attempt = 0; attempt < 12; attempt++)
        {
            // The angles alternate around the heading in 30° steps (0.5235988 rad): 0, +30, −30,
            // +60, −60 and so on up to +180. With twelve tries this covers the whole circle.
            float angle = heading + (attempt + 1) / 2 * (attempt % 2 == 0 ? 1 : -1) * 0.5235988f;
            Vector2 candidate = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            if (NearMine(creature, candidate, mines) != null
                || !walkmesh.IsPositionWalkable(candidate, spot.Z, creature.PersonalSpace, creature.Size.Height, out float floorZ))
            {
                continue;
            }
            bool clear = true;
            foreach (CreatureObject other in blockers)
            {
                // A blocker list may include the mover itself, so it is skipped.
                clear &= other == creature
                    || Vector2.Distance(new Vector2(other.Position.X, other.Position.Y), candidate)
                        >= CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, other);
            }
            if (clear)
            {
                return new Vector3(candidate, floorZ);
            }
        }
        return null;
    }

    private static TriggerObject? NearMine(CreatureObject creature, Vector2 point, List<TriggerObject> mines)
    {
        foreach (TriggerObject mine in mines)
        {
            if (MineGeometry.Distance(mine.Area.Polygon, point) <= creature.PersonalSpace)
            {
                return mine;
            }
        }
        return null;
    }

    private bool PartyDetected(TriggerObject trap)
    {
        IReadOnlyList<CreatureObject> members = PartyMembers;
        for (int i = 0; i < members.Count; i++)
        {
            if (trap.DetectedBy.Contains(members[i].Id))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsSecurityTool(ItemObject item)
    {
        return !item.Destroyed
            && (item.BaseInt(Data, "itemtype") ?? 0) == SecurityToolItemType
            && item.HasInstalledProperty(37);
    }

    /// <summary>The security tools the leader can use on the target, if it offers security at all.</summary>
    public void SecurityTools(GameObject target, CreatureObject leader, List<ItemObject> into)
    {
        into.Clear();
        if (!TargetBoxes.OffersSecurity(this, target, leader))
        {
            return;
        }
        foreach (ItemObject item in RepositoryOf(leader))
        {
            if (IsSecurityTool(item))
            {
                into.Add(item);
            }
        }
    }

    /// <summary>The bonus of the tool's passive property at <paramref name="index"/>, if it's installed.</summary>
    public static int SecurityToolBonus(ItemObject? tool, int index)
    {
        if (tool == null || tool.Destroyed || index < 0)
        {
            return 0;
        }
        int passive = 0;
        foreach (ItemProperty property in tool.Properties)
        {
            if (!ItemPropertyRows.IsPassive(property.Property))
            {
                continue;
            }
            if (passive++ == index)
            {
                return tool.IsInstalled(property) ? property.CostValue : 0;
            }
        }
        return 0;
    }

    /// <summary>Takes one from the tool's stack, destroying it when it was the last.</summary>
    private void UseUpSecurityTool(ItemObject? tool, CreatureObject user)
    {
        if (tool == null || tool.Destroyed || !RepositoryOf(user).Contains(tool))
        {
            return;
        }
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s security tool {tool.TemplateResRef} used by {user} (stack {tool.StackSize})");
        }
        if (tool.StackSize > 1)
        {
            tool.StackSize--;
            return;
        }
        ItemRules.Detach(tool, this);
        PostDestroyEvent(tool, 0f, user.Id, null, false);
    }

    /// <summary>Whether the mover can walk straight from one point to the other, past the walkmesh and other creatures.</summary>
    public bool WalkableLine(CreatureObject mover, Vector3 from, Vector3 to)
    {
        Vector2 start = new Vector2(from.X, from.Y);
        Vector2 end = new Vector2(to.X, to.Y);
        // Points that differ by less than 1e-5 in the plane count as the same spot and are always
        // walkable.
        if (Vector2.DistanceSquared(start, end) < 1e-10f)
        {
            return true;
        }
        if (Walkmesh is { } walkmesh && !walkmesh.LineWalkable(from, end, mover.PersonalSpace))
        {
            return false;
        }
        return CreatureCollision.Test(CreatureCollision.Blockers(this, mover), start, end, mover, null, null, false, false) is null;
    }

    /// <summary>The walkmesh floor's height under a point, or 0 where there's none.</summary>
    public float FloorHeight(Vector2 point, float referenceZ)
    {
        float floor = 0f;
        // A point with no floor gives 0, so a floor at height 0 and no floor look the same.
        return Walkmesh?.TryFindFloor(point, referenceZ, out floor) == true ? floor : 0f;
    }

    public void SetAreaFogColor(Vector3 color)
    {
        AreaFog fog = Fog;
        fog.Color = Vector3.Clamp(color, Vector3.Zero, Vector3.One);
        Fog = fog;
    }

    /// <summary>
    /// True while a transition has begun but its load hasn't been done, to keep a
    /// second transition firing from a trigger the party is still inside from starting
    /// another.
    /// </summary>
    public bool TransitionPending { get; private set; }

    /// <summary>The pending transition's ID; a re-run of an event must match it.</summary>
    public byte PendingTransitionId { get; private set; }

    private void SetTransitionPending(bool pending, byte id)
    {
        TransitionPending = pending;
        // The ID is cleared to 0 whenever nothing is pending. Because 0 is never issued, a stale
        // re-run can't match.
        PendingTransitionId = pending ? id : (byte)0;
    }

    /// <summary>
    /// The next transition ID, counting from 1 up to 255 and wrapping back to 1.
    /// </summary>
    private byte NextTransitionId()
    {
        // Zero is skipped so that it can mean "none".
        _lastTransitionId = (byte)(_lastTransitionId == byte.MaxValue ? 1 : _lastTransitionId + 1);
        return _lastTransitionId;
    }

    /// <summary>
    /// Whether the party is gathered enough to leave the area.
    /// </summary>
    public bool IsPartyGathered()
    {
        CreatureObject? leader = Leader;
        if (leader == null)
        {
            // With no leader there is no one to gather around, so leaving isn't blocked.
            return true;
        }
        if (IsTsl)
        {
            // TSL only refuses while the leader or a party member is down.
            if (leader.CurrentHitPoints < 1)
            {
                return false;
            }
            foreach (CreatureObject member in PartyMembers)
            {
                if (member.CurrentHitPoints < 1)
                {
                    return false;
                }
            }
            return true;
        }
        // KotOR measures the player and each spawned party member against the leader; a
        // member with no object can't hold it back.
        CreatureObject? player = Player;
        if (player is { Destroyed: false }
            && Vector3.DistanceSquared(player.Position, leader.Position) > CombatLogRangeSquared)
        {
            return false;
        }
        foreach (int id in Party.Members)
        {
            if (_partyCreatures.TryGetValue(id, out CreatureObject? member)
                && !member.Destroyed
                && Vector3.DistanceSquared(member.Position, leader.Position) > CombatLogRangeSquared)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Runs an area transition: either begins one (fading out and waiting half a second,
    /// under a new ID), or, for a re-run of the same event carrying that ID, performs the
    /// module change. Only the player character or the party leader begins one.
    /// </summary>
    public void HandleTransitionEvent(GameObject exit, TransitionLink? link, GameObject entering, byte id = 0)
    {
        if (entering is not CreatureObject crew || Conversation is { Ended: false })
        {
            // A non-creature, or an open conversation, cancels any pending transition and the
            // queued re-run then does nothing. A pending transition's fade is undone.
            if (TransitionPending)
            {
                RaiseFade(false, 0f, 0f, Vector3.Zero);
            }
            SetTransitionPending(false, 0);
            return;
        }
        if (link is not { Module.Length: > 0 } target)
        {
            return;
        }
        if (!TransitionPending)
        {
            if (!crew.IsPC && crew != Leader)
            {
                return;
            }
            if (!IsPartyGathered())
            {
                Log($"transition by {exit}: the party isn't gathered ({TransitionFailScript})");
                RunScript(TransitionFailScript, crew.Id);
                return;
            }
            byte next = NextTransitionId();
            uint creatureId = crew.Id;
            // The re-run looks the creature up again by ID after the delay. The ID passed in is
            // compared with PendingTransitionId later.
            After(0.5f, () => HandleTransitionEvent(exit, target, Get(creatureId)!, next));
            RaiseFade(true, 0f, 0.5f, Vector3.Zero);
            SetTransitionPending(true, next);
            // The player's pause is lifted so that the half-second delay and the fade actually
            // run.
            Unpause(PauseSource.Player);
            Log($"transition by {exit} to {target.Module}/{target.TargetTag} pending ({next})");
            return;
        }
        if (id != PendingTransitionId)
        {
            // A transition's been started since this one was queued; let that one finish.
            return;
        }
        if (!crew.IsDead)
        {
            RequestModuleChange(new ModuleChange(target.Module, target.TargetTag, Array.Empty<string>()));
        }
        else
        {
            // If the creature died while the transition waited, the fade is undone and the module
            // change is not made.
            RaiseFade(false, 0f, 0f, Vector3.Zero);
        }
        SetTransitionPending(false, 0);
    }

    /// <summary>
    /// Double-clicking a door; an area transition door instead begins one.
    /// </summary>
    public void DoorClicked(DoorObject door, CreatureObject clicker)
    {
        door.LastEntered = clicker.Id;
        if (door.IsAreaTransition)
        {
            HandleTransitionEvent(door, door.Link, clicker);
        }
        else
        {
            FireEvent(door, "OnClick", null);
        }
    }

    /// <summary>Fires a trigger's event for each creature entered into, exited from or stepped within it this frame.</summary>
    private void UpdateTriggers()
    {
        List<CreatureObject> creatures = _triggerCreatures;
        Snapshot(creatures);
        SnapshotSubareas();
        Snapshot(_doorBuffer);
        foreach (CreatureObject creature in creatures)
        {
            if (creature.Destroyed)
            {
                continue;
            }
            Vector3 now = creature.Position;
            Vector3? before = creature.SubareaTestedAt;
            // A creature that hasn't moved and had nothing placed under it is skipped, which keeps
            // trigger checks to the creatures that changed.
            if (before == now && !creature.SubareaPlaced)
            {
                // Not moving and nothing's been put under its feet since it was last looked
                // at, so the candidate volumes containing it can't have changed.
                continue;
            }
            if (creature.SubareaPlaced)
            {
                // After a placement, the old position is thrown away so the creature is tested as
                // newly entered rather than as having moved across.
                before = null;
            }
            creature.SubareaTestedAt = now;
            creature.SubareaPlaced = false;
            UpdateSubareas(creature, before is { } b ? new Vector2(b.X, b.Y) : null, new Vector2(now.X, now.Y), before == null ? null : _stepDt);
        }
    }
}
