namespace Pelbenia.Core.World;

/// <summary>
/// What's on the status summary at one moment — the sounds, the rows, the icons, the journal row, and
/// CustomToken 0. Equality against the last built one decides whether it has changed.
/// </summary>
public sealed record StatusSummaryContent(
    List<int> Sounds,
    List<StatusSummaryRow> Rows,
    List<int> Icons,
    bool JournalRow,
    string CustomToken0,
    int Visual = 0) {
    public bool Equals(StatusSummaryContent? other) =>
        other is not null && Same(Sounds, other.Sounds) && Same(Rows, other.Rows) && Same(Icons, other.Icons) &&
        JournalRow == other.JournalRow && CustomToken0 == other.CustomToken0 && Visual == other.Visual;

    public override int GetHashCode() =>
        HashCode.Combine(Sounds?.Count ?? 0, Rows?.Count ?? 0, Icons?.Count ?? 0, JournalRow, CustomToken0, Visual);

    private static bool Same<T>(List<T>? a, List<T>? b) =>
        ReferenceEquals(a, b) || (a is not null && b is not null && a.SequenceEqual(b));
}

/// <summary>
/// The way the status summary's panel is laid out once a fresh one is built.
/// </summary>
public static class StatusSummaryLayout {
    public const int Top = 10;
    public const int Pitch = 37;
    public const int IconX = 10;
    public const int TextX = 52;                     // lines start here
    public const int StartWidth = 150;
    public const int WidthStep = 20;
    public const int MaxWidth = 440;
    public const int ButtonWidth = 100;
    public const int ButtonHeight = 22;

    public const int TslTop = 18;
    public const int TslStartWidth = 225;
    public const int TslFitWidth = 400;
    public const int TslFitStep = 10;
    public const int TslWidthStep = 30;
    public const int TslReceivedWidth = 450;     // a "Received" row is at least this wide
    public const int TslTextHeight = 31;
    public const int TslRightMargin = 30;
    public const int TslButtonGap = 20;

    /// <summary>
    /// The TSL panel's layout from the texts it will show and how many lines each takes at a width.
    /// A text that doesn't fit grows the width 30px at a time until it does or MaxWidth is reached;
    /// a "Received" row takes at least <see cref="TslReceivedWidth"/> and a height of its own lines.
    /// </summary>
    public static Result LayTsl(IReadOnlyList<string> texts, IReadOnlyList<bool> received,
        Func<string, int, int> lineCount, int lineHeight, int buttonWidth = ButtonWidth, int buttonHeight = ButtonHeight) {
        // Lines under 16px get one extra pixel of spacing. A 15px line gives a pitch of 16, while
        // 16px stays 16.
        var pitch = lineHeight < 16 ? lineHeight + 1 : lineHeight;
        int y = TslTop, width = TslStartWidth;
        var rows = new List<RowPlacement>(texts.Count);
        for (int i = 0; i < texts.Count; i++) {
            string t = texts[i];
            bool receipt = received[i];
            // The narrowest width that still fits on the lines it has — this row's floor.
            int fit = string.IsNullOrEmpty(t) ? 0 : FittedWidth(t, lineCount);
            // The floor carries forward across rows, so the panel is never narrower than the
            // widest fitted text seen so far.
            width = Math.Max(width, fit);
            // A row that isn't a receipt and fits at once keeps its own fitted width, not the
            // panel width.
            int rowWidth = fit;
            if (!string.IsNullOrEmpty(t)) {
                if (receipt) {
                    // A receipt row always spans the whole panel, at least 450px.
                    width = Math.Max(width, TslReceivedWidth);
                    rowWidth = width;
                }
                // Grow while a line doesn't fit the panel — across the rows too, so a later line
                // widens the panel rather than wrapping in it.
                while (width < MaxWidth && lineCount(t, rowWidth) > 1) {
                    width += TslWidthStep;
                    rowWidth = width;
                }
            }
            // A "Received" row is as high as its lines; every other row keeps the text height.
            int height = receipt && !string.IsNullOrEmpty(t) ? lineCount(t, rowWidth) * pitch : TslTextHeight;
            rows.Add(new RowPlacement(y, rowWidth, height));
            // A receipt row taller than Pitch pushes the next row down by its height. Every other
            // row advances by Pitch, 37.
            y += receipt ? Math.Max(Pitch, height) : Pitch;
        }
        // For example, a width of 400 gives 400 + 52 + 30 = 482 px. The button is centred in that.
        int w = width + TextX + TslRightMargin;
        return new Result(rows, w, y + TslButtonGap + buttonHeight, (w - buttonWidth) / 2, y);
    }

