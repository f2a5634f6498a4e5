/*
 * Defines the terms of a perception comparison, which nets awareness against stealth plus
 * situational modifiers, along with cache entries keyed by segment endpoints and a door version,
 * and two disposable scopes. RuleCalculation calls EndRuleCalculation when disposed.
 * DialogueEventHold restores the deferred-hold flag and, once the outermost hold ends outside any
 * script, runs deferred work, then dialogue equips, then dialogue jumps.
 */
using System.IO.Compression;
using System.Numerics;
using Pelbenia.Core.Area;
using Pelbenia.Core.Area.Walkmesh;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Cantina;
using Pelbenia.Core.Combat;
using Pelbenia.Core.Environment;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Nss;
using Pelbenia.Core.Graphics;
using Pelbenia.Core.Graphics.Mdl;
using Pelbenia.Core.Graphics.Part;
using Pelbenia.Core.Graphics.Terrain;
using Pelbenia.Core.Graphics.Texture;
using Pelbenia.Core.Ide;
using Pelbenia.Core.Modules;
using Pelbenia.Core.Game.Faction;
using Pelbenia.Core.Game.Shared;
using Pelbenia.Core.Game.Item;
using Pelbenia.Core.Game.Object;
using Pelbenia.Core.Game.Party;
using Pelbenia.Core.Game.Player.Feat;
using Pelbenia.Core.Game.Player.Skills;
using Pelbenia.Core.Game.Player.Stats;
using Pelbenia.Core.Game.Queue;
using Pelbenia.Core.Game.Rules;
using Pelbenia.Core.Game.Script;
using Pelbenia.Core.Game.Server;
using Pelbenia.Resources;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The terms behind one perception comparison: awareness minus stealth.</summary>
    public readonly partial record struct DetectionTerms
    {
        public int Size { get; init; }

        public int Wall { get; init; }

        /// <summary>
        /// Equals AwarenessTotal minus StealthTotal, plus Area, Size and Wall, which neither total
        /// includes; e.g. awareness 8, roll 10, stealth rank 6 and stealth roll 12 with all else
        /// zero gives 0.
        /// </summary>
        public int Score => Awareness + Roll - StealthRank - StealthRoll
            + PerceiverStill - TargetStill + Distance + RearArc + Combat + Area + Size + Wall;

        public int AwarenessTotal => Roll + Awareness + PerceiverStill + Distance + RearArc + Combat;

        public int StealthTotal => StealthRoll + StealthRank + TargetStill;

        public string Describe() => $"awareness {Awareness} + roll {Roll} - stealth {StealthRank} - roll {StealthRoll}, still +{PerceiverStill}/-{TargetStill}, "
                + $"distance {Distance}, rear {RearArc}, combat {Combat}, area {Area}, size {Size}, wall {Wall} = {Score}";
    }

    /// <summary>
    /// Both cache entries store the door version with the endpoints, tying a cached wall term or
    /// sight result to the door state it was computed under.
    /// </summary>
    private readonly record struct WallCacheEntry(Vector3 From, Vector3 To, long DoorVersion, int Term);

    private readonly record struct SightCacheEntry(Vector3 From, Vector3 To, long DoorVersion, bool Clear);

    /// <summary>
    /// Disposable: ends the world's rule calculation when the scope ends.
    /// </summary>
    internal readonly struct RuleCalculation(GameWorld world) : IDisposable
    {
        public void Dispose() => world.EndRuleCalculation();
    }

    /// <summary>The dialog dispatch's hold: after the deferred sweep, the dialogue equips run
    /// and the dialogue jumps show.</summary>
    internal readonly struct DialogueEventHold(GameWorld world, bool wasHeld, int equipSerial,
        int jumpSerial) : IDisposable
    {
        public void Dispose()
        {
            // Restores the flag saved when the hold began, so ending a nested hold leaves the
            // outer one still holding.
            world._holdDeferred = wasHeld;
            // Work runs only when the outermost hold ends and no script is running; otherwise
            // nothing runs here.
            if (!wasHeld && world._scriptDepth == 0)
            {
                world.RunDeferred();
                world.RunDialogueEquips(equipSerial);
                world.ShowDialogueJumps(jumpSerial);
            }
        }
    }
}
