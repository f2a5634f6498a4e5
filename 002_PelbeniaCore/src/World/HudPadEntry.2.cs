namespace Pelbenia.Core.World;

/// <summary>One outlined entry of a pad column.</summary>
public readonly record struct HudPadEntry(HudPadSource Source, int Box, int Index, DefaultActionKind? Default, HudTargetRole Role, object? Key);

/// <summary>
/// What the pad is pointing at this frame. The control implements it with game access; <see cref="ActionBarMemory"/>'s
/// keys are what keeps a remembered choice the same one while the list around it changes.
/// </summary>
public interface IHudPadSource
{
    /// <summary>Whether anything is picked up or targeted.</summary>
    bool HasTarget { get; }
    /// <summary>What it is. The column goes back to the default when this changes to another kind of target.</summary>
    object? TargetObject { get; }
    /// <summary>What <see cref="TargetObject"/> is.</summary>
    HudTargetKind TargetKind { get; }
    /// <summary>How the target's lock stands.</summary>
    LockedOpen TargetLockedOpen { get; }
    /// <summary>Enabled default actions, in register order.</summary>
    int DefaultCount { get; }
    /// <summary>The <paramref name="index"/>th default action.</summary>
    DefaultActionKind DefaultKind(int index);
    /// <summary>Targeted entries ready now in box <paramref name="box"/>.</summary>
    int TargetCount(int box);
    /// <summary>What targeted box-<paramref name="box"/> entry <paramref name="index"/> is for, for shared action wording.</summary>
    HudTargetRole TargetRole(int box, int index);
    /// <summary>Targeted box-<paramref name="box"/> entry <paramref name="index"/>'s identity, for <see cref="ActionBarMemory.KeyOf"/>.</summary>
    object? TargetKey(int box, int index);
    /// <summary>Usable entries in own box <paramref name="box"/>.</summary>
    int SelfCount(int box);
    /// <summary>Own box-<paramref name="box"/> entry <paramref name="index"/>'s identity.</summary>
    object? SelfKey(int box, int index);
    /// <summary>Whether Back doubles as sneak-toggle.</summary>
    bool StealthShown { get; }
    /// <summary>Whether Back doubles as switch-weapons.</summary>
    bool SwitchWeaponsShown => false;
    /// <summary>Whether there is a form to pick.</summary>
    bool FormColumnShown => false;
    /// <summary>Whether there is a behaviour to pick.</summary>
    bool BehaviourColumnShown => false;
}

/// <summary>
/// The pad's selection: which column and entry are outlined, and what the player last picked in each column.
/// </summary>
/// <remarks>
/// Seven columns; the form and behaviour columns appear only while their switches say so.
/// </remarks>
public sealed class HudPadSelection
{
    /// <summary>Columns on the pad.</summary>
    public const int Columns = 7;
    /// <summary>The form column. Shown only while its switch is on.</summary>
    public const int FormColumn = 5;
    /// <summary>The behaviour column. Shown only while its switch is on.</summary>
    public const int BehaviourColumn = 6;

    /// <summary>
    /// Whether a column is on screen when the form and behaviour columns are behind switches.
    /// </summary>
    public static bool ColumnShown(int column, bool forms, bool behaviours) => column switch
    {
        < 0 or > BehaviourColumn => false,
        BehaviourColumn => behaviours,
        FormColumn => forms,
        _ => true,
    };

    /// <summary>How many columns are on screen when <paramref name="forms"/> and <paramref name="behaviours"/> say whether their extra ones exist.</summary>
    public static int ShownColumns(bool forms, bool behaviours = false) =>
        FormColumn + (forms ? 1 : 0) + (behaviours ? 1 : 0);

    /// <summary>Whether the column is allocated at all - from <see cref="FormColumn"/> on, on its switch.</summary>
    public bool Builds(int column) => ColumnShown(column, _forms, _behaviours);

