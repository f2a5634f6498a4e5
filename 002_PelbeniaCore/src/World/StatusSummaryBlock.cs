/*
 * Collects pending status-summary notifications (journal, credits, experience, alignment shifts,
 * items, influence and max Force changes) as flags and running deltas, reads and writes them as a
 * GFF struct, and turns them into cue rows and popup rows when flushed. Add is the single capture
 * path: it honours the suppression countdown, accumulates each kind's delta and sets pending bits.
 * Received item names are kept in three parallel lists that are separate from the deltas, so Clear
 * leaves them in place. TakeFlush and TakeSummary both read a snapshot of the flags and totals
 * before calling Clear, so they must compute everything first.
 */
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed class StatusSummaryBlock
{
    /// <summary>
    /// Parallel to _receivedCounts and _receivedCredits: entry i of each list describes the same
    /// received item, so all three are appended and cleared together.
    /// </summary>
    private readonly List<string> _receivedNames = [];

    private readonly List<int> _receivedCounts = [];
    private readonly List<bool> _receivedCredits = [];
    public StatusSummaryFlags Flags { get; private set; }
    public byte LightTotal { get; private set; }
    public byte DarkTotal { get; private set; }
    public int Credits { get; private set; }
    public int PlotXp { get; private set; }
    public int StealthXp { get; private set; }
    public int Suppression { get; private set; }
    public int InfluenceGainedMask { get; private set; }
    public int InfluenceLostMask { get; private set; }
    public int MaxForceGained { get; private set; }
    public int MaxForceLost { get; private set; }
    public IReadOnlyList<string> ReceivedNames => _receivedNames;

    public void AddReceivedName(string name, int count = 1, bool credits = false)
    {
        _receivedNames.Add(name);
        // A count below 1, including zero or negative, is stored as 1, so CondenseReceived always
        // sums positive counts.
        _receivedCounts.Add(Math.Max(1, count));
        _receivedCredits.Add(credits);
    }

    public void ClearReceivedNames()
    {
        _receivedNames.Clear();
        _receivedCounts.Clear();
        _receivedCredits.Clear();
    }

    public void Load(GffStruct s)
    {
        // Position i in this array is flag bit i, both here and in Save's Bit(i) calls, so
        // reordering names breaks the round trip.
        string[] flagNames =
        [
            "DISPLAYSPENDING", "SOUNDPENDING", "ITEMRECEIVED", "ITEMLOST", "JOURNAL",
            "LEVELUPSOUND", "NEWQUESTSOUND", "COMPLETESOUND", "CREDITSNET",
        ];
        Flags = StatusSummaryFlags.None;
        for (var i = 0; i < flagNames.Length; i++)
            if (s.GetInt(flagNames[i]) != 0) Flags |= (StatusSummaryFlags)(1 << i);
        if (s.GetInt("DARKALIGNSOUND") != 0) Flags |= StatusSummaryFlags.DarkSound;
        if (s.GetInt("LIGHTALIGNSOUND") != 0) Flags |= StatusSummaryFlags.LightSound;
        // The stored int is narrowed to a byte, so only the low 8 bits of the shift totals survive
        // loading.
        LightTotal = (byte)s.GetInt("LIGHTSHIFT");
        DarkTotal = (byte)s.GetInt("DARKSHIFT");
        Credits = s.GetInt("CREDITS");
        PlotXp = s.GetInt("XP");
        StealthXp = s.GetInt("STEALTHXP");
        Suppression = s.GetInt("SUPPRESSED");
        InfluenceGainedMask = s.GetInt("INFGAIN");
        InfluenceLostMask = s.GetInt("INFLOST");
        MaxForceGained = s.GetInt("MAXFPGAIN");
        MaxForceLost = s.GetInt("MAXFPLOST");
    }

    public void WriteTo(GffStruct target, GameKind game)
    {
        // Builds a fresh struct with Save(game) and copies each of its fields into target by label
        // and type.
        foreach (var field in Save(game).Fields) target.Set(field.Label, field.Type, field.Value);
    }

    public GffStruct Save(GameKind game = GameKind.K1)
    {
        const GffFieldType B = GffFieldType.Byte, I = GffFieldType.Int;
        // Bit(n) reads the same raw bit index that Load set for the n-th name, independent of the
        // named enum members.
        byte Bit(int bit) => (Flags & (StatusSummaryFlags)(1 << bit)) != 0 ? (byte)1 : (byte)0;
        byte Has(StatusSummaryFlags flag) => (Flags & flag) != 0 ? (byte)1 : (byte)0;
        var s = new GffStruct()
            .Set("DISPLAYSPENDING", B, Bit(0)).Set("ITEMRECEIVED", B, Bit(2)).Set("ITEMLOST", B, Bit(3))
            .Set("JOURNAL", B, Bit(4)).Set("LIGHTSHIFT", B, LightTotal).Set("DARKSHIFT", B, DarkTotal)
            .Set("CREDITS", I, Credits).Set("CREDITSNET", B, Bit(8)).Set("XP", I, PlotXp)
            .Set("STEALTHXP", I, StealthXp).Set("SOUNDPENDING", B, Bit(1)).Set("LEVELUPSOUND", B, Bit(5))
            .Set("NEWQUESTSOUND", B, Bit(6)).Set("COMPLETESOUND", B, Bit(7));
        // K1 output omits the alignment-sound fields and, below, the influence and max Force
        // fields; SUPPRESSED is written for both games.
        if (game == GameKind.TSL)
            s.Set("DARKALIGNSOUND", B, Has(StatusSummaryFlags.DarkSound))
                .Set("LIGHTALIGNSOUND", B, Has(StatusSummaryFlags.LightSound));
        s.Set("SUPPRESSED", I, Suppression);
        if (game == GameKind.TSL)
            s.Set("INFGAIN", I, InfluenceGainedMask).Set("INFLOST", I, InfluenceLostMask)
                .Set("MAXFPGAIN", I, MaxForceGained).Set("MAXFPLOST", I, MaxForceLost);
        return s;
    }

    public bool RowPending => (Flags & StatusSummaryFlags.RowPending) != 0;
    /// <summary>
    /// True when either a row or a sound is waiting, so a sound-only capture such as a level-up
    /// still counts as pending.
    /// </summary>
    public bool Pending => (Flags & (StatusSummaryFlags.RowPending | StatusSummaryFlags.SoundPending)) != 0;

    /// The per-kind capture gate: adds the action's delta, sets the kind's bit.
    /// `alignmentCue` defaults to the game's cue (K1 false, TSL true).
    public bool Add(NotificationType type, int amount = 0, GameKind game = GameKind.K1, bool? alignmentCue = null)
    {
        // While suppressed, each capture only consumes one count and is dropped: after
        // Suppress(2), the first two calls return false and the third records.
        if (Suppression > 0)
        {
            Suppression--;
            return false;
        }

        switch (type)
        {
            case NotificationType.Journal:
                Flags |= StatusSummaryFlags.RowPending | StatusSummaryFlags.Journal;
                break;
            case NotificationType.Credits:
                if (amount != 0)
                {
                    // The sign test runs before the addition, so NetChange marks a crossing of
                    // zero: Credits 50 plus amount -80 sets it and leaves Credits at -30. The &&
                    // pairs bind before ||.
                    if (Credits > 0 && amount < 0 || Credits < 0 && amount > 0) Flags |= StatusSummaryFlags.NetChange;
                    Credits += amount;
                    Flags |= StatusSummaryFlags.RowPending;
                }

                break;
            case NotificationType.PlotXp:
                if (amount != 0)
                {
                    PlotXp += amount;
                    Flags |= StatusSummaryFlags.RowPending;
                }

                break;
            case NotificationType.StealthXp:
                if (amount != 0)
                {
                    StealthXp += amount;
                    Flags |= StatusSummaryFlags.RowPending;
                }

                break;
            case NotificationType.Alignment or NotificationType.AlignmentAlt:
            {
                // Only the low 8 bits of amount count, read as signed: 200 becomes -56 and adds 56
                // to DarkTotal.
                var delta = (sbyte)amount;
                if (delta == 0) break;
                switch (delta)
                {
                    case > 0:
                        LightTotal += (byte)delta;
                        break;
                    case < 0:
                        DarkTotal += (byte)-delta;
                        break;
                }

                // An explicit alignmentCue wins; when null, the cue fires only for TSL.
                if (alignmentCue ?? game == GameKind.TSL) FlagAlignmentSound();
                Flags |= StatusSummaryFlags.RowPending;
                break;
            }
            case NotificationType.ItemReceived:
                Flags |= StatusSummaryFlags.RowPending | StatusSummaryFlags.ItemReceived;
                break;
            case NotificationType.ItemLost:
                Flags |= StatusSummaryFlags.RowPending | StatusSummaryFlags.ItemLost;
                break;
            case NotificationType.LevelUpSound:
                Flags |= StatusSummaryFlags.SoundPending | StatusSummaryFlags.LevelSound;
                break;
            case NotificationType.QuestSound:
                Flags |= StatusSummaryFlags.SoundPending | StatusSummaryFlags.QuestSound;
                break;
            case NotificationType.QuestCompleteSound:
                Flags |= StatusSummaryFlags.SoundPending | StatusSummaryFlags.CompleteSound;
                break;
            case NotificationType.InfluenceGained:
                if (game != GameKind.TSL) break;
                // The shift is masked to 0–31 so it stays valid, but CompanionNames reads only
                // bits 0–11.
                InfluenceGainedMask |= 1 << (amount & 0x1F);
                Flags |= StatusSummaryFlags.RowPending;
                break;
            case NotificationType.InfluenceLost:
                if (game != GameKind.TSL) break;
                InfluenceLostMask |= 1 << (amount & 0x1F);
                Flags |= StatusSummaryFlags.RowPending;
                break;
            case NotificationType.MaxForceGained:
                if (game != GameKind.TSL) break;
                MaxForceGained += amount;
                Flags |= StatusSummaryFlags.RowPending;
                break;
            case NotificationType.MaxForceLost:
                if (game != GameKind.TSL) break;
                MaxForceLost += amount;
                Flags |= StatusSummaryFlags.RowPending;
                break;
        }

        return true;
    }

    private void FlagAlignmentSound()
    {
        // The larger running total decides which alignment sound is kept, and the other one is
        // cleared so at most one is set.
        if (LightTotal > DarkTotal)
            Flags = (Flags & ~StatusSummaryFlags.DarkSound) | StatusSummaryFlags.LightSound | StatusSummaryFlags.SoundPending;
        else if (DarkTotal > LightTotal)
            Flags = (Flags & ~StatusSummaryFlags.LightSound) | StatusSummaryFlags.DarkSound | StatusSummaryFlags.SoundPending;
        else
        {
            // On a tie neither alignment sound stays, and SoundPending is dropped too unless a
            // level, quest or complete sound still needs it.
            Flags &= ~(StatusSummaryFlags.DarkSound | StatusSummaryFlags.LightSound);
            if ((Flags & (StatusSummaryFlags.LevelSound | StatusSummaryFlags.QuestSound | StatusSummaryFlags.CompleteSound)) == 0)
                Flags &= ~StatusSummaryFlags.SoundPending;
        }
    }

    /// Sting row picked at flush: dark 9014, light 9015, otherwise 0.
    public int AlignmentVisual => (Flags & StatusSummaryFlags.DarkSound) != 0 ? DarkShiftVisual
        : (Flags & StatusSummaryFlags.LightSound) != 0 ? LightShiftVisual : 0;

    /// <summary>
    /// Cue row numbers returned by Sounds in this order; rows 17 and 18 are the alignment stings.
    /// </summary>
    public const int LevelSoundRow = 12;
    public const int QuestSoundRow = 13;
    public const int CompleteSoundRow = 14;
    public const int DarkSoundRow = 17;
    public const int LightSoundRow = 18;
    public const int DarkShiftVisual = 9014;
    public const int LightShiftVisual = 9015;

    /// <summary>
    /// Derives the feedback switch from game data through TslRules.AlignmentFeedback and then
    /// applies the row test below.
    /// </summary>
    public static bool IsAlignmentSting(GameData data, int row) => IsAlignmentSting(TslRules.AlignmentFeedback(data), row);
    /// <summary>
    /// True only when feedback is on and the row is 17 or 18.
    /// </summary>
    public static bool IsAlignmentSting(bool alignmentFeedback, int row) => alignmentFeedback && row is DarkSoundRow or LightSoundRow;

    /// The suppression counter: a capture while `Suppression > 0`
    /// decrements it instead of recording.
    public void Suppress(int count)
    {
        // A negative count is ignored and keeps the current countdown; zero cancels it.
        if (count >= 0) Suppression = count;
    }

    /// Posted cue rows in flush order: level-up 12 / quest 13 / complete 14, then alignment 17/18.
    public List<int> Sounds()
    {
        // The capacity is only a starting size; up to five rows can be added.
        var rows = new List<int>(3);
        if ((Flags & StatusSummaryFlags.LevelSound) != 0) rows.Add(LevelSoundRow);
        if ((Flags & StatusSummaryFlags.QuestSound) != 0) rows.Add(QuestSoundRow);
        if ((Flags & StatusSummaryFlags.CompleteSound) != 0) rows.Add(CompleteSoundRow);
        if ((Flags & StatusSummaryFlags.DarkSound) != 0) rows.Add(DarkSoundRow);
        if ((Flags & StatusSummaryFlags.LightSound) != 0) rows.Add(LightSoundRow);
        return rows;
    }

    public void Reset(bool clearReceivedNames = false)
    {
        // Unlike Clear, this also ends any suppression countdown, and received names go only on
        // request.
        Clear();
        Suppression = 0;
        if (clearReceivedNames) ClearReceivedNames();
    }

    public void Clear()
    {
        // Suppression and the received-name lists are left untouched here.
        Flags = StatusSummaryFlags.None;
        // All deltas reset together.
        LightTotal = DarkTotal = 0;
        PlotXp = StealthXp = Credits = 0;
        InfluenceLostMask = MaxForceGained = MaxForceLost = InfluenceGainedMask = 0;
    }

    /// The flush hand-off: cue rows, receipt rows, the row visual
    /// from the captured flags, and the block fully cleared afterwards.
    public (List<int> Sounds, List<int> Receipts, int AlignmentVisual) TakeFlush()
    {
        // Sounds, the visual and every receipt test read state before Clear at the end wipes it.
        var sounds = Sounds();
        var visual = AlignmentVisual;
        var receipts = new List<int>();
        // Receipt numbers index IconTags; 6 is never produced. Row 4 means dark outweighs light, 5
        // the reverse, and a tie adds neither. NetChange alone, with Credits back at zero, adds no
        // receipt here.
        if ((Flags & StatusSummaryFlags.Journal) != 0) receipts.Add(0);
        if (Credits != 0) receipts.Add(1);
        if (PlotXp != 0) receipts.Add(2);
        if (StealthXp != 0) receipts.Add(3);
        if (LightTotal < DarkTotal) receipts.Add(4);
        if (DarkTotal < LightTotal) receipts.Add(5);
        if ((Flags & StatusSummaryFlags.ItemReceived) != 0) receipts.Add(7);
        if ((Flags & StatusSummaryFlags.ItemLost) != 0) receipts.Add(8);
        if (InfluenceGainedMask != 0) receipts.Add(9);
        if (InfluenceLostMask != 0) receipts.Add(10);
        if (MaxForceGained != 0) receipts.Add(11);
        if (MaxForceLost != 0) receipts.Add(12);
        ClearReceivedNames();
        Clear();
        return (sounds, receipts, visual);
    }

    /// <summary>
    /// Indexed by receipt row number; null marks rows that have no icon label.
    /// </summary>
    public static readonly string[] IconTags =
    [
        "LBL_JOURNAL", "LBL_CASH", "LBL_PLOTXP", "LBL_STEALTHXP", "LBL_DARKSHIFT", "LBL_LIGHTSHIFT", null,
        "LBL_ITEMRCVD", "LBL_ITEMLOST", null, null, null, null,
    ];
    /// <summary>
    /// Entry i is the name looked up for influence mask bit i, so only the twelve lowest bits are
    /// shown.
    /// </summary>
    public static readonly int[] CompanionNameStrRefs =
    [
        48391, 102045, 49456, 48392, 102046, 27766,
        102048, 102049, 22095, 48384, 102047, 48393,
    ];

    public StatusSummaryContent TakeSummary(Func<int, string> tlk, GameKind game = GameKind.K1,
        Func<string, string>? parse = null)
    {
        var tsl = game == GameKind.TSL;
        var sounds = Sounds();
        var visual = AlignmentVisual;
        var rows = new List<StatusSummaryRow>();
        var lines = new List<int>();
        var journal = (Flags & StatusSummaryFlags.Journal) != 0;
        // Each later non-empty row overwrites this, so the returned summary is the value text of
        // the last such row, or null if none.
        string? summary = null;

        if (journal)
        {
            rows.Add(new StatusSummaryRow(0));
            lines.Add(0);
        }

        var net = (Flags & StatusSummaryFlags.NetChange) != 0;
        // A credits row also appears when NetChange is set and the total has returned to zero.
        if (Credits != 0 || net)
        {
            // Negating through long avoids overflow when Credits is int.MinValue.
            summary = Credits >= 0 ? $"{Credits}" : $"{-(long)Credits}";
            var text = Token(tlk(Credits >= 0 ? StatusSummaryStrings.CreditsReceived : StatusSummaryStrings.CreditsLost), summary);
            rows.Add(new StatusSummaryRow(1, net ? tlk(StatusSummaryStrings.NetChange) + text : text));
            lines.Add(1);
        }

        if (PlotXp != 0)
        {
            summary = $"{PlotXp}";
            rows.Add(new StatusSummaryRow(2, Token(tlk(StatusSummaryStrings.XpReceived), summary)));
            lines.Add(2);
        }

        if (StealthXp != 0)
        {
            summary = $"{StealthXp}";
            rows.Add(new StatusSummaryRow(3, Token(tlk(StatusSummaryStrings.StealthXpReceived), summary)));
            lines.Add(3);
        }

        // Each nonzero side gets a row, but only the strictly larger side gets a line; with light
        // 3 and dark 5, rows 4 and 5 appear and only 4 is a line.
        if (DarkTotal != 0)
        {
            rows.Add(new StatusSummaryRow(4));
            if (DarkTotal > LightTotal) lines.Add(4);
        }

        if (LightTotal != 0)
        {
            rows.Add(new StatusSummaryRow(5));
            if (LightTotal > DarkTotal) lines.Add(5);
        }

        // The net row only appears when both sides moved and differ; its bool records which side
        // won.
        if (LightTotal != 0 && DarkTotal != 0 && LightTotal != DarkTotal)
            rows.Add(new StatusSummaryRow(6, tlk(LightTotal > DarkTotal ? StatusSummaryStrings.NetLightShift : StatusSummaryStrings.NetDarkShift), LightTotal > DarkTotal));

        if (tsl)
        {
            // For TSL the received row depends on stored names alone, not on the ItemReceived
            // flag; for K1 the flag decides and the row carries no text.
            var text = ReceivedText(parse);
            if (text is { Length: > 0 })
            {
                summary = text;
                rows.Add(new StatusSummaryRow(7, Token(tlk(StatusSummaryStrings.ItemsReceived), text).TrimEnd('\n'), false,
                    CondenseReceived(SplitNames(text))));
                lines.Add(7);
            }
        }
        else if ((Flags & StatusSummaryFlags.ItemReceived) != 0)
        {
            rows.Add(new StatusSummaryRow(7, null, false, CondenseReceived(SplitNames(ReceivedText(parse)))));
            lines.Add(7);
        }

        if ((Flags & StatusSummaryFlags.ItemLost) != 0)
        {
            rows.Add(new StatusSummaryRow(8));
            lines.Add(8);
        }

        if (tsl)
        {
            for (var kind = 9; kind <= 10; kind++)
            {
                // Kind 9 uses the gained mask and kind 10 the lost mask; an empty name list skips
                // the row.
                var text = CompanionNames(kind == 9 ? InfluenceGainedMask : InfluenceLostMask, tlk, parse);
                if (text is { Length: > 0 })
                {
                    summary = text;
                    rows.Add(new StatusSummaryRow(kind, Token(tlk(kind == 9 ? StatusSummaryStrings.InfluenceGained : StatusSummaryStrings.InfluenceLost), text)));
                    lines.Add(kind);
                }
            }

            if (MaxForceGained != 0)
            {
                rows.Add(new StatusSummaryRow(11));
                lines.Add(11);
            }

            if (MaxForceLost != 0)
            {
                rows.Add(new StatusSummaryRow(12));
                lines.Add(12);
            }
        }

        // Received names survive this Clear, unlike in TakeFlush.
        Clear();
        return new StatusSummaryContent(sounds, rows, lines, journal, summary, visual);
    }

    /// <summary>
    /// Empty input gives no names rather than one empty entry, and the trailing newline is removed
    /// before splitting.
    /// </summary>
    private static string[] SplitNames(string text) => text.Length == 0 ? [] : text.TrimEnd('\n').Split('\n');

    private string[] CondenseReceived(string[] names)
    {
        // Counts are matched by position, so if parse changed the number of lines the names are
        // returned unchanged.
        if (names.Length != _receivedNames.Count) return names;
        // Equal names collapse into "name (count)"; a credits entry adds its count
        // and appends the value even when it arrived alone.
        var order = new List<string>();
        var totals = new Dictionary<string, (int Count, bool Credits)>();
        for (var i = 0; i < names.Length; i++)
        {
            if (!totals.TryGetValue(names[i], out var entry)) order.Add(names[i]);
            totals[names[i]] = (entry.Count + _receivedCounts[i], entry.Credits || _receivedCredits[i]);
        }

        var result = new string[order.Count];
        for (var i = 0; i < order.Count; i++)
        {
            var (count, credits) = totals[order[i]];
            result[i] = count > 1 || credits ? $"{order[i]} ({count})" : order[i];
        }

        return result;
    }

    private string ReceivedText(Func<string, string>? parse)
    {
        if (_receivedNames.Count == 0) return "";
        var text = new StringBuilder();
        foreach (var name in _receivedNames) text.Append(name).Append('\n');
        var raw = text.ToString();
        // parse runs only when the text contains '<' or '{'; otherwise the raw newline-terminated
        // list is returned.
        return parse != null && (raw.Contains('<') || raw.Contains('{')) ? parse(raw) : raw;
    }

    private static string CompanionNames(int mask, Func<int, string> tlk, Func<string, string>? parse)
    {
        if (mask == 0) return "";
        var names = new List<string>();
        for (var i = 0; i < CompanionNameStrRefs.Length; i++)
            if ((mask & 1 << i) != 0)
            {
                var name = tlk(CompanionNameStrRefs[i]);
                names.Add(parse != null && (name.Contains('<') || name.Contains('{')) ? parse(name) : name);
            }

        return string.Join(", ", names);
    }

    /// <summary>
    /// Replaces every "&lt;CUSTOM0&gt;" token with value using ordinal matching; text without the
    /// token is returned unchanged.
    /// </summary>
    private static string Token(string text, string value) => text.Replace("<CUSTOM0>", value, StringComparison.Ordinal);
}

/// <summary>
/// Index is the popup row position, matching the order of StatusSummaryStrings.RowTags.
/// </summary>
public readonly record struct StatusSummaryRow(int Index, string? Text = null, bool NetShiftIsLight = false,
    IReadOnlyList<string>? Names = null);
