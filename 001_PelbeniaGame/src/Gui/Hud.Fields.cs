using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

// The state the HUD's other parts share: what it was given, what the bars and boxes hold, and the
// caches that keep a frame from rebuilding what has not changed.
public partial class Hud
{
    Func<InteractionController> _interaction = null!;
    Func<Camera3D> _camera = null!;
    HudMessageLine _line = null!;
    int _lineShown = -1;
    float _lineAlpha = -1;
    readonly HudMemory _memory = new();

    #region Action bars
    readonly List<ActionBarEntry>[] _bar = NewLists<ActionBarEntry>();
    readonly List<Texture2D>[] _barIcons = NewLists<Texture2D>();
    readonly float[] _barFlash = new float[6];
    readonly HudSlotState[] _barSlots = new HudSlotState[6];
    readonly string?[] _barLabels = new string?[6];
    readonly ActionBarEntry?[] _barLabelEntries = new ActionBarEntry?[6];
    readonly int[] _barLabelCounts = new int[6];
    readonly HudTimedText _barMessage = new();
    string? _descText;

    /// <summary>The action bar's caption as it was last drawn, and its alpha.</summary>
    internal string BarText { get; private set; } = "";
    internal float BarTextAlpha { get; private set; }

    /// <summary>The bar box the pointer is on in the Pelbenia view, or -1.</summary>
    internal int PointedBarBox { get; set; } = -1;
    #endregion

    #region Targeting
    List<TargetAction>[] _boxes = [[], [], []];
    readonly float[] _boxFlash = new float[Slots];
    readonly HudSlotState[] _targetSlots = new HudSlotState[Slots];
    readonly HudTimedText _boxReason = new();
    readonly List<DefaultActionEntry> _defaults = [];
    readonly List<TargetAction> _defaultActions = [];
    readonly List<(ItemObject Kit, int Property)> _blastKits = [];
    readonly List<ItemObject> _securityTools = [];
    readonly List<int> _specialAttacks = [];
    readonly List<string> _shown = [];
    readonly List<GuiControlNode> _shownNodes = [];
    (string Raw, string Display) _shownName;
    (string Raw, string Display) _shownTemporaryName;
    (string? Name, bool Search, string? Marked) _markedName;
    readonly Dictionary<TextureRect, string> _textureNames = [];

    /// <summary>The target's health as a share of its maximum, or -1 when none is shown.</summary>
    internal float TargetHealth { get; private set; } = -1;
    internal string? TargetNameText { get; private set; }
    internal string? TargetPlainName { get; private set; }

    /// <summary>The target box the pointer is on in the Pelbenia view, or -1.</summary>
    internal int PointedTargetBox { get; set; } = -1;
    #endregion

    #region Pad
    readonly HudSlotState[] _padSlots = new HudSlotState[HudPadSelection.Columns];
    readonly string?[] _padLabels = new string?[HudPadSelection.Columns];
    readonly ActionBarEntry?[] _padLabelEntries = new ActionBarEntry?[HudPadSelection.Columns];
    readonly int[] _padLabelCounts = new int[HudPadSelection.Columns];
    readonly string?[] _switchWeaponsLabels = new string?[3];
    ulong _padRebuiltFrame = ulong.MaxValue;
    bool _hudUp;

    /// <summary>The alpha the pad caption is drawn at.</summary>
    internal float PadCaptionAlpha { get; private set; } = 1f;
    #endregion

    #region Party
    readonly int[] _slotStatus = new int[Slots + 1];
    readonly string?[] _portraitShown = new string?[Slots + 1];
    readonly (CreatureObject? Member, int Status, int IconsVersion)[] _pipsShown = new (CreatureObject?, int, int)[Slots + 1];
    readonly int[] _pipYs = new int[HudEffectPips.LeaderCap];
    readonly (CreatureObject? Member, string? Name, int Points, int MaxPoints, int Force, int MaxForce, int Level, int Xp, string? Text)[] _tooltipShown =
        new (CreatureObject?, string?, int, int, int, int, int, int, string?)[Slots + 1];
    readonly HashSet<CreatureObject> _levelUpSounded = [];
    #endregion

    #region Combat and notices
    readonly CombatQueueEntry?[] _queueEntries = new CombatQueueEntry?[QueueSlots];
    readonly CombatQueueEntry?[] _queueIcons = new CombatQueueEntry?[QueueSlots];
    readonly Texture2D?[] _queueTextures = new Texture2D?[QueueSlots];
    readonly Texture2D?[] _queueItemIcons = new Texture2D?[QueueSlots];
    readonly float[] _iconLeft = new float[StatusSummaryBlock.IconTags.Length];
    readonly bool[] _iconFresh = new bool[StatusSummaryBlock.IconTags.Length];
    IReadOnlyList<GuiControlNode>[] _pcBandGroups = [];
    readonly OriginalHudGutter.Tracker _gutter = new();
    #endregion

    /// <summary>Whether the point lies on any visible one of the nodes.</summary>
    static bool Contains(GuiControlNode?[] nodes, Vector2 screen)
    {
        foreach (var node in nodes)
            if (node is { } shown && shown.IsVisibleInTree() && shown.GetGlobalRect().HasPoint(screen))
                return true;
        return false;
    }
}
