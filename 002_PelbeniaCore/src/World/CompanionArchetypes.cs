using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>Companion Archetypes: a listed companion joins as its template and waits as a pending
/// party member until the party chooses an archetype from its menu. The choice rebuilds the companion
/// with the archetype's scores and first class, its core and granted feats, starting feats from the
/// archetype up to the template's free feat count, and its skills spent again.</summary>
public sealed class CompanionArchetypes(GameWorld world)
{
    /// <summary>The archetype data of the loaded game, or null when Companion Archetypes is off.</summary>
    public CompanionArchetypeData Data => CompanionArchetypeData.Of(world.Data);

    /// <summary>The menu a template offers; empty when Companion Archetypes is off or the template
    /// has none.</summary>
    public IReadOnlyList<ArchetypeChoice> Offered(string template)
        => Data?.Companion(template)?.Menu ?? [];

    /// <summary>Same, for a creature already made (see <see cref="CompanionOf"/>).</summary>
    public IReadOnlyList<ArchetypeChoice> Offered(CreatureObject creature)
        => CompanionOf(creature)?.Menu ?? [];

    /// <summary>The archetype declaration for <c>creature</c>, looked up by its tag, then by its
    /// template. Null when Companion Archetypes is off or neither matches.</summary>
    public CompanionArchetypeSet CompanionOf(CreatureObject creature)
    {
        CompanionArchetypeData? data = Data;
        return data == null
            ? null
            : data.CompanionByTag(creature.Tag) ?? data.Companion(creature.TemplateResRef);
    }

    /// <summary>The companion <paramref name="creature"/> is in native slot <paramref name="slot"/>, or null
    /// when its tag is not the slot companion's.</summary>
    public CompanionArchetypeSet ForSlot(int slot, CreatureObject creature) => ForSlot(slot, creature.Tag);

    /// <summary>The menu for <paramref name="creature"/> standing in native slot
    /// <paramref name="slot"/>; empty when the slot declares none for it.</summary>
    public IReadOnlyList<ArchetypeChoice> Offered(int slot, CreatureObject creature)
        => ForSlot(slot, creature)?.Menu ?? [];

    /// <summary>The slot's archetype declaration when <paramref name="tag"/> is its companion's tag,
    /// else null.</summary>
    public CompanionArchetypeSet ForSlot(int slot, string tag)
    {
        // A null or empty tag never matches a slot companion.
        if (tag != null && tag.Length > 0)
        {
            CompanionArchetypeSet? companion = SlotCompanion(slot);
            if (companion != null && tag.Equals(companion.Tag, StringComparison.OrdinalIgnoreCase))
                return companion;
        }
        return null;
    }

    /// <summary>The archetype declaration for native slot <paramref name="slot"/>
    /// (<see cref="CompanionArchetypeData.CompanionForSlot"/>), keyed by the slot's tag.</summary>
    public CompanionArchetypeSet SlotCompanion(int slot)
        => Data?.CompanionForSlot(slot, SlotTag(slot));

    /// <summary>Raised when a pending companion's choice is asked for.</summary>
    public event Action<ArchetypeChoiceRequest>? ChoiceRequested;

    /// <summary>Native slots of pending companions, in slot order.</summary>
    public IReadOnlyList<int> PendingSlots()
    {
        if (!AnyPending() || Data == null)
            return [];
        // Order sorts the slots, since dictionary order is not defined.
        return world.Party.Available.Values.Where(n => n.ArchetypePending).Select(n => n.Slot).Order().ToList();
    }

    /// <summary>True when slot <paramref name="slot"/> is available and waits for its archetype.</summary>
    public bool IsPending(int slot)
        => world.Party.Available.TryGetValue(slot, out PartyNpc? npc) && npc.ArchetypePending && Data != null;

    /// <summary>The choice owed to slot <paramref name="slot"/>, or null when it owes nothing.</summary>
    public ArchetypeChoiceRequest? RequestFor(int slot)
        => IsPending(slot) && SlotCompanion(slot) is { } companion
            ? new ArchetypeChoiceRequest(slot, companion)
            : null;