    /// <summary>How many columns exist.</summary>
    public int BuiltColumns => ShownColumns(_forms, _behaviours);

    /// <summary>
    /// Both switches are set only in Rebuild. Until the first Rebuild, Builds and BuiltColumns
    /// treat the extra columns as absent.
    /// </summary>
    private bool _forms, _behaviours;

    /// <summary>The default column, the one an empty bar has.</summary>
    public const int DefaultColumn = 0;
    private readonly HudMemory _memory;

    /// <summary>Builds the pad with a memory of its own.</summary>
    public HudPadSelection() : this(new()) { }

    public HudPadSelection(HudMemory memory)
    {
        _memory = memory;
        for (var i = 0; i < Columns; i++) { _entries[i] = new List<HudPadEntry>(8); }
    }

    /// <summary>The column shown.</summary>
    public int Column { get; private set; }

    private readonly List<HudPadEntry>[] _entries = new List<HudPadEntry>[Columns];
    /// <summary>
    /// Each column has its own outlined row, set by Restore on every Rebuild and by Cycle.
    /// </summary>
    private readonly int[] _row = new int[Columns];
    private object? _target;
    private HudTargetKind _targetKind;

    /// <summary>Whether the two kinds of something are the same kind for the sake of the column.</summary>
    public static bool KeepsColumn(HudTargetKind previous, HudTargetKind next) => previous != HudTargetKind.None && previous == next;

    /// <summary>
    /// Re-examines the pad for the frame, keeping the remembered column and entry where they are still there.
    /// </summary>
    public void Rebuild(IHudPadSource source)
    {
        foreach (var list in _entries) { list.Clear(); }

        var picked = source.HasTarget;
        var target = picked ? source.TargetObject : null;
        var kind = picked ? source.TargetKind : HudTargetKind.None;

        // The target is compared by reference, so an equal but different object counts as a new
        // target.
        if (!ReferenceEquals(target, _target) || kind != _targetKind)
        {
            // A new target of the same kind keeps the column.
            if (!KeepsColumn(_targetKind, kind)) { Column = DefaultColumn; }
            _target = target;
            _targetKind = kind;
        }

        // With nothing picked, every target count is 0, so only defaults and own entries can
        // appear.
        var box0 = picked ? source.TargetCount(0) : 0;
        var box1 = picked ? source.TargetCount(1) : 0;
        var box2 = picked ? source.TargetCount(2) : 0;

        var column = _entries[DefaultColumn];
        var defaults = picked ? source.DefaultCount : 0;

        // A lock whose prompt offers Security or Bash stands in for the opening defaults; a scripted one keeps one at the end.
        var lockOpen = picked ? source.TargetLockedOpen : LockedOpen.Nothing;
        // The pattern test binds before &&. Only an unlocked or scripted lock qualifies, and only
        // when the target really offers Bash or Security.
        var lockSubstitutes = lockOpen is LockedOpen.Nothing or LockedOpen.Script && OffersSecurityOrBash(source, box0, box1);
        var swallowOpen = lockSubstitutes && lockOpen == LockedOpen.Nothing;
        var swallowScript = lockSubstitutes && lockOpen == LockedOpen.Script;
        // -1 means no default was held back. Otherwise it is the last opening default skipped for
        // a scripted lock.
        var swallowed = -1;

        // Defaults in their own order, with the mine pair swapped so Recover comes before Disable.
        ulong taken = 0, box1Taken = 0;
        // The swap happens only when the first two defaults are exactly Disable then Recover.
        var swap = defaults >= 2
                   && source.DefaultKind(0) == DefaultActionKind.DisableMine && source.DefaultKind(1) == DefaultActionKind.RecoverMine;
        for (var d = 0; d < defaults; d++)
        {
            // With the swap, d = 0 reads default 1 and d = 1 reads default 0. All later defaults
            // keep their place.
            var at = swap && d < 2 ? 1 - d : d;
            var kind2 = source.DefaultKind(at);

            if ((swallowOpen || swallowScript)
                && kind2 is DefaultActionKind.OpenDoor or DefaultActionKind.Unlock or DefaultActionKind.ExamineKey)
            {
                // For a scripted lock, the skipped default is added again once, after the target
                // entries.
                if (swallowScript) { swallowed = at; }
                continue;
            }

            var match = DuplicateRole(kind2);
            var box = kind2 == DefaultActionKind.RecoverMine ? 1 : 0;

            // Bash brings the target's Security entries into this column.
            if (kind2 == DefaultActionKind.Bash)
            {
                // The taken masks hold 64 bits, so only the first 64 box-1 entries can be pulled
                // in here.
                for (var i = 0; i < box1 && i < 64; i++)
                {
                    if ((box1Taken & (1UL << i)) == 0 && source.TargetRole(1, i) == HudTargetRole.Security)
                    {
                        box1Taken |= 1UL << i;
                        column.Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, HudTargetRole.Security, source.TargetKey(1, i)));
                    }
                }
            }