    public static Result Lay(IReadOnlyList<string> texts, Func<string, int, int> lineCount) {
        int y = Top, width = StartWidth;
        var rows = new List<RowPlacement>(texts.Count);
        foreach (string t in texts) {
            if (!string.IsNullOrEmpty(t))
                while (width < MaxWidth && lineCount(t, width) > 1) width += 20;
            rows.Add(new RowPlacement(y, width));
            y += Pitch;
        }
        int n = texts.Count;
        // For example, a width of 150 gives 52 + 150 + 10 = 212, with the button at (212 - 100) /
        // 2 = 56.
        int w = TextX + width + 10;   // the row starts at 52, so the panel needs its own width past that
        // For n rows, height = 37n + 35 and the button's Y = 37n + 3. Three rows give 146 and 114.
        return new Result(rows, w, Pitch * n + 35, (w - ButtonWidth) / 2, Pitch * n + 3);
    }

    /// <summary>
    /// The narrowest width a line still fits on that takes as many lines as at <see cref="TslFitWidth"/>.
    /// </summary>
    public static int FittedWidth(string text, Func<string, int, int> lineCount) {
        // A text with more than one line even at 400 is fitted to that line count, not to one
        // line.
        int used = lineCount(text, TslFitWidth), w = TslFitWidth;
        while (w - TslFitStep > 0 && lineCount(text, w - TslFitStep) == used) w -= TslFitStep;
        return w;
    }

    public readonly record struct RowPlacement(int Y, int TextWidth, int TextHeight = 32);

    public readonly record struct Result(List<RowPlacement> Rows, int Width, int Height, int ButtonX, int ButtonY);
}

/// <summary>
/// Counts down how long the open status summary waits before it's done.
/// </summary>
public sealed class StatusSummaryTimer {
    public const float Delay = 0.25f;
    public const float Wait = 0.3f;
    private bool _armed;
    public float Remaining { get; private set; }

    public bool Update(bool open, float frameSeconds) {
        // A closed summary drops any countdown in progress, so reopening always starts again from
        // Wait.
        if (!open) { Remaining = 0f; _armed = false; return false; }
        if (!_armed) { _armed = true; Remaining = Wait; }
        // A frame longer than Delay (0.25s) doesn't count at all, so a hitch or a resume from a
        // pause can't end the wait in one step.
        if (frameSeconds < Delay) Remaining -= frameSeconds;
        // The small epsilon treats a float remainder left by repeated subtraction, such as 1e-7,
        // as finished instead of waiting one more frame.
        if (Remaining > 0.00001f)
            return false;
        Remaining = 0f;
        // Clearing _armed here makes the next open frame re-arm with a fresh Wait, so one
        // continuous open signal fires once per 0.3s countdown rather than every frame.
        _armed = false;
        return true;
    }
}

public sealed class TslUpgradeScreenState {
    GameWorld? _world;

    /// <summary>Where the screen is.</summary>
    public UpgradeLevel Level { get; private set; } = UpgradeLevel.Closed;
    public bool IsOpen => Level != UpgradeLevel.Closed;
    /// <summary>Opened for an item rather than for the list — going back or
    /// assembling then closes the screen outright.</summary>
    public bool Direct { get; private set; }
    /// <summary>The character the screen was opened for.</summary>
    public CreatureObject? Character { get; private set; }

    /// <summary>The filter the list is at, or <see cref="UpgradeCategory.None"/>.</summary>
    public UpgradeCategory Filter { get; private set; }
    List<UpgradeSource> _rows = [];
    public IReadOnlyList<UpgradeSource> Rows => _rows;
    public int SelectedRow { get; private set; } = -1;
    public UpgradeSource? SelectedSource => SelectedRow >= 0 && SelectedRow < _rows.Count ? _rows[SelectedRow] : null;

