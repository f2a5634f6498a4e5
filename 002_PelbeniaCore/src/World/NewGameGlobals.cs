using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// The world-state globals of a fresh TSL start: PC level and alignment, and the completed-games count.
public static class NewGameGlobals
{
    public const string PcLevel = "G_PC_LEVEL";
    public const string GameComplete = "GBL_GAME_COMPLETE";
    public const int WarpLevel = 12;
    public const int WarpAlignValue = 70;

    public static void ApplyNewGame(Campaign campaign, GameKind game, int gameCompleted)
    {
        // Only TSL keeps these globals; other games are left unchanged.
        if (game != GameKind.TSL) return;
        var gg = campaign.Globals;
        // These starting values stand when the campaign has no player; with a player they are
        // replaced by the player's figures.
        gg.SetNumber(PcLevel, 1);
        gg.SetNumber("G_PC_Align_Val", 50);
        gg.SetNumber(GameComplete, gameCompleted);
        if (campaign.Player is { } player)
        {
            var level = 0;
            // The PC level is the sum of the levels over all the player's classes.
            foreach (var (_, active) in player.Classes)
                level += active;
            gg.SetNumber(PcLevel, level);
            gg.SetNumber("G_PC_Align_Val", player.GoodEvil);
        }
    }

    /// The debug game start: writes the given level and alignment into a fresh TSL
    /// global set. Returns whether it applied; a save or a played campaign keeps its state.
    public static bool ApplyDebugStart(Campaign campaign, GameKind game, int level, int goodEvil)
    {
        // A nonzero PC level means a save or a started campaign, which is left as it is.
        if (game != GameKind.TSL || campaign.Globals.GetNumber(PcLevel) != 0) return false;
        campaign.Globals.SetNumber(PcLevel, level);
        campaign.Globals.SetNumber("G_PC_Align_Val", goodEvil);
        return true;
    }
}
