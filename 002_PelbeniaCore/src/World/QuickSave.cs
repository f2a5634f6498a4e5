using System.IO;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>
/// The quicksave/QUICKLOAD slot.
/// </summary>
public static class QuickSave
{
    public const string SaveAction = "Quicksave";
    public const string LoadAction = "QUICKLOAD";
    /// <summary>
    /// A quickload within this time of a quicksave is refused.
    /// </summary>
    public const long LoadLockoutMs = 1000;

    public static bool LoadLockedOut(long? quickSavedAtMs, long nowMs) =>
        quickSavedAtMs is { } at && nowMs - at < LoadLockoutMs;

    public static string Folder(string savesFolder) => Path.Combine(savesFolder, SaveGameWriter.FolderName(0));

    /// <summary>
    /// Why the overwrite must be refused, null when allowed - the same rule
    /// as a manual slot.
    /// </summary>
    public static string RefuseSave(GameWorld world, string module) =>
        SaveGameWriter.RefuseReason(world, module, false);

    /// <summary>
    /// The quicksave folder to load, or null when there is none.
    /// </summary>
    public static string FindForLoad(string savesFolder, GameWorld world = null)
    {
        // a campaign token finds the slot the same way as a manual slot
        if (world != null)
        {
            var token = SaveCampaign.ForWorld(world);
            // An empty or null campaign token falls back to the fixed slot folder.
            if (token is { Length: > 0 })
            {
                return SaveSlotFolders.Find(savesFolder, 0, token, world.Data.Tlk, world.Data.Install.Game);
            }
        }

        var folder = Folder(savesFolder);
        // The folder counts only when it holds SAVEGAME.sav, so an empty folder is reported as no
        // quicksave.
        return Directory.Exists(folder) && File.Exists(PathUtil.FileIn(folder, "SAVEGAME.sav"))
            ? folder
            : null;
    }

    /// <summary>
    /// A load over an in-flight load lands on a half-changed world, so it is
    /// refused.
    /// </summary>
    public static string RefuseLoad(GameWorld world)
    {
        // With no world there is nothing in flight, so the load is allowed.
        if (world is null)
        {
            return null;
        }

        if (world.Loading || world.LoadingFromSave || world.Campaign.PendingLoad != null)
        {
            return "a module is loading";
        }

        // A queued module change is a load in flight
        return world.TransitionPending || world.PendingModuleChange != null
            ? "a module change is pending"
            : null;
    }
}