    public TslUpgradeSession? Session { get; private set; }
    public int SelectedSlot { get; private set; } = -1;
    /// <summary>Picking from the list rather than selecting a slot.</summary>
    public bool ListMode { get; private set; }
    /// <summary>The slot the list is for.</summary>
    public int ListSlot { get; private set; } = -1;
    List<TslUpgradeCandidate> _candidates = [];
    public IReadOnlyList<TslUpgradeCandidate> Candidates => _candidates;
    public int SelectedCandidate { get; private set; } = -1;

    /// <summary>What the last click on a candidate did.</summary>
    public TslUpgradePick LastPick { get; private set; } = TslUpgradePick.Ignored;

    public int MessageStrRef { get; private set; } = -1;
    /// <summary>What the screen closed on — an assembled item or an exit.</summary>
    public UpgradeReturn? LastReturn { get; private set; }

    /// <summary>
    /// This throws until Open has run once. Reset does not clear _world, so after a Close it still
    /// holds the last world.
    /// </summary>
    GameWorld World => _world ?? throw new InvalidOperationException("The upgrade screen isn't open.");

    /// <summary>Opens for an item, or for nothing to list the sources.</summary>
    public bool Open(GameWorld world, ItemObject? item, CreatureObject? character = null) {
        _world = world;
        // Reset clears LastReturn as well, so a result from an earlier session is not carried into
        // this one.
        Reset();
        Character = character;
        Level = UpgradeLevel.Items;
        Direct = item != null;
        if (item is null) { BuildItems(); return true; }
        var session = TslUpgradeSession.OpenDirect(world, item);
        // If no session can be made for the item, the screen stays at Items with no rows even
        // though false is returned.
        if (session is null) return false;
        ShowSession(session);
        return true;
    }

    public void Close() {
        // An unfinished session is cancelled so its result is kept, and the screen then closes on
        // that result. Otherwise the earlier LastReturn is kept, because Reset clears it.
        var done = Session is { } s && !s.Finished
            ? s.Cancel()
            : LastReturn;
        Reset();
        // This is set after Reset, which would otherwise wipe it.
        LastReturn = done;
    }

    void Reset() {
        Level = UpgradeLevel.Closed;
        Direct = false;
        Character = null;
        Filter = UpgradeCategory.None;
        _rows = [];
        SelectedRow = -1;
        Session = null;
        SelectedSlot = -1;
        ListMode = false;
        ListSlot = -1;
        _candidates = [];
        SelectedCandidate = -1;
        LastPick = TslUpgradePick.Ignored;
        MessageStrRef = -1;
        LastReturn = null;
    }

    void BuildItems() {
        _rows = TslUpgradeRules.ItemsFor(World, Filter);
        SelectedRow = _rows.Count > 0 ? 0 : -1;
    }

    /// <summary>Moves the filter and rebuilds the list; a filter the screen
    /// doesn't offer does nothing.</summary>
    public bool SetFilter(UpgradeCategory filter) {
        if (Level != UpgradeLevel.Items || Session != null) return false;
        if (Array.IndexOf(TslUpgradeRules.Filters, filter) < 0) return false;
        MessageStrRef = -1;
        Filter = filter;
        BuildItems();
        return true;
    }

    public bool StepFilter(int step) {
        var filters = TslUpgradeRules.Filters;
        int i = Array.IndexOf(filters, Filter);
        // Only the direction counts, and zero counts as forward, so each call moves one filter.
        step = Math.Sign(step == 0 ? 1 : step);
        // step % filters.Length is 1 or -1 here, and adding Length keeps the index non-negative; a
        // Filter missing from the list gives i = -1, so +1 lands on index 0 and -1 on the
        // second-to-last.
        return SetFilter(filters[(i + step % filters.Length + filters.Length) % filters.Length]);
    }

    public bool SelectRow(int index) {
        // Choosing the row that is already selected returns false, so callers can tell that
        // nothing changed.
        if (Level != UpgradeLevel.Items || index < 0 || index >= _rows.Count || index == SelectedRow) return false;
        SelectedRow = index;
        return true;
    }

    public bool StepRow(int step) => _rows.Count > 0 &&
        SelectRow(Math.Clamp(SelectedRow + step, 0, _rows.Count - 1));

