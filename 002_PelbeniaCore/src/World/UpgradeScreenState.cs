using System;
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// The upgrade workbench's screen: <see cref="UpgradeSession"/> does the work,
/// and this is the presses and the three levels the workbench walks through.
/// </summary>
public sealed class UpgradeScreenState
{
    private GameWorld? _world;

    // ---- levels ----------------------------------------------------------

    public UpgradeLevel Level { get; private set; } = UpgradeLevel.Closed;

    public bool IsOpen => Level != UpgradeLevel.Closed;

    public bool Direct { get; private set; }

    /// <summary>Whether the category is selectable at all (an empty category's
    /// icon is locked).</summary>
    public bool Available(UpgradeCategory category) =>
        (int)category is > 0 and < 5 && _available[(int)category];

    /// <summary>
    /// Indexed by the category's integer value; index 0 is never consulted because Available
    /// accepts only 1 to 4.
    /// </summary>
    private bool[] _available = new bool[5];

    /// <summary>The category under the pointer, or None.</summary>
    public UpgradeCategory Focused { get; private set; }

    /// <summary>The last available category focused (the one
    /// <see cref="OpenRemembered"/> opens).</summary>
    public UpgradeCategory Remembered { get; private set; }

    /// <summary>The category the items level shows.</summary>
    public UpgradeCategory Category { get; private set; }

    /// <summary>The items level's rows.</summary>
    public IReadOnlyList<UpgradeSource> Rows => _rows;

    private List<UpgradeSource> _rows = new();

    /// <summary>The open item's workbench; null at the category and items
    /// levels.</summary>
    public UpgradeSession? Session { get; private set; }

    /// <summary>Whether the crystal list is showing.</summary>
    public bool ListMode { get; private set; }

    private List<CrystalChoice> _choices = new();

    public IReadOnlyList<CrystalChoice> Choices => _choices;

    /// <summary>The last toggle's outcome.</summary>
    public UpgradeToggle LastToggle { get; private set; }

    /// <summary>The last return's outcome: the item that came back; null
    /// when none.</summary>
    public UpgradeReturn? LastReturn { get; private set; }

    /// <summary>
    /// Every member that reaches the game data goes through here, so calling them before Open
    /// throws.
    /// </summary>
    private GameWorld World => _world ?? throw new InvalidOperationException("The workbench isn't open.");

    // ---- opening and closing ---------------------------------------------

    /// <summary>
    /// Opens the category level, or, with an item, straight at that item's
    /// workbench. False when the item has no workbench.
    /// </summary>
    public bool Open(GameWorld world, ItemObject? item)
    {
        _world = world;
        // Reset clears LastReturn and every selection, so the previous session's outcome is gone
        // once the screen reopens.
        Reset();
        // The category level is built even for a direct open, so the screen still has valid
        // categories if it later steps back.
        ShowCategories();
        // Direct must be set after Reset, which clears it; Returned uses it to decide between
        // closing and going back to the items.
        Direct = item != null;
        if (item == null)
        {
            return true;
        }

        var session = UpgradeSession.OpenDirect(world, item);
        if (session == null)
        {
            return false;
        }
        ShowSession(session);
        return true;
    }

    /// <summary>Closes the whole screen, cancelling an unfinished
    /// workbench.</summary>
    public void Close()
    {
        // An unfinished workbench is cancelled so its item comes back; a finished one keeps the
        // return already recorded, and that return survives the Reset.
        var back = Session is { Finished: false } s ? s.Cancel() : LastReturn;
        Reset();
        LastReturn = back;
    }

    private void Reset()
    {
        Level = UpgradeLevel.Closed;
        Direct = false;
        Session = null;
        ListMode = false;
        ListSlot = -1;
        _choices = new List<CrystalChoice>();
        SelectedChoice = -1;
        SelectedSlot = -1;
        _rows = new List<UpgradeSource>();
        SelectedRow = -1;
        Focused = Remembered = Category = UpgradeCategory.None;
        LastReturn = null;
    }