    /// <summary>The slot's menu as cards: each archetype with the scores and starting feats a rebuild
    /// of a scratch copy of the companion (<see cref="GameWorld.DetachedNpcCreature(int)"/>) gives it,
    /// and its description. Nothing is applied; the cards are cached per slot. Empty unless a choice
    /// is owed.</summary>
    public IReadOnlyList<ArchetypeCard> Cards(int slot)
    {
        // Cards exist only while a choice is owed. The cache is dropped in Choose and Forget.
        ArchetypeChoiceRequest? request = RequestFor(slot);
        if (request == null)
            return [];
        if (_cards.TryGetValue(slot, out IReadOnlyList<ArchetypeCard>? cached))
            return cached;
        CompanionArchetypeData set = Data!;
        var cards = new List<ArchetypeCard>(request.Menu.Count);
        for (int i = 0; i < request.Menu.Count; i++)
        {
            ArchetypeChoice choice = request.Menu[i];
            // Entries whose archetype is unknown get no card. The index still counts, so if the
            // first entry is skipped, no card gets true for the first-entry flag.
            if (!set.Archetypes.TryGetValue(choice.Archetype, out Archetype? archetype))
                continue;
            IReadOnlyList<int> starting = [];
            IReadOnlyList<int> scores = choice.Scores;
            // Each card rebuilds its own scratch copy, so earlier previews never affect later
            // ones. Without a copy, or when the rebuild is refused, the card shows the menu's row
            // scores and no starting feats.
            CreatureObject? scratch = world.DetachedNpcCreature(slot);
            if (scratch != null)
            {
                try
                {
                    // Previews are not logged.
                    ArchetypeRebuild rebuild = Apply(scratch, choice.Archetype, request.Companion.Template, log: false);
                    if (rebuild.Done)
                    {
                        starting = rebuild.StartingFeats;
                        scores = scratch.Abilities.Take(6).ToArray();
                    }
                }
                finally
                {
                    // The scratch copy is destroyed even when the rebuild throws.
                    AreaPopulator.DestroyTemporary(world, scratch);
                }
            }
            // Inline text wins. Otherwise a non-negative string reference is looked up in the talk
            // table, and an empty result counts as no description.
            string? description = archetype.Description is { Length: > 0 } text ? text
                : archetype.DescriptionStrRef is int strRef and >= 0 ? world.Data.Tlk.GetString((uint)strRef) is { Length: > 0 } line ? line : null
                : null;
            cards.Add(new ArchetypeCard(archetype.Id, archetype.Name, description, choice.Class, scores,
                request.Companion.Anchor, starting, i == 0, archetype.MainStat, archetype.SecondStat));
        }
        _cards[slot] = cards;
        return cards;
    }

    private bool AnyPending()
    {
        foreach (PartyNpc npc in world.Party.Available.Values)
            if (npc.ArchetypePending)
                return true;
        return false;
    }

    /// <summary>True while this creature is a companion whose archetype choice is still pending, so
    /// its level processing holds. Never for the main character.</summary>
    public bool HoldsLevels(CreatureObject creature)
    {
        // The cheap pending check comes first. An empty tag never matches a slot.
        if (!AnyPending() || LevelRules.IsMainCharacter(creature) || creature.Tag.Length == 0)
            return false;
        foreach (PartyNpc npc in world.Party.Available.Values)
        {
            if (npc.ArchetypePending && ForSlot(npc.Slot, creature.Tag) != null)
                return true;
        }
        return false;
    }

    // ---------- lifecycle ----------