    /// <summary>The description for the highlighted row — the item's.</summary>
    public string RowDescription =>
        SelectedSource is { } s ? ItemDescription.Shown(World, s.Item) : "";

    public UpgradeRowOpen OpenRow(int index) {
        if (Level != UpgradeLevel.Items || Session != null || index < 0 || index >= _rows.Count)
            return UpgradeRowOpen.Ignored;
        MessageStrRef = -1;
        var session = TslUpgradeSession.Open(World, _rows[index]);
        if (session is null) return UpgradeRowOpen.Refused;
        ShowSession(session);
        return UpgradeRowOpen.Opened;
    }

    void ShowSession(TslUpgradeSession session) {
        Session = session;
        ListMode = false;
        ListSlot = -1;
        _candidates = [];
        SelectedCandidate = -1;
        Level = UpgradeLevel.Slots;
        SelectedSlot = session.Slots.Length > 0 ? 0 : -1;
    }

    public bool SelectSlot(int slot) {
        if (Session is not { } s || ListMode || slot < 0 || slot >= s.Slots.Length) return false;
        SelectedSlot = slot;
        return true;
    }

    public bool StepSlot(int step) {
        if (Session is not { } s || ListMode || s.Slots.Length == 0) return false;
        int n = s.Slots.Length;
        step = Math.Sign(step == 0 ? 1 : step);
        // A slot of -1 starts from 0, so with 4 slots a step of -1 goes to 3 and +1 goes to 1.
        return SelectSlot((Math.Max(SelectedSlot, 0) + step % n + n) % n);
    }

    /// <summary>The selected slot's name.</summary>
    public string SlotName => Session?.SlotName(SelectedSlot) ?? "";
    /// <summary>The selected slot's text.</summary>
    public string SlotText => Session?.SlotText(SelectedSlot) ?? "";

    /// <summary>Selects the slot and opens the list of candidates for it.</summary>
    public bool ClickSlot(int slot) {
        if (!SelectSlot(slot)) return false;
        MessageStrRef = -1;
        ListMode = true;
        ListSlot = slot;
        _candidates = Session!.Candidates(slot);
        SelectedCandidate = -1;
        return true;
    }

    public bool SelectCandidate(int index) {
        if (!ListMode || index < 0 || index >= _candidates.Count || index == SelectedCandidate) return false;
        SelectedCandidate = index;
        return true;
    }

    /// <summary>The hovered candidate's description in the list, otherwise
    /// the session's, or the row's when no session is open.</summary>
    public string Description {
        get {
            if (Session is not { } s) return RowDescription;
            if (ListMode)
                return SelectedCandidate >= 0 && SelectedCandidate < _candidates.Count &&
                    _candidates[SelectedCandidate].Item is { } item
                    ? ItemDescription.Shown(World, item) : "";
            return s.Description;
        }
    }

    /// <summary>Fits or removes the candidate and closes the list. An
    /// incompatible one leaves the list open and, unless picked through Ok,
    /// shows a message.</summary>
    public TslUpgradePick? PickCandidate(int index, bool viaOk = false) {
        if (!ListMode || Session is not { } s || index < 0 || index >= _candidates.Count)
            return null;
        MessageStrRef = -1;
        var candidate = _candidates[index];
        if (candidate.Incompatible) {
            // 116713 is the string ref for the incompatibility message. It is not shown when the
            // pick comes through Ok.
            if (!viaOk) MessageStrRef = TslUpgradeRules.IncompatibleStrRef;
            // The list stays open on an incompatible candidate. LeaveList is not called, and
            // Closed is the outcome reported.
            LastPick = TslUpgradePick.Closed;
            return TslUpgradePick.Closed;
        }
        LastPick = s.Pick(ListSlot, candidate);
        LeaveList();
        return LastPick;
    }

    /// <summary>Picks the hovered candidate as the Ok button does.</summary>
    public TslUpgradePick? PickSelected() => PickCandidate(SelectedCandidate, viaOk: true);

    void LeaveList() {
        int slot = ListSlot;
        ListMode = false;
        ListSlot = -1;
        _candidates = [];
        SelectedCandidate = -1;
        // The list's slot is reselected so the selection returns to where the list was opened.
        // SelectSlot refuses -1, so SelectedSlot is left as it was then.
        SelectSlot(slot);
    }