            // A default the target box also offers is shown once, as the target's entry.
            var found = -1;
            if (match != HudTargetRole.Other)
            {
                var count = box == 0 ? box0 : box1;
                var mask = box == 0 ? taken : box1Taken;
                // The first target entry with the same role that is not yet taken stands in for
                // this default.
                for (var i = 0; i < count && i < 64; i++)
                {
                    if ((mask & (1UL << i)) == 0 && source.TargetRole(box, i) == match) { found = i; break; }
                }
            }

            if (found >= 0)
            {
                if (box == 0) { taken |= 1UL << found; } else { box1Taken |= 1UL << found; }
                column.Add(new HudPadEntry(HudPadSource.TargetBox, box, found, kind2, match, source.TargetKey(box, found)));
            }
            else if (kind2 != DefaultActionKind.Bash || at == 0)
            {
                column.Add(new HudPadEntry(HudPadSource.Default, -1, at, kind2, HudTargetRole.Other, DefaultKeys[(int)kind2]));
            }
        }

        for (var i = 0; i < box0; i++)
        {
            // Entries past 64 cannot be marked taken, so they are always added.
            if (i >= 64 || (taken & (1UL << i)) == 0)
            {
                column.Add(new HudPadEntry(HudPadSource.TargetBox, 0, i, null, source.TargetRole(0, i), source.TargetKey(0, i)));
            }
        }

        for (var i = 0; i < box1; i++)
        {
            var role = source.TargetRole(1, i);
            if (role is HudTargetRole.RecoverMine or HudTargetRole.Security)
            {
                if (i >= 64 || (box1Taken & (1UL << i)) == 0)
                {
                    column.Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
                }
            }
            else if (role == HudTargetRole.SecurityTool)
            {
                // Security tools go to column 4, ahead of the own box-1 and box-2 entries added
                // there later.
                _entries[4].Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
            }
            else
            {
                _entries[1].Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
            }
        }

        if (swallowed >= 0)
        {
            var swallowedKind = source.DefaultKind(swallowed);
            column.Add(new HudPadEntry(HudPadSource.Default, -1, swallowed, swallowedKind, HudTargetRole.Other,
                DefaultKeys[(int)swallowedKind]));
        }

        // Sneak-toggle appears only when the column offers no Attack.
        if (source.StealthShown && !OffersAttack(column))
        {
            column.Add(new HudPadEntry(HudPadSource.Stealth, -1, 0, null, HudTargetRole.Other, StealthKey));
        }

        if (source.SwitchWeaponsShown)
        {
            column.Add(new HudPadEntry(HudPadSource.SwitchWeapons, -1, 0, null, HudTargetRole.Other, SwitchWeaponsKey));
        }

        // This placeholder keeps the default column from ever being empty.
        if (column.Count == 0)
        {
            column.Add(new HudPadEntry(HudPadSource.NoAction, -1, 0, null, HudTargetRole.Other, NoActionKey));
        }

        var plants = false;
        for (var i = 0; i < box2; i++)
        {
            var role = source.TargetRole(2, i);
            plants |= role == HudTargetRole.PlantMine;
            _entries[2].Add(new HudPadEntry(HudPadSource.TargetBox, 2, i, null, role, source.TargetKey(2, i)));
        }

        // Own box-3 entries fill column 2 only when the target offers no PlantMine entry.
        if (!plants) { AddSelf(source, 2, 3); }
        AddSelf(source, 3, 0);
        AddSelf(source, 4, 1);
        AddSelf(source, 4, 2);

        _forms = source.FormColumnShown;
        if (_forms) { AddSelf(source, 5, 4); }

        _behaviours = source.BehaviourColumnShown;
        if (_behaviours) { AddSelf(source, 6, 5); }

        // Restore runs after every column is filled, so stamps are compared across the whole
        // column.
        for (var i = 0; i < Columns; i++) { Restore(i); }

        // The remembered column may have gone empty this frame.
        if (_entries[Column].Count == 0)
        {
            for (var i = 0; i < Columns; i++)
            {
                if (_entries[i].Count > 0) { Column = i; break; }
            }
        }
    }

    private void AddSelf(IHudPadSource source, int column, int box)
    {
        for (int count = source.SelfCount(box), i = 0; i < count; i++)
        {
            _entries[column].Add(new HudPadEntry(HudPadSource.SelfBox, box, i, null, HudTargetRole.Other, source.SelfKey(box, i)));
        }
    }

    /// <summary>Whether the column offers Attack.</summary>
    private static bool OffersAttack(List<HudPadEntry> column)
    {
        foreach (var entry in column)
        {
            if (entry.Default == DefaultActionKind.Attack || entry.Role == HudTargetRole.Attack)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the action prompt carries a real Security or Bash entry.</summary>
    private static bool OffersSecurityOrBash(IHudPadSource source, int box0, int box1)
    {
        for (var i = 0; i < box0; i++) { if (source.TargetRole(0, i) == HudTargetRole.Bash) { return true; } }
        for (var i = 0; i < box1; i++) { if (source.TargetRole(1, i) == HudTargetRole.Security) { return true; } }
        return false;
    }

    /// <summary>The target role that offers the same action as a default.</summary>
    private static HudTargetRole DuplicateRole(DefaultActionKind kind) => kind switch
    {
        DefaultActionKind.Attack => HudTargetRole.Attack,
        DefaultActionKind.Bash => HudTargetRole.Bash,
        DefaultActionKind.DisableMine => HudTargetRole.DisableMine,
        DefaultActionKind.RecoverMine => HudTargetRole.RecoverMine,
        _ => HudTargetRole.Other,
    };

    private static readonly object StealthKey = new();
    private static readonly object NoActionKey = new();
    private static readonly object SwitchWeaponsKey = new();
    private static readonly object[] DefaultKeys = Enum.GetValues<DefaultActionKind>().Select(k => (object)k).ToArray();

    /// <summary>Outlines the entry the player last picked in the column, if it is there.</summary>
    private void Restore(int column)
    {
        var entries = _entries[column];
        // When no entry has a positive stamp, the first row is outlined. On equal stamps the
        // earlier row wins.
        var best = 0;
        var bestStamp = 0L;
        for (var i = 0; i < entries.Count; i++)
        {
            var stamp = StampOf(column, entries[i]);
            if (stamp > bestStamp) { bestStamp = stamp; best = i; }
        }

        _row[column] = best;
    }

    /// <summary>When this column last picked <paramref name="entry"/>, or 0 when it never did.</summary>
    private long StampOf(int column, in HudPadEntry entry) => entry.Source switch
    {
        HudPadSource.TargetBox => _memory.Targets.StampOf(entry.Box, entry.Key),
        HudPadSource.SelfBox => _memory.Bar.StampOf(entry.Box, entry.Key),
        _ => _memory.PadStamp(column, entry.Key),
    };

    /// <summary>Moves to the column in the given direction that has something in it, wrapping; reports whether it moved.</summary>
    public bool Step(int direction)
    {
        var dir = Math.Sign(direction);
        if (dir == 0) { return false; }

        // The current column is skipped, and each other column is tried once.
        for (var i = 1; i < Columns; i++)
        {
            // In C#, % keeps the sign, so negatives are wrapped here. For example, Column 0
            // stepping -1 gives -1 % 7 = -1, which becomes 6.
            var column = (Column + dir * i) % Columns;
            if (column < 0) { column += Columns; }

            if (_entries[column].Count > 0)
            {
                Column = column;
                return true;
            }
        }

        return false;
    }

    /// <summary>Jumps to a column if there is anything in it; reports whether it moved.</summary>
    public bool Select(int column)
    {
        // Out-of-range columns are clamped to the nearest edge, not rejected.
        column = Math.Clamp(column, 0, Columns - 1);
        if (_entries[column].Count == 0) { return false; }

        Column = column;
        return true;
    }

    /// <summary>Moves in the selected column to the entry in the direction and remembers it for that column; reports whether it moved.</summary>
    public bool Cycle(int direction)
    {
        var entries = _entries[Column];
        // A single entry has nowhere to cycle to, so nothing is remembered.
        if (entries.Count < 2) { return false; }

        // The double modulo keeps the row in range. For example, row 0 of 3 stepping -1 gives (-1
        // + 3) % 3 = 2.
        var next = ((_row[Column] + Math.Sign(direction)) % entries.Count + entries.Count) % entries.Count;
        _row[Column] = next;

        var chosen = entries[next];
        switch (chosen.Source)
        {
            case HudPadSource.TargetBox: _memory.Targets.Choose(chosen.Box, chosen.Index, chosen.Key); break;
            case HudPadSource.SelfBox: _memory.Bar.Choose(chosen.Box, chosen.Key); break;
            default: _memory.RememberPad(Column, chosen.Key); break;
        }
        return true;
    }

    /// <summary>What applying is for this selection. Nothing for an empty column.</summary>
    public HudPadUse UseFor(bool queue)
    {
        // An empty column and the placeholder both apply nothing.
        if (Current is not { } entry || entry.Source == HudPadSource.NoAction) { return HudPadUse.None; }
        if (entry.Source == HudPadSource.Stealth) { return queue ? HudPadUse.None : HudPadUse.Stealth; }
        if (entry.Source == HudPadSource.SwitchWeapons) { return HudPadUse.SwitchWeapons; }

        // Default-source entries are always built with a Default kind, so .Value does not throw
        // here.
        return entry.Source == HudPadSource.Default
               && new DefaultActionEntry(entry.Default!.Value, true, 0).RunsAsDefaultAction
            ? queue ? HudPadUse.None : HudPadUse.DefaultAction
            : HudPadUse.Entry;
    }

    /// <summary>The shown entry, or none for an empty column.</summary>
    public HudPadEntry? Shown(int column)
    {
        var entries = _entries[column];
        // The row is clamped because the column may have changed size since the row was set.
        return entries.Count > 0 ? entries[Math.Clamp(_row[column], 0, entries.Count - 1)] : null;
    }

    /// <summary>The current column's shown entry, if it has one.</summary>
    public HudPadEntry? Current => Shown(Column);

    /// <summary>A column's entries, in the order they step through.</summary>
    public IReadOnlyList<HudPadEntry> Entries(int column) => _entries[column];

    /// <summary>The column's remembered row; stable until the column refills. Paired with <see cref="Entries"/> for the drawing.</summary>
    public int Row(int column) => _row[column];

}
