namespace Pelbenia.Core.World;

/// <summary>Steers a creature through the combat round: takes the next
/// scheduled attack and begins it as a weapon switch, an item use, a
/// cast, an equip or a strike.</summary>
public sealed class CombatRoundAction : CreatureAction
{
    private bool _took;

    /// <summary>
    /// Must match the action number written by Save.
    /// </summary>
    internal override int ActionId => 63;

    /// <summary>
    /// Once an attack has been taken the saved parameter is 0; before that the earlier saved value
    /// is kept, and 1 is used when none was saved.
    /// </summary>
    internal override SavedAction? Save(GameWorld world) =>
        Node(63, ActionParameter.Int(_took ? 0 : Saved?.Int(0, 1) ?? 1));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        var round = creature.Round;
        // Nothing happens while the round is paused
        if (round.Paused) return false;

        // An order given out of combat mode doesn't wait for the round: the round ends early to
        // take it.
        if (creature.ScheduledAttacks is [{ NoRoundWait: true }, ..] && round.AttacksStarted > 0)
            world.EndRoundForFreeOrder(creature);

        // A new attack is taken only before any attack has started this round, so at most one is
        // begun per round.
        if (creature.ScheduledAttacks.Count > 0 && round.AttacksStarted == 0)
        {
            var attack = creature.ScheduledAttacks[0];
            // The attack leaves the queue before it runs, so a branch that refuses or drops it
            // never retries it.
            creature.ScheduledAttacks.RemoveAt(0);

            _took = true;
            // Only an equip change keeps this action from moving to the tail of the queue.
            MoveToTail = attack.Equip == null;
            if (attack.SwitchWeapons)
            {
                // A weapon switch hands control straight to the round input command, whose result
                // decides whether the pass continues.
                MoveToTail = false;
                world.Stalls.Taken(creature, attack, 0);
                ContinuesPass = world.HandleCombatRoundInputCommand(creature, true);
                return false;
            }

            // An item use takes the round and stays underway until it
            // has finished
            if (attack.Use != null)
            {
                world.Stalls.Taken(creature, attack, 0);
                world.BeginItemUse(creature, attack);
                world.Stalls.ItemUseBegun(creature);
                round.ActionUnderway = true;
                round.Underway = attack;
                return false;
            }

            // Stealth ends here unless the spell being cast keeps it
            var castSpell = attack.Cast;
            // This check runs before the cast, equip and strike branches, so an equip or strike
            // also ends stealth.
            if (castSpell == null || !GameWorld.KeepsStealth(castSpell.Spell))
                world.EndStealth(creature, false);

            if (attack.Cast != null)
            {
                world.Stalls.Taken(creature, attack, 0);
                // A cast that fails to begin leaves nothing underway
                if (world.BeginCast(creature, attack))
                {
                    round.ActionUnderway = true;
                    round.Underway = attack;
                }
                return false;
            }
            if (attack.Equip != null)
            {
                world.Stalls.Taken(creature, attack, 0);
                world.RunRoundEquip(creature, attack, attack.Equip);
                return false;
            }

            // Striking a creature that is currently a friend of one's own faction is refused
            if (attack.Target is CreatureObject && Factions.IsFriend(world, attack.Target, creature))
            {
                // Stall code 1 marks a refused friendly strike, 2 a strike that could not be
                // pushed, and 0 an attack that was taken.
                world.Stalls.Taken(creature, attack, 1);
                world.RefuseFriendlyAttack(creature, attack.Target);
                return false;
            }
            // A strike that cannot be pushed is dropped
            if (!world.PushAttack(creature, attack, true))
            {
                world.Stalls.Taken(creature, attack, 2);
                return false;
            }
            // The stall is recorded only after the push succeeds, so a failed push is recorded
            // with code 2 instead.
            world.Stalls.Taken(creature, attack, 0);
            round.ActionUnderway = true;
            round.Underway = attack;
            return false;
        }

        // Done once the round has ended and no attack is left waiting
        // for it
        return !round.Started && (creature.ScheduledAttacks.Count == 0 || round.AttacksStarted > 0);
    }
}