    /// <summary>Dismisses the message.</summary>
    public void DismissMessage() => MessageStrRef = -1;

    /// <summary>Builds the item. True when the screen closes with it (direct
    /// opening), false when it goes back to the list, null when there's no
    /// session to assemble.</summary>
    public bool? Assemble() {
        if (Session is not { } s || ListMode) return null;
        MessageStrRef = -1;
        return Returned(s.Assemble());
    }

    /// <summary>Closes the list, cancels a session, or closes the screen from
    /// the item list.</summary>
    public UpgradeBack Back() {
        MessageStrRef = -1;
        switch (Level) {
            case UpgradeLevel.Items: return UpgradeBack.Close;
            case UpgradeLevel.Slots:
                if (ListMode) { LeaveList(); return UpgradeBack.ListClosed; }
                if (Session is { } s) { Returned(s.Cancel()); return UpgradeBack.Cancelled; }
                return UpgradeBack.None;
            default: return UpgradeBack.None;
        }
    }

    /// <summary>Leaves the session for the item list, keeping the session's
    /// result. True when the screen closes with the item (direct).</summary>
    bool Returned(UpgradeReturn back) {
        LastReturn = back;
        Session = null;
        ListMode = false;
        ListSlot = -1;
        SelectedSlot = -1;
        _candidates = [];
        SelectedCandidate = -1;
        // A direct opening has no item list to return to, so Level stays at Slots and the caller
        // closes the screen.
        if (Direct) return true;
        Level = UpgradeLevel.Items;
        // The list is rebuilt because assembling or cancelling can change which sources it shows.
        // SelectedRow goes back to the first row.
        BuildItems();
        return false;
    }
}

/// <summary>Script functions for tutorial windows and lightsaber power.</summary>
public static class TutorialFunctions {
    /// <summary>
    /// Registers <c>ShowTutorialWindow</c>, <c>SetLightsaberPowered</c> and
    /// <c>SetTutorialWindowsEnabled</c>.
    /// </summary>
    public static Pelbenia.Core.Scripting.EngineFunctionRegistry RegisterTutorials(this Pelbenia.Core.Scripting.EngineFunctionRegistry r, GameWorld w) {
        r.Register("ShowTutorialWindow", c => {
            // A row below zero means no tutorial maps to that script index for this game, and the
            // call does nothing.
            int row = GameWorld.ScriptTutorialRow(w.Data.Install.Game, c.GetInt(0));
            if (row >= 0) w.ShowTutorial(row);
            return Pelbenia.Core.Scripting.EngineResult.Void;
        });
        r.Register("SetLightsaberPowered", c => {
            var obj = w.Get<CreatureObject>(c.GetObject(0));
            if (obj != null) w.SetLightsaberPowered(obj, c.GetInt(1) != 0, c.GetInt(2) != 0, c.GetInt(3) != 0);
            return Pelbenia.Core.Scripting.EngineResult.Void;
        });
        r.Register("SetTutorialWindowsEnabled", c => {
            // The script's choice is written to both the world and the saved game options, so it
            // lasts beyond this session.
            w.TutorialPopups = w.Data.Options.Game.TutorialPopups = c.GetInt(0) != 0;
            return Pelbenia.Core.Scripting.EngineResult.Void;
        });
        return r;
    }
}

/// <summary>The stealth-XP meter, set by scripts.</summary>
public sealed class StealthXP {
    public bool Enabled { get; set; }
    public uint Max { get; set; }
    public uint Current { get; set; }
    public uint Loss { get; set; }
    /// <summary>
    /// A negative value is cast into a large uint rather than being rejected. Lowering Max clamps
    /// Current down with it.
    /// </summary>
    public void SetMax(int value) { Max = (uint)value; Current = Math.Min(Current, Max); }
    public void SetCurrent(int value) => Current = Math.Min((uint)value, Max);
    /// <summary>
    /// This subtracts Loss but stops at zero instead of wrapping around, then keeps the result
    /// within Max.
    /// </summary>
    public void TakeLoss() => Current = Math.Min(Current < Loss ? 0u : Current - Loss, Max);
}