    /// <summary>Called when a companion becomes available: one without a stored archetype waits
    /// pending (where the module offers it); one with a stored archetype has it reapplied; one from
    /// another template joins as it is.</summary>
    internal void OnMadeAvailable(int slot, string tag, string template, string? stored, CreatureObject? creature)
    {
        // Only the slot's own companion, by tag, and only while the slot is available.
        CompanionArchetypeSet? companion = ForSlot(slot, tag);
        if (companion == null || !world.Party.Available.TryGetValue(slot, out PartyNpc? npc))
            return;
        // Another template with the same tag joins unbuilt, and any archetype it carries is
        // cleared and saved, so it is not reapplied later.
        if (IsAnotherBuild(template, companion))
        {
            if (creature?.Archetype != null)
            {
                creature.Archetype = null;
                world.SaveNpcState(slot, creature);
            }
            world.Log($"[archetype] slot {slot} ({companion.Template}) joins from {template} as it is: not the companion's template");
            return;
        }
        // A stored id from saved state wins over the creature's own archetype.
        stored ??= creature?.Archetype;
        if (stored == null && !companion.OfferedIn(world.ModuleName))
        {
            world.Log($"[archetype] slot {slot} ({companion.Template}) joins as its template: not offered in {world.ModuleName}");
            return;
        }
        if (stored == null)
        {
            npc.ArchetypePending = true;
            // Clearing the request mark lets Update ask again. Resetting the free stamp makes the
            // ask wait out a fresh settle time.
            _requested.Remove(slot);
            _freeSince = null;
            world.Log($"[archetype] slot {slot} ({companion.Template}) waits for its archetype: offers {string.Join(", ", companion.Menu.Select(m => m.Archetype))}");
            if (world.EventHooked("ArchetypePending"))
                world.RaiseModEvent("ArchetypePending", new RuleInputs()
                    .Object("companion", (creature ?? world.NpcObject(slot))?.Id ?? GameWorld.Invalid).Int("slot", slot)
                    .String("template", companion.Template));
            return;
        }
        // The creature already has this build, so there is nothing to reapply.
        if (creature != null && stored.Equals(creature.Archetype, StringComparison.OrdinalIgnoreCase))
            return;
        // A present creature is rebuilt and saved directly. Otherwise the slot path builds a
        // scratch copy, without auto-level.
        var rebuild = creature != null ? ApplyAndSave(slot, creature, stored, companion.Template) : ApplyToSlot(slot, stored, false, AppliedSource.Rejoin);
        world.Log(rebuild.Done
            ? $"[archetype] slot {slot} ({companion.Template}) rejoins as {stored}"
            : $"[archetype] slot {slot} ({companion.Template}): stored archetype {stored} not re-applied: {rebuild.Refusal}");
    }

