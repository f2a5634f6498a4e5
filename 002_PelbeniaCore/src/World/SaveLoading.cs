using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// Tail parts of the engine's module-load work that ModuleSave.Load does not already
    /// cover: finding the plan a build serves, placing the loaded player, restoring
    /// dialog locks, and finishing the load.
    /// </summary>
    public static class SaveLoading
    {
        /// <summary>
        /// The dialog-locking plan this module build serves, else null: a pending
        /// normal restore whose module is the one being built.
        /// </summary>
        public static SaveLoadPlan NormalPlan(Campaign campaign, string module)
        {
            var plan = campaign.PendingLoad;
            // Module names compare without case, so a plan for "danm13" serves a build of
            // "DANM13".
            return plan != null && plan.Kind == SaveKind.Normal
                && plan.Module.Equals(module, StringComparison.OrdinalIgnoreCase) ? plan : null;
        }

        /// <summary>Marks the world as loading from a save.</summary>
        public static void Begin(GameWorld world)
        {
            world.LoadingFromSave = true;
        }

        /// <summary>
        /// Where the loaded player stands (Hidden.LoadCharacter): the record's
        /// XPosition/YPosition/ZPosition and its orientation vector's facing, else the creature's
        /// own position and facing where it has no record, moved to a safe location.
        /// </summary>
        public static (Vector3 Position, float Facing) PlayerSpot(GameWorld world, CreatureObject player)
        {
            var record = player.Source;
            // Without a saved record the creature's current position and facing are used as they
            // stand.
            var raw = record != null ? new Vector3(
                record.GetFloat("XPosition", 0), record.GetFloat("YPosition", 0), record.GetFloat("ZPosition", 0))
                : player.Position;
            var facing = record != null
                ? GitFile.FacingFromVector(record.GetFloat("XOrientation", 0), record.GetFloat("YOrientation", 0))
                : player.Facing;
            // Only the position is adjusted to a safe spot; the facing is kept as read.
            return (world.SafeLocation(raw, player.Size, player), facing);
        }

        /// <summary>
        /// Places the player at the record's spot - unrounded, no placement queue -
        /// and restores the plan's dialog locks.
        /// </summary>
        public static void PlacePlayer(GameWorld world, CreatureObject player, SaveLoadPlan plan,
            Vector3 position, float facing)
        {
            player.Position = position;
            player.Facing = facing;
            // Placement skips subarea events so restoring a save does not fire enter triggers for
            // where the player already stood.
            world.PlaceWithoutSubareaEvents(player);
            RestoreDialogLocks(world, plan);
        }

        /// <summary>
        /// Restores each saved dialog lock onto its creature; locks for missing or destroyed
        /// creatures and for the player are skipped.
        /// </summary>
        public static void RestoreDialogLocks(GameWorld world, SaveLoadPlan plan)
        {
            foreach (var (mode, id) in plan.DialogLocks)
            {
                var creature = world.Get(id);
                if (creature == null || creature.Destroyed || creature == world.Player)
                    continue;
                // A save's lock record restores whichever bit it held, no articulation-rate guard.
                if (mode == DialogLock.Orientation)
                    world.SetLockOrientationInDialog(creature, true);
                else
                    world.SetLockHeadFollowInDialog(creature, true);
                world.Log($"[look] {mode} dialogue lock on {creature} restored from the save");
            }
        }

        /// <summary>
        /// Round links are resolved before the loading flag clears, so they resolve under
        /// save-loading rules; the pending plan is cleared only if it is still this one.
        /// </summary>
        public static void Finish(GameWorld world, SaveLoadPlan plan)
        {
            ModuleSave.ResolveRoundLinks(world, true);
            world.LoadingFromSave = false;
            foreach (var message in plan.FeedbackMessages)
                world.Messages.AddFeedback(message.Text, message.Red, message.Category, plan.FeedbackView != null);
            foreach (var message in plan.FeedbackView ?? new List<FeedbackMessage>())
                world.Messages.AddNonCombat(message.Text, message.Red, message.Category);
            foreach (var message in plan.DialogMessages)
                world.Messages.AddDialog(message.Text, message.Speaker);
            foreach (var message in plan.CombatMessages)
                world.Messages.AddCombat(message.Text, message.Red, message.Category);
            if (world.Campaign.PendingLoad == plan)
                world.Campaign.PendingLoad = null;
            foreach (var line in world.RestoreReport)
                world.Log("save load: " + plan.Module + ": " + line);
            foreach (var note in plan.Notes)
                world.Log("save load: " + note);
        }
    }
}