    // ---- categories ------------------------------------------------------

    private void ShowCategories()
    {
        _available = UpgradeRules.AvailableCategories(World);
        // Cleared before Focus so that Remembered ends up as Lightsaber only when Lightsaber is
        // available.
        Remembered = UpgradeCategory.None;
        Focus(UpgradeCategory.Lightsaber);
        Level = UpgradeLevel.Categories;
    }

    /// <summary>Focuses a category, remembering it when it is
    /// available.</summary>
    public void Focus(UpgradeCategory category)
    {
        Focused = category;
        if (Available(category)) Remembered = category;
    }

    /// <summary>A press on a category picture: focuses it, and a double press
    /// opens it. False for a locked (empty) category.</summary>
    public bool ClickCategory(UpgradeCategory category, bool twice)
    {
        if (Level != UpgradeLevel.Categories || !Available(category)) return false;
        Focus(category);
        return twice && OpenCategory(category);
    }

    /// <summary>Opens the remembered category. False when not at the category
    /// level or it is locked.</summary>
    public bool OpenRemembered() => OpenCategory(Remembered);

    /// <summary>Opens a category's items. False for a locked (empty) one.</summary>
    public bool OpenCategory(UpgradeCategory category)
    {
        if (Level != UpgradeLevel.Categories || !Available(category)) return false;
        Category = category;
        // Row 0 is the starting point; BuildItems clamps it to the new list, or sets -1 when the
        // list is empty.
        SelectedRow = 0;
        BuildItems(null);
        Level = UpgradeLevel.Items;
        return true;
    }

    /// <summary>The next available category in the screen's order, stepping
    /// either way. None when nothing is available.</summary>
    public UpgradeCategory NextAvailable(UpgradeCategory from, int step)
    {
        var order = new[] { UpgradeCategory.Lightsaber, UpgradeCategory.Ranged, UpgradeCategory.Melee, UpgradeCategory.Armor };
        var index = Array.IndexOf(order, from);
        // An unknown start such as None begins just before the first entry when stepping forward
        // and at index 0 when stepping back, so the first step lands on Lightsaber or on Armor.
        if (index < 0) index = step > 0 ? -1 : 0;
        for (var i = 1; i <= order.Length; i++)
        {
            // The double modulo keeps the index non-negative when stepping back. For example,
            // index 0 with step -1 gives ((0 - 1) % 4 + 4) % 4 = 3, which is Armor. Only the sign
            // of the step counts, and zero steps forward.
            var candidate = order[((index + i * Math.Sign(step == 0 ? 1 : step)) % order.Length + order.Length) % order.Length];
            if (Available(candidate)) return candidate;
        }
        return UpgradeCategory.None;
    }

    /// <summary>Switches to another category's items from the items level.
    /// False when not at the items level or the category is locked.</summary>
    public bool SwitchCategory(UpgradeCategory category)
    {
        if (Level != UpgradeLevel.Items || !Available(category)) return false;
        // The level drops to Categories first because OpenCategory refuses to run from any other
        // level.
        Level = UpgradeLevel.Categories;
        Focus(category);
        return OpenCategory(category);
    }

    // ---- the lists -------------------------------------------------------

    public int SelectedRow { get; private set; } = -1;

    private void BuildItems(ItemObject? select)
    {
        _rows = UpgradeRules.ItemsFor(World, Category);
        var index = select == null ? -1 : _rows.FindIndex(r => ReferenceEquals(r.Item, select));
        // The returned item's row wins if it is still listed; otherwise the old row is clamped
        // into range, so the last row removed moves the focus up one.
        SelectedRow = _rows.Count == 0 ? -1 : index >= 0 ? index : Math.Clamp(SelectedRow, 0, _rows.Count - 1);
    }

    /// <summary>The focused list row's source; null with nothing listed.</summary>
    public UpgradeSource? SelectedSource =>
        SelectedRow is >= 0 && SelectedRow < _rows.Count ? _rows[SelectedRow] : null;

