/*
 * Holds one medical item from the moment it is chosen until a party portrait is clicked, then
 * sends its use on that member. Begin fills the single Item slot. Pick empties it and either sends
 * the use or drops the item. Cancel and Update empty it without any use. The static checks decide
 * whether the flow starts: Enabled reads the option, Applies tests a bar entry, AnyMemberCanUse
 * scans the party, and PicksMember is true only when the option is on, flags is exactly 1 and
 * itemType is neither 20 nor 47. PromptText builds the portrait prompt from the held item and the
 * hovered member.
 */
using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// Targeted medical use: pick a medical item, then the portrait of the party
    /// member the dose is for (<c>Options.Pelbenia.ChooseMedicalTarget</c>).
    ///
    /// The item is held until a portrait is picked or the pick is cancelled, and
    /// the target is checked again when the item is used.
    /// </summary>
    public sealed class MedicalItemPick
    {
        readonly GameWorld _world;

        /// <summary>The prompt asking for the portrait of the member who will receive the item.</summary>
        public const uint PickStrRef = 124446;

        /// <summary>The per-portrait hover over a member the item can be used on.</summary>
        public const uint UseOnStrRef = 124447;

        /// <summary>The per-portrait hover over a member the item cannot be used on.</summary>
        public const uint CannotUseOnStrRef = 124448;

        /// <summary>How to step back out of the pick.</summary>
        public const uint CancelStrRef = 124449;

        /// <summary>
        /// The held Item starts null, so nothing is pending until Begin is called.
        /// </summary>
        public MedicalItemPick(GameWorld world) => _world = world;

        /// <summary>The item waiting for a portrait, or null.</summary>
        public ItemObject Item { get; private set; }

        /// <summary>Whether an item is waiting for a portrait.</summary>
        public bool Pending => Item != null;

        /// <summary>The hovered portrait's type and flags.</summary>
        public static bool PicksMember(GameWorld world, ItemObject item, int itemType, int flags) =>
            Enabled(world) && flags == 1 && itemType != 20 && itemType != 47;

        /// <summary>
        /// Whether the setting is on.
        /// The source of the setting is <see cref="PelbeniaOptions.ChooseMedicalTarget"/>.
        /// </summary>
        public static bool Enabled(GameWorld world) =>
            world.IsTsl && world.Data.Options.Pelbenia.ChooseMedicalTarget;

        /// <summary>Whether an entry of the bar is a bit of medical the pick applies to.</summary>
        public static bool Applies(GameWorld world, ActionBarEntry entry) =>
            entry != null && entry.PicksMember && entry.Item != null && world.PartyMembers.Count > 1
            && Enabled(world);

        /// <summary>
        /// Whether <paramref name="member"/> can be given the held item.
        /// </summary>
        public bool CanUseOn(CreatureObject member) => Item != null && CanUseOn(_world, member, Item);

        /// <summary>
        /// Both the held-item check and the party scan go through InventoryRules.CanUseItem, always
        /// with true as its last argument.
        /// </summary>
        static bool CanUseOn(GameWorld world, CreatureObject member, ItemObject item) =>
            InventoryRules.CanUseItem(world, member, item, true);

        /// <summary>
        /// Whether <b>any</b> member can take it.
        /// </summary>
        public static bool AnyMemberCanUse(GameWorld world, ItemObject item)
        {
            // Stops at the first member who can take the item; an empty party gives false.
            var members = world.PartyMembers;
            for (var i = 0; i < members.Count; i++)
                if (CanUseOn(world, members[i], item)) return true;
            return false;
        }

        /// <summary>
        /// Holds <paramref name="item"/> until a portrait is picked.
        /// </summary>
        public void Begin(ItemObject item)
        {
            // Replaces any item already held without logging a cancel. The trace reads
            // item.TemplateResRef, so item must not be null while tracing is on.
            Item = item;
            if (_world.Trace) _world.Log("[trace] medical pick: " + item.TemplateResRef + " waits for a portrait");
        }

        /// <summary>
        /// Clears a pending item <b>without</b> using it.
        /// </summary>
        public void Cancel()
        {
            // With nothing held there is no trace line, so repeated cancels log only once.
            if (Item == null) return;
            Item = null;
            if (_world.Trace) _world.Log("[trace] medical pick: cancelled");
        }

        /// <summary>
        /// Uses the held item on <paramref name="member"/> - or forgets it when
        /// that member cannot be given it.
        /// </summary>
        public bool Pick(CreatureObject leader, CreatureObject member)
        {
            var use = Item;
            if (use == null) return false;
            // The slot is cleared before the checks, so a refused pick also ends the pick and the
            // item has to be chosen again.
            Item = null;
            if (use.Destroyed || !CanUseOn(_world, member, use))
            {
                if (_world.Trace) _world.Log($"[trace] medical pick: {use.TemplateResRef} can't be used on {member}");
                return false;
            }

            if (_world.Trace) _world.Log($"[trace] medical pick: {leader} uses {use.TemplateResRef} on {member}");
            // The use is handed to FreeOfRound with the leader, and it sends the item use with the
            // clicked member as its target.
            _world.FreeOfRound(leader, () => _world.SendItemUse(leader, use, 0, member));
            return true;
        }

        /// <summary>
        /// Cancels against a changed reality - the item is gone or the leader
        /// can no longer act - so a stray click doesn't fire later.
        /// </summary>
        public void Update(CreatureObject leader)
        {
            if (Item == null) return;
            // A missing, dead or debilitated leader, a destroyed item, or the option turned off
            // all drop the held item through Cancel, which logs the drop.
            if (leader == null || leader.IsDead || CharacterRules.IsDebilitated(_world, leader) ||
                Item.Destroyed || !Enabled(_world))
                Cancel();
        }

        /// <summary>
        /// The prompt shown above the portraits: "which member?", or the hovered
        /// one's relation to the item - "use on &lt;name&gt;" or "cannot be used" -
        /// and, below it, how to step back.
        /// </summary>
        public string PromptText(CreatureObject hovered)
        {
            if (Item == null) return "";
            var tlk = _world.Data.Tlk;
            // Example: hovering a member who can't take the item gives the CannotUseOn string
            // joined to that member's name. With no hover it is the plain pick prompt.
            var prompt = hovered != null
                ? WithName(tlk.GetString(CanUseOn(hovered) ? UseOnStrRef : CannotUseOnStrRef), hovered.Name)
                : tlk.GetString(PickStrRef);
            // The cancel hint always sits on its own line under the prompt.
            return prompt + "\n" + tlk.GetString(CancelStrRef);
        }

        // A trailing space in a translation isn't assumed.
        static string WithName(string lead, string name) =>
            lead.Length > 0 && !char.IsWhiteSpace(lead[^1]) ? lead + " " + name : lead + name;
    }
}
