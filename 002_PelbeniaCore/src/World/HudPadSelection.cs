using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>
/// The arrow pad: columns of target and self entries, each remembering the row it last settled on.
/// </summary>
public sealed class HudPadSelection
{
    public const int Columns = 7;
    public const int FormColumn = 5;
    public const int BehaviourColumn = 6;
    public const int DefaultColumn = 0;

    private static readonly object StealthKey = new();
    private static readonly object NoActionKey = new();
    private static readonly object SwitchWeaponsKey = new();
    /// <summary>
    /// Indexed by (int)kind. This relies on the kinds running 0, 1, 2 and so on, in value order.
    /// </summary>
    private static readonly object[] DefaultKeys = [.. Enum.GetValues<DefaultActionKind>().Select(k => (object)k)];

    private readonly HudMemory _memory;
    private readonly List<HudPadEntry>[] _entries = new List<HudPadEntry>[Columns];
    private readonly int[] _row = new int[Columns];
    private object? _target;
    private HudTargetKind _targetKind;
    private bool _forms;
    private bool _behaviours;
    private bool _hopeless;
    private object? _hopelessPicked;

    /// <summary>The one rule of which columns the pad has.</summary>
    public static bool ColumnShown(int column, bool forms, bool behaviours) =>
        column is >= 0 and < FormColumn || (column == FormColumn && forms)
        || (column == BehaviourColumn && behaviours);

    /// <summary>How many columns are shown.</summary>
    public static int ShownColumns(bool forms, bool behaviours = false) =>
        FormColumn + (forms ? 1 : 0) + (behaviours ? 1 : 0);

    public bool Builds(int column) => ColumnShown(column, _forms, _behaviours);
    /// <summary>
    /// A count, not the highest index. Behaviours without forms gives 6 columns: indices 0 to 4 and
    /// 6.
    /// </summary>
    public int BuiltColumns => ShownColumns(_forms, _behaviours);

    public HudPadSelection() : this(new HudMemory()) { }
    public HudPadSelection(HudMemory memory)
    {
        _memory = memory;
        for (var c = 0; c < Columns; c++) _entries[c] = new List<HudPadEntry>(8);
    }

    /// <summary>The current column, with at least one entry whenever any column has one.</summary>
    public int Column { get; private set; }
    public IReadOnlyList<HudPadEntry> Entries(int column) => _entries[column];
    /// <summary>What a column last settled on.</summary>
    public int Row(int column) => _row[column];

    /// <summary>The entry last settled on, clamped into the present; none unless the column has one.</summary>
    public HudPadEntry? Shown(int column) =>
        _entries[column] is { Count: > 0 } all ? all[Math.Clamp(_row[column], 0, all.Count - 1)] : null;

    public HudPadEntry? Current => Shown(Column);

    /// <summary>Whether the column keeps its place when the target kind changes.</summary>
    public static bool KeepsColumn(HudTargetKind previous, HudTargetKind next) =>
        previous != HudTargetKind.None && previous == next;

