/*
 * Builds the Pazaak screen's three views (card setup, wager and table) from a packed scene and
 * exposes their controls as public properties and arrays for other code to drive. _Ready fetches
 * named nodes from the scene and creates the card controls and flip toggles in code, so every
 * property stays null until the node has entered the tree. ShowColumns lays out and reveals the
 * chosen setup cards, ShowLegends toggles the legend row, and the write-only Glyphs property
 * passes prompt glyphs to every hint bar and button. Glyphs is reset to null when the node leaves
 * the tree.
 */
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;
using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Pazaak;


public partial class UiPazaakScreen : Control
{
    /// <summary>
    /// Loaded and instantiated by Create.
    /// </summary>
    public const string ScenePath = "res://Ui/Pazaak/PazaakScreen.tscn";
    /// <summary>
    /// Side length of each flip and change toggle, and the height of the column that holds each
    /// pair.
    /// </summary>
    public const float FlipSize = 44f;

    /// <summary>
    /// Number of setup grid cards, so the indices passed to ShowColumns must fall in 0..22.
    /// </summary>
    private const int Kinds = 23;
    private const int K1Kinds = 18;
    private const int SlotCount = 10;
    /// <summary>
    /// Board cards per side; Hand is both the hand size per side and the number of flip and change
    /// pairs.
    /// </summary>
    private const int Board = 9;
    private const int Hand = 4;

    /// <summary>
    /// Setup card size, used for both the grid and the slots; ShowColumns also uses it for column
    /// and row spacing.
    /// </summary>
    public static readonly Vector2 SetupCard = new(80f, 110f);
    /// <summary>
    /// Table card size; its width also sets the width of each flip column, so a pair centers over
    /// its hand card.
    /// </summary>
    public static readonly Vector2 TableCard = new(104f, 143f);

    /// <summary>
    /// The returned instance's properties stay unset until it is added to the tree and _Ready runs.
    /// </summary>
    public static UiPazaakScreen Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiPazaakScreen>();


    /// <summary>The selection view: title, available choices, hints, and so on.</summary>
    public Control Setup { get; private set; } = null!;

    /// <summary>The wager view: the wager box, counters, and so on.</summary>
    public Control Wager { get; private set; } = null!;

    /// <summary>The player's turn view: cards, stats, hints, and so on.</summary>
    public Control Table { get; private set; } = null!;

    // Setup.
    public UiText ChosenCount { get; private set; } = null!;
    public UiPromptBar SetupHints { get; private set; } = null!;
    public UiButton Play { get; private set; } = null!;
    public UiButton SetupQuit { get; private set; } = null!;
    public UiButton Clear { get; private set; } = null!;
    public UiText Help { get; private set; } = null!;

    /// <summary>The 23 possible cards, positioned by <see cref="ShowColumns"/>.</summary>
    public UiPazaakCard[] Grid { get; } = new UiPazaakCard[Kinds];

    /// <summary>The selected cards.</summary>
    public UiPazaakCard[] Slots { get; } = new UiPazaakCard[SlotCount];

    /// <summary>Lower and raise the wager.</summary>
    public UiChevron Less { get; private set; } = null!;
    public UiChevron More { get; private set; } = null!;

    // Wager.
    public UiText WagerValue { get; private set; } = null!;
    public UiText WagerMaximum { get; private set; } = null!;
    public UiText WagerCredits { get; private set; } = null!;
    public UiButton WagerConfirm { get; private set; } = null!;
    public UiButton WagerQuit { get; private set; } = null!;

    // Table.

    /// <summary>The flip toggles, one per hand card.</summary>
    public UiPazaakFlip[] Flips { get; } = new UiPazaakFlip[Hand];

    /// <summary>See <see cref="Flips"/>.</summary>
    public UiPazaakFlip[] Changes { get; } = new UiPazaakFlip[Hand];

    public UiText FlipLegend { get; private set; } = null!;
    public UiPazaakFlip FlipIcon { get; private set; } = null!;   // a demonstration of one's functionality
    public UiPazaakFlip ChangeIcon { get; private set; } = null!; // a demonstration of the other's functionality
    public UiText ChangeLegend { get; private set; } = null!;

    public UiText[] Names { get; } = new UiText[2];
    public UiPazaakTurn[] Turns { get; } = new UiPazaakTurn[2];
    public UiPazaakStatus[] Statuses { get; } = new UiPazaakStatus[2];
    public UiPazaakLights[] Lights { get; } = new UiPazaakLights[2];
    public UiPazaakTotal[] Totals { get; } = new UiPazaakTotal[2];
    public UiText[] HandTitles { get; } = new UiText[2];
    /// <summary>
    /// Indexed as [side][slot], where side 0 is the player's "Plr" nodes and side 1 the opponent's
    /// "Opp" nodes, as set up in _Ready.
    /// </summary>
    public UiPazaakCard[][] Boards { get; } = { new UiPazaakCard[Board], new UiPazaakCard[Board] };
    public UiPazaakCard[][] Hands { get; } = { new UiPazaakCard[Hand], new UiPazaakCard[Hand] };
    public UiPromptBar TableHints { get; private set; } = null!;
    public UiPromptBar TableHints2 { get; private set; } = null!;
    public UiButton EndTurn { get; private set; } = null!;
    public UiButton Stand { get; private set; } = null!;
    public UiButton TableQuit { get; private set; } = null!;