    /// <summary>True when <paramref name="template"/> is not the companion's template but its UTC
    /// carries the companion's tag.</summary>
    private bool IsAnotherBuild(string template, CompanionArchetypeSet companion)
    {
        // True only for a different, non-empty template whose UTC carries the companion's tag.
        if (template == null || template.Length == 0
            || template.Equals(companion.Template, StringComparison.OrdinalIgnoreCase))
            return false;
        string tag = world.Data.TryReadGff(template, ResourceType.Utc)?.Root.GetString("Tag", "");
        return tag != null && tag.Length > 0 && tag.Equals(companion.Tag, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Drops requested/card bookkeeping for a native slot that left the roster.</summary>
    internal void Forget(int slot)
    {
        _requested.Remove(slot);
        _cards.Remove(slot);
    }

    /// <summary>Apply an archetype to a creature and, on success, save the slot's state.</summary>
    private ArchetypeRebuild ApplyAndSave(int slot, CreatureObject creature, string archetypeId, string template)
    {
        var rebuild = Apply(creature, archetypeId, template);
        if (rebuild.Done)
        {
            RaiseApplied(slot, creature, template, AppliedSource.Rejoin);
            world.SaveNpcState(slot, creature);
        }
        return rebuild;
    }

    private void RaiseApplied(int slot, CreatureObject creature, string template, AppliedSource source)
    {
        if (!world.EventHooked("ArchetypeApplied"))
            return;
        world.RaiseModEvent("ArchetypeApplied", new RuleInputs()
            .Object("companion", creature.Id).Int("slot", slot)
            .String("archetype", creature.Archetype ?? "").String("template", template)
            .Int("source", (int)source));
    }

    /// <summary>The archetype id a slot's saved creature state carries: its Archetype, else the
    /// source GFF's BrArchetype field. Null when the state is another tag's or carries none.</summary>
    internal static string? StoredFor(CreatureState? state, string tag)
    {
        // A state whose tag differs from the slot's tag yields nothing. The state's Archetype
        // comes first, then the GFF field. An empty id counts as none.
        if (state == null || tag == null || !state.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            return null;
        var game = state.Archetype
            ?? state.Source?.GetString("BrArchetype", "");
        if (!string.IsNullOrEmpty(game))
            return game;
        return null;
    }

    // ---------- the choice ----------

    /// <summary>Slot <paramref name="slot"/> chooses its archetype: applies it (with auto-level when
    /// companions auto-level) and releases a party selection held for the choice.</summary>
    public ArchetypeRebuild Choose(int slot, string archetypeId)
        => Choose(slot, archetypeId, AppliedSource.Choice);

    internal ArchetypeRebuild Choose(int slot, string archetypeId, AppliedSource source)
    {
        // Only a pending slot can choose. A refusal changes nothing.
        if (!IsPending(slot))
            return ArchetypeRebuild.Refused($"slot {slot} isn't waiting for an archetype");
        var rebuild = ApplyToSlot(slot, archetypeId, world.AutoLevelUpNpcs, source);
        if (!rebuild.Done)
            return rebuild;
        // The choice landed: once none is pending, a held party selection shows.
        _requested.Remove(slot);
        _cards.Remove(slot);
        PartySelectionRequest? deferred = _deferredSelection;
        // A held selection is shown only after the last pending slot has chosen. Whether it is
        // refused is checked at release time, not when it was held.
        if (deferred != null && !AnyPending())
        {
            _deferredSelection = null;
            if (!world.PartySelectionRefused(deferred.FromScript))
                world.ShowPartySelection(deferred);
        }
        return rebuild;
    }

    /// <summary>Holds a party-selection request until the choice: true when companions still wait on
    /// theirs and the request was held.</summary>
    internal bool DeferPartySelection(PartySelectionRequest request)
    {
        // Only one request is held. A later one replaces an earlier one.
        if (PendingSlots().Count == 0)
            return false;
        _deferredSelection = request;
        world.Log("[archetype] party selection held until the archetype choice (slots " + string.Join(",", PendingSlots()) + ")");
        return true;
    }

    // ---------- the meeting's courtesy ----------

    /// <summary>The choice waits for freedom: the player alive, an area loaded, nothing paused or
    /// playing, no conversation, transition, module change, blocking movie or message box, and the
    /// game not over.</summary>
    public bool FreeForChoice
        => world.Player is { Destroyed: false }
        && world.Area != null
        && !world.IsPaused
        && !world.CutsceneUp
        && !world.IsFadeRunning
        && (world.Conversation is not { } conversation || conversation.Ended)
        && !world.TransitionPending
        && world.PendingModuleChange == null
        && !world.IsPlayingBlockingMovie
        && !world.MessageBox.IsOpen
        && !world.GameOver;

    /// <summary>Settle time of free time before the ask.</summary>
    public const double SettleSeconds = 0.3;

    /// <summary>When the current stretch of free time began; null while not free.</summary>
    private double? _freeSince;

    /// <summary>Free for at least <see cref="SettleSeconds"/>.</summary>
    public bool ReadyForChoice
        => FreeForChoice && _freeSince is { } since && world.Time - since >= SettleSeconds;

    private readonly HashSet<int> _requested = [];
    private readonly Dictionary<int, IReadOnlyList<ArchetypeCard>> _cards = [];

    /// <summary>The party selection request held until the choice lands
    /// (<see cref="DeferPartySelection"/>); null when none is held.</summary>
    private PartySelectionRequest? _deferredSelection;

    /// <summary>The per-tick scan: stamp freedom, wait out the settle time, then ask every
    /// pending companion not yet asked, once.</summary>
    internal void Update()
    {
        // Any moment that is not free resets the stamp, so each stretch of free time restarts the
        // settle wait.
        if (!AnyPending() || !FreeForChoice)
        {
            _freeSince = null;
            return;
        }
        // The first free tick stamps the time. With a stamp of 10.0, the ask comes on the first
        // tick at 10.3 or later.
        _freeSince ??= world.Time;
        if (!ReadyForChoice)
            return;
        foreach (int slot in PendingSlots())
        {
            // Each slot is asked once, until OnMadeAvailable, Choose or Forget clears its mark.
            if (!_requested.Add(slot))
                continue;
            if (RequestFor(slot) is { } request)
            {
                world.Log($"[archetype] choice requested: slot {slot} ({request.Companion.Template}), offers {string.Join(", ", request.Menu.Select(m => m.Archetype))}");
                ChoiceRequested?.Invoke(request);
            }
        }
    }

    /// <summary>The companion's tag by native slot from npc.2da; null when the table is missing.</summary>
    private string? SlotTag(int slot)
    {
        try
        {
            // A missing npc table yields null, so no slot declaration matches the slot's tag.
            return world.Data.Get2DA("npc").GetString(slot, "tag");
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Apply archetype <paramref name="archetypeId"/> to native slot <paramref name="slot"/>: the
    /// slot's creature in the world or, while the companion is away, a scratch copy built from its saved
    /// state. On success the slot is no longer pending, a rejoin split completes or, with
    /// <paramref name="autoLevel"/>, an open level-up is processed, unusable gear is released, and the
    /// slot's state is saved.</summary>
    public ArchetypeRebuild ApplyToSlot(int slot, string archetypeId, bool autoLevel = false)
        => ApplyToSlot(slot, archetypeId, autoLevel, AppliedSource.Choice);

    /// <summary>Where the build came from, passed to the <c>ArchetypeApplied</c> event.</summary>
    internal enum AppliedSource
    {
        /// <summary>The party's choice.</summary>
        Choice,
        /// <summary>A rejoin reapplied the companion's stored build: <see cref="OnMadeAvailable"/>.</summary>
        Rejoin,
        /// <summary>A script applied it.</summary>
        Script,
    }

    private ArchetypeRebuild ApplyToSlot(int slot, string archetypeId, bool autoLevel, AppliedSource source)
    {
        if (Data == null)
            return ArchetypeRebuild.Refused("Companion Archetypes is off");
        if (!world.Party.Available.ContainsKey(slot))
            return ArchetypeRebuild.Refused($"slot {slot} isn't available");
        CreatureObject? present = world.NpcObject(slot);
        // A companion away from the field is rebuilt on a scratch copy made from its saved state.
        CreatureObject? creature = present ?? world.DetachedNpcCreature(slot);
        if (creature == null)
            return ArchetypeRebuild.Refused($"slot {slot}: no creature");
        try
        {
            CompanionArchetypeSet? companion = ForSlot(slot, creature);
            // The finally block below still destroys a scratch copy on this refusal.
            if (companion == null)
                return ArchetypeRebuild.Refused($"slot {slot}: {creature} isn't the slot's companion");
            var rebuild = Apply(creature, archetypeId, companion.Template);
            if (!rebuild.Done)
                return rebuild;
            PartyNpc npc = world.Party.Available[slot];
            // Pending is cleared before the split completes or levels are processed.
            npc.ArchetypePending = false;
            if (npc.RejoinSplit != null)
            {
                // A rejoin split takes the place of auto-level, so the two never run together.
                new CompanionRejoin(world).CompleteSplit(slot, creature, showText: present != null);
            }
            else if (autoLevel && LevelRules.CanLevelUp(world, creature))
            {
                world.AutoLevelUp(creature, showText: present != null);
            }
            // Gear is checked after the rebuild and any level-up, against the new build.
            CompanionRejoin.ReleaseUnusableGear(world, creature, live: present != null);
            RaiseApplied(slot, creature, companion.Template, source);
            // The event is raised before the save.
            world.SaveNpcState(slot, creature);
            return rebuild;
        }
        finally
        {
            // Only a scratch copy is destroyed. A present creature stays in the world.
            if (present == null)
                AreaPopulator.DestroyTemporary(world, creature);
        }
    }

    // ---------- the rebuild ----------

    /// <summary>Rebuild <paramref name="creature"/> as archetype <paramref name="archetypeId"/> of
    /// template <paramref name="template"/>'s companion (null: the creature's own). The scores take the
    /// chosen row (or the ArchetypeScore rule hook), a named first class replaces the first class, the
    /// feats become the template's core feats, its class grants (unless the class changed) and the
    /// current grants, skills are spent again, starting feats fill the template's free feat count,
    /// and hit and force points keep their losses.</summary>
    public ArchetypeRebuild Apply(CreatureObject creature, string archetypeId, string? template = null)
        => Apply(creature, archetypeId, template, log: true);

    private ArchetypeRebuild Apply(CreatureObject creature, string archetypeId, string? template, bool log)
    {
        GameData data = world.Data;
        CompanionArchetypeData? set = Data;
        if (set == null)
            return ArchetypeRebuild.Refused("Companion Archetypes is off");
        CompanionArchetypeSet? companion = template != null ? set.Companion(template) : CompanionOf(creature);
        if (companion == null)
            return ArchetypeRebuild.Refused($"no archetypes for '{template ?? creature.Tag}'");
        template = companion.Template;
        ArchetypeChoice? choice = companion.Choice(archetypeId);
        if (choice == null || !set.Archetypes.TryGetValue(choice.Archetype, out Archetype archetype))
            return ArchetypeRebuild.Refused($"'{template}' offers no archetype '{archetypeId}' (offers: {string.Join(", ", companion.Menu.Select(m => m.Archetype))})");
        if (LevelRules.IsMainCharacter(creature))
            return ArchetypeRebuild.Refused("the main character has no archetype");
        // Exactly one class is required, so the last class used below is also the first.
        if (creature.Classes.Count != 1)
            return ArchetypeRebuild.Refused($"{creature} has {creature.Classes.Count} classes, not one (a companion is rebuilt before any second class: docs/companion-archetypes.md 12 item 3)");

        // A missing template UTC refuses the rebuild before anything changes.
        GffStruct? root = data.TryReadGff(template, ResourceType.Utc)?.Root;
        if (root == null)
            return ArchetypeRebuild.Refused($"no template '{template}'");
        var templateClasses = root.GetList("ClassList")
            .Select(c => (Class: c.GetInt("Class", 0), Level: c.GetInt("ClassLevel", 0))).ToList();
        // Distinct keeps repeated FeatList entries from inflating the free slot count.
        var templateFeats = root.GetList("FeatList").Select(f => f.GetInt("Feat", 0)).Distinct().ToList();
        int totalLevel = templateClasses.Sum(c => c.Level);

        // Template grants use the template's own classes and total level, not the creature's, so
        // the slot count reflects the template as authored.
        HashSet<int> templateGrants = Grants(templateClasses, creature.Tag, totalLevel);
        HashSet<int> core = templateFeats.Where(f => set.Proficiencies.Contains(f) || companion.Signatures.Contains(f)).ToHashSet();
        List<int> extras = templateFeats.Where(f => !core.Contains(f) && templateGrants.Contains(f)).ToList();
        // Free feat slots are the template's feats left after core feats and class-granted extras.
        // For example, 10 distinct template feats with 3 core and 4 granted leave 3 slots. A
        // result of zero or less adds no starting feats.
        int slots = templateFeats.Count - core.Count - extras.Count;

        // Every refusal above comes before this first change to the creature, so a refused rebuild
        // leaves it untouched.
        creature.Archetype = archetype.Id;
        bool rule = world.RuleHooked("ArchetypeScore");
        for (int i = 0; i < 6; i++)
        {
            // With the ArchetypeScore hook, each of the six abilities goes through the hook, with
            // the chosen row's score as its default. Without the hook, the row is copied as is.
            creature.Abilities[i] = !rule ? choice.Scores[i]
                : world.RunRuleHook("ArchetypeScore", new RuleInputs().Object("creature", creature.Id)
                    .String("archetype", archetype.Id).String("template", template)
                    .Int("ability", i).Int("anchor", companion.Anchor[i]).Int("score", choice.Scores[i]),
                    choice.Scores[i]);
        }
        bool classChanged = false;
        // The old class's known powers move to the new class only when there are some. The old
        // entry is removed either way. Level history is cleared because it describes levels of the
        // replaced class.
        if (choice.Class is int first && creature.Classes[0].Class != first)
        {
            int previous = creature.Classes[0].Class;
            creature.Classes[0] = (first, creature.Classes[0].Level);
            if (creature.KnownPowers.Remove(previous, out var known) && known.Count > 0)
                creature.KnownPowers[first] = known;
            if (creature.LevelHistory.Count > 0)
                creature.LevelHistory.Clear();
            classChanged = true;
        }
        creature.Feats.Clear();
        creature.Feats.UnionWith(core);
        // Extras are grants of the template's class, so they are kept only when the first class is
        // unchanged.
        if (!classChanged)
            creature.Feats.UnionWith(extras);

        // Grants are recomputed from the creature's current classes and level, which may differ
        // from the template's. Withheld feats are then removed from them.
        HashSet<int> effective = Grants(creature.Classes, creature.Tag, LevelRules.TotalLevel(creature));
        IReadOnlyList<int>? withheld = companion.Withheld;
        if (withheld != null && withheld.Count > 0)
            effective.ExceptWith(withheld);
        creature.Feats.UnionWith(effective);
        SpendSkills(creature);

        // The archetype's starting feats, in archetype order, up to the template's free feat count.
        var picks = new List<int>();
        int lastClass = creature.Classes[^1].Class;
        bool jedi = LevelRules.IsJediClass(data, lastClass);
        foreach (ArchetypeFeat feat in archetype.Feats)
        {
            // Picks stop at the template's free count even when more archetype feats qualify.
            if (picks.Count >= slots)
                break;
            int id = feat.Feat;
            if (!feat.ForJedi(jedi) || creature.Feats.Contains(id) || picks.Contains(id))
                continue;
            if (companion.Withheld?.Contains(id) == true)
                continue;
            // A class-list feat counts only when the last class's feat list gives it a value from
            // 0 to 2.
            if (feat.ClassList && CharacterCreation.FeatList(data, lastClass, id) is not (>= 0 and <= 2))
                continue;
            if (CharacterCreation.FeatExists(data, id) && !CharacterCreation.IsHiddenFeat(data, id)
                && !CharacterCreation.IsExcludedForTag(data, creature.Tag, id) && CharacterCreation.InAnyClassFeatTable(data, id)
                && CharacterCreation.MeetsPrerequisites(data, id, creature.Classes, creature.Abilities, creature.Skills,
                    f => creature.Feats.Contains(f) || picks.Contains(f)))
                picks.Add(id);
        }
        creature.Feats.UnionWith(picks);

        // Losses carry over, not ratios. Max 40 and current 30 lose 10; a new max of 50 gives 40.
        // Hit points never drop below 1, so a rebuild cannot kill. Force points floor at 0.
        int lost = Math.Max(0, creature.MaxHitPoints - creature.CurrentHitPoints);
        int lostForce = Math.Max(0, creature.MaxForcePoints - creature.CurrentForcePoints);
        creature.MaxHitPoints = LevelRules.MaxHitPoints(data, creature);
        creature.CurrentHitPoints = Math.Max(1, creature.MaxHitPoints - lost);
        creature.MaxForcePoints = LevelRules.MaxForcePoints(data, creature);
        creature.CurrentForcePoints = Math.Max(0, creature.MaxForcePoints - lostForce);

        if (log)
            world.Log($"{creature}: archetype {archetype.Id} ({string.Join(",", creature.Abilities.Take(6))}; class {string.Join(",", creature.Classes.Select(c => $"{c.Class}:{c.Level}"))}; starting feats [{string.Join(",", picks)}] of {slots})");
        return new ArchetypeRebuild(null, picks, slots);
    }

    /// <summary>The feats the classes grant through their levels (feats 212-219 always kept, the rest
    /// dropped where excluded for the tag) plus the companion feats of the last class through
    /// <paramref name="totalLevel"/>.</summary>
    private HashSet<int> Grants(IReadOnlyList<(int Class, int Level)> classes, string tag, int totalLevel)
    {
        GameData data = world.Data;
        var grants = CharacterCreation.ClassFeatsThrough(data, classes)
            .Where(f => (f >= FeatIds.UnarmedSpecialist1 && f <= FeatIds.UnarmedSpecialist8) || !CharacterCreation.IsExcludedForTag(data, tag, f)).ToHashSet();
        if (classes.Count > 0)
            grants.UnionWith(CharacterCreation.CompanionFeatsThrough(data, tag, classes[^1].Class, totalLevel));
        return grants;
    }

    /// <summary>Clears the skills and spends every level's skill points again, class by class, in the
    /// archetype's skill order then the class's; what is left stays as unspent skill points.</summary>
    private void SpendSkills(CreatureObject creature)
    {
        GameData data = world.Data;
        // Skills start from zero, so the respend never stacks on the old allocation.
        Array.Clear(creature.Skills);
        int spent = 0;
        int prestige = 0;
        int intelligence = AutoLevelRules.SkillIntelligence(data, creature);
        foreach (var cls in creature.Classes.ToList())
        {
            string? table = CharacterCreation.Table(data, cls.Class, "skillstable");
            var priority = ArchetypeOrders.Then(ArchetypeOrders.Skills(data, creature, cls.Class), AutoLevelRules.ClassSkillOrder(data, table)).ToList();
            for (int level = 1; level <= cls.Level; level++)
            {
                // This counter runs across all classes, so it is the overall level number, not the
                // level within the class.
                prestige++;
                int counted = AutoLevelRules.CountedLevel(data, level, prestige);
                spent += LevelRules.LevelPoints(data, cls.Class, level, counted, LevelPointKind.Skill, intelligence);
                var boosts = new int[8];
                // Unspent points are returned and carried into the next level. What is left after
                // the last level becomes SkillPoints.
                spent = AutoLevelRules.SpendSkills(data, creature, table, priority, spent, counted, boosts);
                for (int i = 0; i < boosts.Length; i++)
                    creature.Skills[i] += boosts[i];
            }
        }
        creature.SkillPoints = spent;
    }
}

/// <summary>Feats and powers granted to a named companion by tag, read from the companion tables.</summary>
public static class CompanionGrants
{
    /// <summary>The companion feats table.</summary>
    public const string BondTable = "k1bondfeats";
    public const string FeatColumn = "feat";

    /// <summary>The companion power table.</summary>
    public const string PowerTable = "k1companionpowers";

    /// <summary>True when the companion tables apply: not TSL data, with TSL feat rules on.</summary>
    public static bool Applies(GameData data) => !data.IsTsl && data.Features.TslFeatRules;

    /// <summary>The feats the bond table lists for a companion tag, existing and not repeated, in
    /// table order.</summary>
    public static List<int> BondFeats(GameData data, string? tag)
    {
        var result = new List<int>();
        if (string.IsNullOrEmpty(tag) || !Applies(data) || data.TryGet2DA(BondTable) is not { } table)
            return result;
        int column = table.ColumnIndex(FeatColumn);
        if (column < 0)
            return result;
        // Feat ids must be valid rows of the feat table. Rows are matched by their label, not by a
        // column.
        int limit = data.Get2DA("feat").RowCount;
        for (int row = 0; row < table.RowCount; row++)
        {
            if (!table.RowLabels[row].Equals(tag, StringComparison.OrdinalIgnoreCase))
                continue;
            // Non-integer cells, out-of-range ids and repeats are skipped.
            if (table.GetInt(row, column) is { } feat && feat >= 0 && feat < limit && !result.Contains(feat))
                result.Add(feat);
        }
        return result;
    }

    /// <summary>The power rows for a tag at exactly <paramref name="totalLevel"/>.</summary>
    public static List<int> PowersAt(GameData data, string? tag, int totalLevel)
        => Powers(data, tag, totalLevel, totalLevel);

    /// <summary>The power rows for a tag from level 1 through <paramref name="totalLevel"/>, existing
    /// and not repeated, in table order.</summary>
    public static List<int> PowersThrough(GameData data, string? tag, int totalLevel)
        => Powers(data, tag, 1, totalLevel);

    private static List<int> Powers(GameData data, string? tag, int fromLevel, int toLevel)
    {
        var result = new List<int>();
        if (string.IsNullOrEmpty(tag) || !Applies(data) || data.TryGet2DA(PowerTable) is not { } table)
            return result;
        int colTag = table.ColumnIndex("tag");
        int colSpell = table.ColumnIndex("spell");
        int colLevel = table.ColumnIndex("level");
        // A table missing any of the three columns yields no powers.
        if (colTag < 0 || colSpell < 0 || colLevel < 0)
            return result;
        for (int row = 0; row < table.RowCount; row++)
        {
            string? rowTag = table.GetString(row, colTag);
            if (rowTag == null || !rowTag.Equals(tag, StringComparison.OrdinalIgnoreCase))
                continue;
            // Rows with a non-integer spell or level are skipped.
            if (table.GetInt(row, colSpell) is not { } spell || table.GetInt(row, colLevel) is not { } level)
                continue;
            // PowersAt passes the same bound twice, so only rows at exactly that level match.
            if (level >= fromLevel && level <= toLevel && LevelRules.PowerExists(data, spell) && !result.Contains(spell))
                result.Add(spell);
        }
        return result;
    }
}