    /// <summary>
    /// Rebuilds every column from the source and restores each column's remembered row.
    /// </summary>
    public void Rebuild(IHudPadSource source)
    {
        // Rows and Column survive the clear. Restore and the checks below settle them again.
        foreach (var column in _entries) column.Clear();

        var hasTarget = source.HasTarget;
        var target = hasTarget ? source.TargetObject : null;
        var targetKind = hasTarget ? source.TargetKind : HudTargetKind.None;
        // A new target is detected by reference. Any change drops the hopeless pick, so it must be
        // made again for this target.
        if (!ReferenceEquals(target, _target) || targetKind != _targetKind)
        {
            // The column keeps its place only when the kind is still what it was.
            if (!KeepsColumn(_targetKind, targetKind)) Column = DefaultColumn;
            _target = target;
            _hopelessPicked = null;
            _targetKind = targetKind;
        }
        // Target box 0 and box 1 feed the default column. Box 2 feeds the mine column.
        var box0 = hasTarget ? source.TargetCount(0) : 0;
        var box1 = hasTarget ? source.TargetCount(1) : 0;
        var forms = hasTarget ? source.TargetCount(2) : 0;
        var defaults = _entries[DefaultColumn];
        var shown = hasTarget ? source.DefaultCount : 0;
        var gate = hasTarget ? source.TargetLockedOpen : default;
        _hopeless = hasTarget && source.TargetSecurityHopeless;
        var offersSecurityOrBash = gate is LockedOpen.Nothing or LockedOpen.Script
                                               && OffersSecurityOrBash(source, box0, box1, _hopeless);
        // With no script, opening, attack and bash defaults are dropped at a gate. With a script,
        // the last one held back returns after the boxes.
        var hopelessGate = offersSecurityOrBash && gate == LockedOpen.Nothing;
        var scriptGate = offersSecurityOrBash && gate == LockedOpen.Script;
        var scriptIndex = -1;
        // One bit per entry, so only a box's first 64 entries can be claimed. Later entries are
        // never claimed and are always added below.
        ulong box0Claimed = 0, box1Claimed = 0;
        // Disable before recover when the two lead; defaults follow in their own order.
        var swapped = shown >= 2 && source.DefaultKind(0) == DefaultActionKind.DisableMine
                                 && source.DefaultKind(1) == DefaultActionKind.RecoverMine;
        for (var d = 0; d < shown; d++)
        {
            var idx = swapped && d < 2 ? 1 - d : d;
            var kind = source.DefaultKind(idx);
            if ((hopelessGate || scriptGate)
                && kind is DefaultActionKind.OpenDoor or DefaultActionKind.Attack or DefaultActionKind.Bash)
            {
                // Held back at a gate; under a script the last one is added after the boxes.
                if (scriptGate) scriptIndex = idx;
                continue;
            }
            // A default whose own copy is in a box is shown as that box entry, so it is not listed
            // twice. RecoverMine looks in box 1, every other kind in box 0.
            var role = DuplicateRole(kind);
            var ownBox = kind == DefaultActionKind.RecoverMine ? 1 : 0;
            // Before Bash, the security entries of the second box are claimed.
            if (kind == DefaultActionKind.Bash && !_hopeless)
                for (var i = 0; i < box1 && i < 64; i++)
                    if ((box1Claimed & (1UL << i)) == 0 && source.TargetRole(1, i) == HudTargetRole.Security)
                    { box1Claimed |= 1UL << i; defaults.Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, HudTargetRole.Security, source.TargetKey(1, i))); }
            var match = -1;
            if (role != HudTargetRole.Other)
            {
                var count = ownBox == 0 ? box0 : box1;
                var claimed = ownBox == 0 ? box0Claimed : box1Claimed;
                for (var i = 0; i < count && i < 64; i++)
                    if ((claimed & (1UL << i)) == 0 && source.TargetRole(ownBox, i) == role) { match = i; break; }
            }
            if (match >= 0)
            {
                if (ownBox == 0) box0Claimed |= 1UL << match; else box1Claimed |= 1UL << match;
                defaults.Add(new HudPadEntry(HudPadSource.TargetBox, ownBox, match, kind, role, source.TargetKey(ownBox, match)));
            }
            else if (kind != DefaultActionKind.Bash || idx == 0)
                defaults.Add(new HudPadEntry(HudPadSource.Default, -1, idx, kind, HudTargetRole.Other, DefaultKeys[(int)kind]));
        }
        // Unclaimed box 0 entries follow the defaults, keeping their own role.
        for (var i = 0; i < box0; i++)
            if (i >= 64 || (box0Claimed & (1UL << i)) == 0)
                defaults.Add(new HudPadEntry(HudPadSource.TargetBox, 0, i, null, source.TargetRole(0, i), source.TargetKey(0, i)));
        for (var i = 0; i < box1; i++)
        {
            var role = source.TargetRole(1, i);
            // Security and attack entries go to the default column, security only when not
            // hopeless. Security tools go to column 4, everything else to column 1.
            if (role is HudTargetRole.Security or HudTargetRole.Attack)
            {
                if ((i >= 64 || (box1Claimed & (1UL << i)) == 0) && (!_hopeless || role != HudTargetRole.Security))
                    defaults.Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
            }
            else if (role == HudTargetRole.SecurityTool)
                _entries[4].Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
            else
                _entries[1].Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, role, source.TargetKey(1, i)));
        }
        if (scriptIndex >= 0)
        {
            var kind = source.DefaultKind(scriptIndex);
            defaults.Add(new HudPadEntry(HudPadSource.Default, -1, scriptIndex, kind, HudTargetRole.Other, DefaultKeys[(int)kind]));
        }
        if (_hopeless) // before the empty column check: a lone Security in box 1 must not look like nothing here
            for (var i = 0; i < box1; i++)
                if (source.TargetRole(1, i) == HudTargetRole.Security)
                    defaults.Add(new HudPadEntry(HudPadSource.TargetBox, 1, i, null, HudTargetRole.Security, source.TargetKey(1, i)));
        // Stealth is offered only where nothing in the column attacks.
        if (source.StealthShown && !OffersAttack(defaults))
            defaults.Add(new HudPadEntry(HudPadSource.Stealth, -1, 0, null, HudTargetRole.Other, StealthKey));
        if (source.SwitchWeaponsShown)
            defaults.Add(new HudPadEntry(HudPadSource.SwitchWeapons, -1, 0, null, HudTargetRole.Other, SwitchWeaponsKey));
        // The default column is never left empty, so the fallback at the end always finds a
        // column.
        if (defaults.Count == 0)
            defaults.Add(new HudPadEntry(HudPadSource.NoAction, -1, 0, null, HudTargetRole.Other, NoActionKey));
        var formClaimed = false;
        for (var i = 0; i < forms; i++)
        {
            var role = source.TargetRole(2, i);
            formClaimed |= role == HudTargetRole.PlantMine;
            _entries[2].Add(new HudPadEntry(HudPadSource.TargetBox, 2, i, null, role, source.TargetKey(2, i)));
        }
        // Self box 3 fills column 2 only when the target's own box has no PlantMine entry.
        if (!formClaimed) // otherwise the mines come from the target's own box
            AddSelf(source, 2, 3);
        // Column 3 takes self box 0. Column 4 takes self boxes 1 and 2, after any security tools.
        AddSelf(source, 3, 0);
        AddSelf(source, 4, 1);
        AddSelf(source, 4, 2);
        _forms = source.FormColumnShown;
        if (_forms) AddSelf(source, FormColumn, 4);
        _behaviours = source.BehaviourColumnShown;
        if (_behaviours) AddSelf(source, BehaviourColumn, 5);
        // Restore runs only after every column is filled, because it picks among the final
        // entries.
        for (var c = 0; c < Columns; c++) Restore(c);
        // The current column lost its entries, so move to the first column that has any.
        if (_entries[Column].Count == 0)
            for (var c = 0; c < Columns; c++)
                if (_entries[c].Count > 0) { Column = c; break; }
    }

    private void AddSelf(IHudPadSource source, int column, int box)
    {
        var count = source.SelfCount(box);
        for (var i = 0; i < count; i++)
            _entries[column].Add(new HudPadEntry(HudPadSource.SelfBox, box, i, null, HudTargetRole.Other, source.SelfKey(box, i)));
    }

    /// <summary>
    /// True for a default Attack or a box entry with the Attack role.
    /// </summary>
    private static bool OffersAttack(List<HudPadEntry> column)
    {
        foreach (var entry in column)
            if (entry.Default.GetValueOrDefault() == DefaultActionKind.Attack || entry.Role == HudTargetRole.Attack) return true;
        return false;
    }

    /// <summary>Whether the first box offers security or bash, or the second box security when not hopeless.</summary>
    private static bool OffersSecurityOrBash(IHudPadSource source, int box0, int box1, bool hopeless)
    {
        for (var i = 0; i < box0; i++)
            if (source.TargetRole(0, i) is HudTargetRole.Security or HudTargetRole.Bash) return true;
        for (var i = 0; !hopeless && i < box1; i++)
            if (source.TargetRole(1, i) == HudTargetRole.Security) return true;
        return false;
    }

    // The role a default action's own copy has in its box; Other when it has none.
    private static HudTargetRole DuplicateRole(DefaultActionKind kind) => kind switch
    {
        DefaultActionKind.Attack => HudTargetRole.Attack,
        DefaultActionKind.Bash => HudTargetRole.Bash,
        DefaultActionKind.DisableMine => HudTargetRole.DisableMine,
        DefaultActionKind.RecoverMine => HudTargetRole.RecoverMine,
        _ => HudTargetRole.Other,
    };

    /// <summary>
    /// The newest stamp wins and ties keep the earlier row. With no stamps at all, the row is 0.
    /// </summary>
    private void Restore(int column)
    {
        var all = _entries[column];
        var newest = 0;
        var newestTick = 0L;
        for (var i = 0; i < all.Count; i++)
        {
            if (column == DefaultColumn && _hopeless && all[i].Role == HudTargetRole.Security
                && !ReferenceEquals(_target, _hopelessPicked))
                continue; // not restored until picked for this target
            var tick = StampOf(column, all[i]);
            if (tick > newestTick) { newestTick = tick; newest = i; }
        }
        _row[column] = newest;
    }

    /// <summary>
    /// Self entries are stamped by their self box, not their column. Column 4 looks up boxes 1 and
    /// 2 separately.
    /// </summary>
    private long StampOf(int column, in HudPadEntry entry) => entry.Source switch
    {
        HudPadSource.TargetBox => _memory.Targets.StampOf(entry.Box, entry.Key),
        HudPadSource.SelfBox => _memory.Bar.StampOf(entry.Box, entry.Key),
        _ => _memory.PadStamp(column, entry.Key),
    };

    /// <summary>Move to the next column that has entries. False with none.</summary>
    public bool Step(int direction)
    {
        // Wraps around. Column 0 with direction -1 gives ((-1) % 7 + 7) % 7 = 6. Only the sign of
        // direction counts, and the current column is never revisited.
        var d = Math.Sign(direction);
        if (d == 0) return false;
        for (var i = 1; i < Columns; i++)
        {
            var to = ((Column + d * i) % Columns + Columns) % Columns;
            if (_entries[to].Count > 0) { Column = to; return true; }
        }
        return false;
    }

    /// <summary>Jump to a column; true if there is anything to choose there.</summary>
    public bool Select(int column)
    {
        // An out-of-range column falls to the nearest end, 0 or 6.
        column = Math.Clamp(column, 0, Columns - 1);
        if (_entries[column].Count == 0) return false;
        Column = column;
        return true;
    }

    /// <summary>Move to the next entry of the current column and remember it; true if there is a choice.</summary>
    public bool Cycle(int direction)
    {
        var all = _entries[Column];
        // With fewer than two entries, the row and memory stay as they are.
        if (all.Count < 2) return false;
        // Row 0, direction -1, three entries: ((0 - 1) % 3 + 3) % 3 = 2.
        var next = ((_row[Column] + Math.Sign(direction)) % all.Count + all.Count) % all.Count;
        _row[Column] = next;
        var entry = all[next];
        // Lets Restore bring this security entry back while the target stays the same.
        if (Column == DefaultColumn && _hopeless && entry.Role == HudTargetRole.Security)
            _hopelessPicked = _target;
        switch (entry.Source)
        {
            case HudPadSource.TargetBox: _memory.Targets.Choose(entry.Box, entry.Index, entry.Key); break;
            case HudPadSource.SelfBox: _memory.Bar.Choose(entry.Box, entry.Key); break;
            default: _memory.RememberPad(Column, entry.Key); break;
        }
        return true;
    }

    /// <summary>
    /// What pressing here should do: stealth and default actions that run as such do nothing when
    /// queued, switching weapons always switches, and everything else uses the entry.
    /// </summary>
    public HudPadUse UseFor(bool queue)
    {
        // Default-source entries are always built with a kind, so Default has a value below.
        if (Current is not { } entry || entry.Source == HudPadSource.NoAction) return HudPadUse.None;
        if (entry.Source == HudPadSource.Stealth) return queue ? HudPadUse.None : HudPadUse.Stealth;
        if (entry.Source == HudPadSource.SwitchWeapons) return HudPadUse.SwitchWeapons;
        if (entry.Source == HudPadSource.Default && new DefaultActionEntry(entry.Default!.Value, true, 0, false).RunsAsDefaultAction)
            return queue ? HudPadUse.None : HudPadUse.DefaultAction;
        return HudPadUse.Entry;
    }

}