    /// <summary>Focuses a row; false when already focused or out of range.</summary>
    public bool SelectRow(int index)
    {
        if (Level != UpgradeLevel.Items || index < 0 || index >= _rows.Count || index == SelectedRow)
        {
            return false;
        }
        SelectedRow = index;
        return true;
    }

    /// <summary>Arrow focus moving, clamped; false at the end of the
    /// list.</summary>
    public bool StepRow(int step) =>
        _rows.Count > 0 && SelectRow(Math.Clamp(SelectedRow + step, 0, _rows.Count - 1));

    /// <summary>Opens an item's workbench. <see cref="UpgradeRowOpen.Refused"/>
    /// when the item's workbench won't open.</summary>
    public UpgradeRowOpen OpenRow(int index)
    {
        if (Level != UpgradeLevel.Items || index < 0 || index >= _rows.Count) return UpgradeRowOpen.Ignored;
        var session = UpgradeSession.Open(World, _rows[index], Category);
        if (session == null) return UpgradeRowOpen.Refused;
        ShowSession(session);
        return UpgradeRowOpen.Opened;
    }

    private void ShowSession(UpgradeSession session)
    {
        Session = session;
        ListMode = false;
        ListSlot = -1;
        SelectedSlot = -1;
        Level = UpgradeLevel.Slots;
        // Armor starts on slot 1 and everything else on slot 0; if that slot isn't among the used
        // slots, SelectSlot refuses and nothing is focused.
        SelectSlot(session.Category == UpgradeCategory.Armor ? 1 : 0);
    }

    // ---- the slots -------------------------------------------------------

    /// <summary>The highlight's slots, left to right.</summary>
    public int[] UsedSlots =>
        Session == null ? Array.Empty<int>() : UpgradeRules.UsedSlots(Session.Category);

    public int SelectedSlot { get; private set; } = -1;

    public int ListSlot { get; private set; } = -1;

    /// <summary>Focuses a socket's highlight; false when closed, the list is
    /// open, or the slot isn't one the category uses.</summary>
    public bool SelectSlot(int slot)
    {
        if (Session == null || ListMode || Array.IndexOf(UsedSlots, slot) < 0) return false;
        SelectedSlot = slot;
        return true;
    }

    /// <summary>Moves the focus across the category's used sockets, wrapping.
    /// False when closed, the list is open, or no socket is used.</summary>
    public bool StepSlot(bool left)
    {
        var slots = UsedSlots;
        if (Session == null || ListMode || slots.Length == 0) return false;
        var index = Array.IndexOf(slots, SelectedSlot);
        // Moving left adds Length - 1, which is the same as minus one modulo the length. With no
        // slot focused the step starts from the first slot, so a right step lands on the second
        // one.
        return SelectSlot(slots[((index < 0 ? 0 : index) + (left ? slots.Length - 1 : 1)) % slots.Length]);
    }

    /// <summary>A socket's own clicking: the lightsaber's crystal slot opens
    /// the existing crystals' list, anything else toggles.
    /// <see cref="UpgradeSlotClick.Ignored"/> when closed, the list is open,
    /// or a confirm pending.</summary>
    public UpgradeSlotClick ClickSlot(int slot)
    {
        var session = Session;
        if (session == null || ListMode || session.ConfirmPending
            || Array.IndexOf(UsedSlots, slot) < 0)
        {
            return UpgradeSlotClick.Ignored;
        }
        SelectSlot(slot);
        if (session.IsLightsaber)
        {
            OpenCrystalList(slot);
            return UpgradeSlotClick.CrystalList;
        }
        LastToggle = session.ToggleSlot(slot);
        return UpgradeSlotClick.Toggled;
    }

    private void OpenCrystalList(int slot)
    {
        ListMode = true;
        ListSlot = slot;
        // Session can't be null here because ClickSlot returns early when it is.
        _choices = Session!.CrystalChoices(slot);
        SelectedChoice = -1;
    }

    // ---- the crystal list ------------------------------------------------

    public int SelectedChoice { get; private set; } = -1;