    /// <summary>The titles.</summary>
    public UiText SetupTitle { get; private set; } = null!;
    public UiText AvailableTitle { get; private set; } = null!;
    public UiText ChosenTitle { get; private set; } = null!;
    public UiText WagerTitle { get; private set; } = null!;


    /// <summary>
    /// Node paths must match the scene exactly, or GetNode fails at load time.
    /// </summary>
    public override void _Ready()
    {
        Setup = GetNode<Control>("Setup");
        Wager = GetNode<Control>("Wager");
        Table = GetNode<Control>("Table");

        SetupTitle = GetNode<UiText>("Setup/Title");
        AvailableTitle = GetNode<UiText>("Setup/AvailableTitle");
        ChosenTitle = GetNode<UiText>("Setup/ChosenTitle");
        ChosenCount = GetNode<UiText>("Setup/ChosenCount");
        SetupHints = GetNode<UiPromptBar>("Setup/HintsBox/Hints");
        Play = GetNode<UiButton>("Setup/Play");
        SetupQuit = GetNode<UiButton>("Setup/Quit");
        Clear = GetNode<UiButton>("Setup/Clear");
        Help = GetNode<UiText>("Setup/Help");

        Control grid = GetNode<Control>("Setup/Grid");
        for (int i = 0; i < Kinds; i++)
        {
            // Each card's Index equals its position in Grid, so a card index in ShowColumns
            // selects the matching card; grid cards start hidden until ShowColumns picks them.
            grid.AddChild(Grid[i] = NewCard(SetupCard, i), false, Node.InternalMode.Disabled);
            Grid[i].Visible = false;
        }
        // The two arrows ignore the mouse, so mouse input reaches the controls beneath them.
        GetNode<Control>("Setup/ArrowNear").MouseFilter = MouseFilterEnum.Ignore;
        GetNode<Control>("Setup/ArrowFar").MouseFilter = MouseFilterEnum.Ignore;

        Control slots = GetNode<Control>("Setup/Slots");
        for (int i = 0; i < SlotCount; i++)
            slots.AddChild(Slots[i] = NewCard(SetupCard, i), false, Node.InternalMode.Disabled);

        WagerTitle = GetNode<UiText>("Wager/Window/Title");
        Less = GetNode<UiChevron>("Wager/Window/Less");
        More = GetNode<UiChevron>("Wager/Window/More");
        WagerValue = GetNode<UiText>("Wager/Window/Value");
        WagerMaximum = GetNode<UiText>("Wager/Window/Maximum");
        WagerCredits = GetNode<UiText>("Wager/Window/Credits");
        WagerConfirm = GetNode<UiButton>("Wager/Window/Confirm");
        WagerQuit = GetNode<UiButton>("Wager/Window/Quit");

        // Side 0 reads the "Plr" nodes and side 1 the "Opp" nodes, giving every per-side array the
        // same ordering.
        for (int side = 0; side < 2; side++)
        {
            string prefix = side == 0 ? "Plr" : "Opp";
            Names[side] = GetNode<UiText>("Table/" + prefix + "Name");
            Turns[side] = GetNode<UiPazaakTurn>("Table/" + prefix + "Turn");
            Statuses[side] = GetNode<UiPazaakStatus>("Table/" + prefix + "Status");
            Lights[side] = GetNode<UiPazaakLights>("Table/" + prefix + "Lights");
            Totals[side] = GetNode<UiPazaakTotal>("Table/" + prefix + "Total");
            HandTitles[side] = GetNode<UiText>("Table/" + prefix + "HandTitle");

            Control board = GetNode<Control>("Table/" + prefix + "Board");
            for (int i = 0; i < Board; i++)
                board.AddChild(Boards[side][i] = NewCard(TableCard, i), false, Node.InternalMode.Disabled);

            Control hand = GetNode<Control>("Table/" + prefix + "Hand");
            for (int i = 0; i < Hand; i++)
                hand.AddChild(Hands[side][i] = NewCard(TableCard, i), false, Node.InternalMode.Disabled);
        }

        Control flips = GetNode<Control>("Table/Flips");
        for (int i = 0; i < Hand; i++)
        {
            // One centered column per hand card. Both containers ignore the mouse, so input
            // passes through to what lies underneath.
            CenterContainer column = new()
            {
                CustomMinimumSize = new Vector2(TableCard.X, FlipSize),
                MouseFilter = MouseFilterEnum.Ignore,
            };

            // A flip and its change side by side, the flip first.
            HBoxContainer pair = new()
            {
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // Places 8 pixels between the flip toggle and its change toggle.
            pair.AddThemeConstantOverride("separation", 8);

            // Index ties the toggle to hand card i; both toggles start hidden, and other code
            // shows them as needed.
            var flip = new UiPazaakFlip
            {
                Index = i,
                CustomMinimumSize = new Vector2(FlipSize, FlipSize),
                Visible = false,
            };
            // ChangeValue is the only setting that tells this toggle apart from the flip beside
            // it.
            var change = new UiPazaakFlip
            {
                Index = i,
                ChangeValue = true,
                CustomMinimumSize = new Vector2(FlipSize, FlipSize),
                Visible = false,
            };
            pair.AddChild(flip, false, Node.InternalMode.Disabled);
            pair.AddChild(change, false, Node.InternalMode.Disabled);
            column.AddChild(pair, false, Node.InternalMode.Disabled);
            flips.AddChild(column, false, Node.InternalMode.Disabled);

            Flips[i] = flip;
            Changes[i] = change;
        }

        FlipLegend = GetNode<UiText>("Table/Legends/Row/FlipLegend");
        FlipIcon = GetNode<UiPazaakFlip>("Table/Legends/Row/FlipIcon");
        ChangeLegend = GetNode<UiText>("Table/Legends/Row/ChangeLegend");
        ChangeIcon = GetNode<UiPazaakFlip>("Table/Legends/Row/ChangeIcon");
        // Kept private because only ShowLegends needs it.
        _legendGap = GetNode<Control>("Table/Legends/Row/Gap");
        TableHints = GetNode<UiPromptBar>("Table/HintsBox/Hints");
        TableHints2 = GetNode<UiPromptBar>("Table/HintsBox2/Hints");

        EndTurn = GetNode<UiButton>("Table/EndTurn");
        Stand = GetNode<UiButton>("Table/Stand");
        TableQuit = GetNode<UiButton>("Table/Quit");
    }

    /// <summary>
    /// Sets both Size and CustomMinimumSize, so the card starts at the given size; every new card
    /// starts with an empty face.
    /// </summary>
    private static UiPazaakCard NewCard(Vector2 size, int index) => new()
    {
        Index = index,
        CustomMinimumSize = size,
        Size = size,
        Face = UiPazaakCardFace.Empty
    };

    /// <summary>Lays out the given columns of card indices, centered, and shows only those cards.</summary>
    public void ShowColumns(IReadOnlyList<int[]> columns, bool tsl)
    {
        // Centers the block on x 245 or 220. For example, with 3 columns the width is 3 × 80 + 2 ×
        // 30 = 300, so start = 220 − 150 = 70 and the columns sit at 70, 180 and 290; row r sits
        // at y = r × 126.
        float x = tsl ? 245 : 220;
        float width = columns.Count * SetupCard.X + Math.Max(0, columns.Count - 1) * 30;
        float start = x - width / 2;
        // Hides every card first, so cards from an earlier layout don't stay visible.
        foreach (UiPazaakCard card in Grid) card.Visible = false;

        for (int c = 0; c < columns.Count; c++)
            for (int r = 0; r < columns[c].Length; r++)
            {
                // An index outside 0..22 throws; the same index in two columns moves that single
                // card to the later position.
                UiPazaakCard card = Grid[columns[c][r]];
                card.Position = new Vector2(start + c * (SetupCard.X + 30), r * (SetupCard.Y + 16));
                card.Visible = true;
            }

        // Shifts the title by the same 25 pixels as the center, keeping it aligned with the grid.
        AvailableTitle.Position = AvailableTitle.Position with { X = tsl ? 45 : 20 };
    }

    /// <summary>Shows the flip and change legends; the gap between them only when both are shown.</summary>
    public void ShowLegends(bool flip, bool change)
    {
        FlipIcon.Visible = FlipLegend.Visible = flip;
        ChangeIcon.Visible = ChangeLegend.Visible = change;
        // With only one legend shown, the gap is hidden, so no stray space appears beside it.
        _legendGap.Visible = flip && change;
    }
    private Control _legendGap = null!;

    /// <summary>
    /// Clears the glyphs from every hint bar and button once the screen leaves the tree.
    /// </summary>
    public override void _ExitTree() => Glyphs = null;
     /// <summary>
     /// Setter only: the value is stored in no field here, just passed on to each hint bar and
     /// listed button, which must already be fetched by _Ready.
     /// </summary>
     internal PromptGlyphs? Glyphs
     {
         set
         {
             SetupHints.Glyphs = value;
             TableHints.Glyphs = value;
             TableHints2.Glyphs = value;
             // Only these eight buttons receive glyphs; the chevrons and cards do not.
             foreach (UiButton button in new[] { Play, Clear, SetupQuit, WagerConfirm, WagerQuit, EndTurn, Stand, TableQuit })
                 button.Glyphs = value;
         }
     }
}