    /// <summary>Focuses a crystal's row; false when the list is closed, the
    /// index is out of range, or the row is already focused.</summary>
    public bool SelectChoice(int index)
    {
        if (!ListMode || index < 0 || index >= _choices.Count || index == SelectedChoice) return false;
        SelectedChoice = index;
        return true;
    }

    /// <summary>Arrow focus moving, clamped; false at the end of the
    /// list.</summary>
    public bool StepChoice(int step) =>
        _choices.Count > 0 && SelectChoice(Math.Clamp(SelectedChoice + step, 0, _choices.Count - 1));

    /// <summary>The focused crystal's description, led by the upgrades it
    /// gives except at slot 1. The caller passes the text for an item with no
    /// description of its own.</summary>
    public string ChoiceDescription(string noDescription)
    {
        var session = Session;
        var choice = ListMode && session != null && SelectedChoice >= 0 && SelectedChoice < _choices.Count
            ? _choices[SelectedChoice]
            : null;
        var item = choice?.Item;
        if (item == null) return "";
        var description = item.Description.Length > 0 ? item.Description : noDescription;
        // At slot 1 only the item's own description is shown, with no upgrade text in front of it.
        if (ListSlot == 1)
        {
            return description;
        }
        var upgrades = UpgradeRules.UpgradeText(World.Data, session!.Item, choice!.Row);
        return upgrades is { Length: > 0 } ? upgrades + "\n\n" + description : description;
    }

    /// <summary>The Apply press: the chosen crystal goes on and the list
    /// closes either way. Null when the list isn't open.</summary>
    public bool? PickChoice(int index)
    {
        if (!ListMode || Session is not { } session || index < 0 || index >= _choices.Count) return null;
        var ok = session.PickCrystal(ListSlot, _choices[index]);
        // The list closes whether or not the crystal went on, and the focus returns to the slot
        // the list was opened from.
        CloseCrystalList();
        return ok;
    }

    private void CloseCrystalList()
    {
        ListMode = false;
        _choices = new List<CrystalChoice>();
        SelectedChoice = -1;
        // ListMode is cleared first because SelectSlot refuses to act while the list is open.
        SelectSlot(ListSlot);
    }

    // ---- back and assemble -----------------------------------------------

    /// <summary>The Assemble button (never from the list mode or with a
    /// confirm pending). Null when no workbench is open.</summary>
    public bool? Assemble()
    {
        var session = Session;
        if (session == null || ListMode || session.ConfirmPending) return null;
        return Returned(session.Assemble());
    }

    /// <summary>The Back button: closes the list, cancels the workbench, steps
    /// back to the categories, or asks to close the screen.</summary>
    public UpgradeBack Back()
    {
        switch (Level)
        {
            case UpgradeLevel.Categories:
                return UpgradeBack.Close;
            case UpgradeLevel.Items:
                // Stepping back keeps the remembered category and Rows, so opening again rebuilds
                // the list from the current category.
                Level = UpgradeLevel.Categories;
                return UpgradeBack.Categories;
            case UpgradeLevel.Slots:
                if (ListMode)
                {
                    CloseCrystalList();
                    return UpgradeBack.ListClosed;
                }
                // With a confirm pending, Back does nothing, so the confirm has to be answered
                // first.
                if (Session is { ConfirmPending: false } session)
                {
                    Returned(session.Cancel());
                    return UpgradeBack.Cancelled;
                }
                return UpgradeBack.None;
        }
        return UpgradeBack.None;
    }

    /// <summary>Back to the items after an assemble or a cancel, with the
    /// returned item selected. True for a direct open.</summary>
    private bool Returned(UpgradeReturn back)
    {
        LastReturn = back;
        Session = null;
        ListMode = false;
        SelectedSlot = -1;
        if (Direct)
        {
            return true; // the caller closes the screen
        }
        // The item that came back is selected in the rebuilt list, since assembling can change or
        // move its row.
        BuildItems(back.Item);
        Level = UpgradeLevel.Items;
        return false;
    }
}
