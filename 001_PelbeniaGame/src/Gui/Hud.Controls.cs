using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The gameplay HUD: an always-up GUI layer composed of the personal hotbar (`LBL_BARMAIN` and the
/// `BTN_ACTION` slots), the combat panel on the right edge (the approach buttons, the action queue
/// slots and the clear buttons), the target box (`LBL_NAMEBG/LBL_NAME/LBL_HEALTHBG/PB_HEALTH` and
/// the three target rows) and the party list with its life-bar fills.
/// </summary>
public partial class Hud : Node, IHudPadSource
{
    /// <summary>The ACTION1..4 up/down arrow controls, declaration order.</summary>
    private static readonly string[] ActionArrows =
    {
        "BTN_ACTIONUP0", "BTN_ACTIONUP1", "BTN_ACTIONUP2", "BTN_ACTIONUP3",
        "BTN_ACTIONDOWN0", "BTN_ACTIONDOWN1", "BTN_ACTIONDOWN2", "BTN_ACTIONDOWN3",
    };

    /// <summary>The quick-ability slots in bar panel order (force, medkit, other, mines).</summary>
    private static readonly string[] BarKeys =
        { "PersonalPowerAct", "PersonalMedicalAct", "PersonalOtherAct", "PersonalMinesAct" };

    /// <summary>The target pane's three row bindings.</summary>
    private static readonly string[] TargetKeys = { "TargetLeftAct", "TargetMiddleAct", "TargetRightAct" };

    /// <summary>The tags of the parts each hotbar slot is built from.</summary>
    private static readonly string[] BarPartTags = { "BTN_ACTION", "LBL_ACTION", "BTN_ACTIONUP", "BTN_ACTIONDOWN" };

    /// <summary>The controls kept hidden: the combat mode message and backgrounds, the clear buttons,
    /// the queue labels, the map, the arrow margin, the journal, the cash/XP/item/shift toasts and the
    /// target rows with their up/down arrows.</summary>
    private static readonly string[] Hidden =
    {
        "LBL_CMBTMODEMSG", "LBL_CMBTMSGBG", "LBL_COMBATBG1", "LBL_COMBATBG2", "LBL_COMBATBG3",
        "BTN_CLEARALL", "BTN_CLEARONE", "BTN_CLEARONE2",
        "LBL_QUEUE0", "LBL_QUEUE1", "LBL_QUEUE2", "LBL_QUEUE3",
        "LBL_MAP", "LBL_ARROW_MARGIN", "LBL_JOURNAL", "LBL_CASH", "LBL_PLOTXP", "LBL_STEALTHXP",
        "LBL_ITEMRCVD", "LBL_ITEMLOST", "LBL_DARKSHIFT", "LBL_LIGHTSHIFT",
        "BTN_TARGET0", "BTN_TARGET1", "BTN_TARGET2", "BTN_TARGETUP0", "BTN_TARGETUP1", "BTN_TARGETUP2",
        "BTN_TARGETDOWN0", "BTN_TARGETDOWN1", "BTN_TARGETDOWN2",
        "LBL_TARGET0", "LBL_TARGET1", "LBL_TARGET2",
    };

    /// <summary>The combat panel's backgrounds and clear buttons.</summary>
    private static readonly string[] CombatPanel =
    {
        "LBL_COMBATBG1", "LBL_COMBATBG2", "LBL_COMBATBG3", "BTN_CLEARALL", "BTN_CLEARONE", "BTN_CLEARONE2",
    };

    /// <summary>Every numbered control of one party-list slot.</summary>
    private static readonly string[] SlotControls =
    {
        "LBL_BACK", "LBL_CHAR", "PB_VIT", "PB_FORCE", "BTN_CHAR", "LBL_LEVELUP", "LBL_LVLUPBG",
        "LBL_DEBILATATED", "LBL_DISABLE", "LBL_CMBTEFCTINC", "LBL_CMBTEFCTRED",
    };

    /// <summary>The party-list slot controls shown whenever the slot holds a member.</summary>
    private static readonly string[] SlotShown = { "LBL_BACK", "LBL_CHAR", "PB_VIT", "PB_FORCE", "BTN_CHAR" };

    /// <summary>The target pane's own controls: the name + health bar, and the three rows (button,
    /// name, up arrow, down arrow).</summary>
    private static readonly string[] TargetControls =
    {
        "LBL_NAMEBG", "LBL_NAME", "LBL_HEALTHBG", "PB_HEALTH",
        "BTN_TARGET0", "BTN_TARGET1", "BTN_TARGET2", "LBL_TARGET0", "LBL_TARGET1", "LBL_TARGET2",
        "BTN_TARGETUP0", "BTN_TARGETUP1", "BTN_TARGETUP2", "BTN_TARGETDOWN0", "BTN_TARGETDOWN1",
        "BTN_TARGETDOWN2",
    };

    /// <summary>The vitality bar colours: normal, and poisoned.</summary>
    internal static readonly Color
        TslVitality = new Color(0.74f, 0.11f, 0.00f, 1.00f),
        TslVitalityPoisoned = new Color(0.28f, 0.92f, 0.11f, 1.00f);

    /// <summary>Numbered control tags mapped to their suffixed forms.</summary>
    private static readonly Dictionary<string, string[]> NumberedTags = new Dictionary<string, string[]>();

    /// <summary>The live party panel's single-name tags.</summary>
    private static readonly Dictionary<string, string> MenuButtonTags = new Dictionary<string, string>();

    /// <summary>The status overlays the party list hides per member.</summary>
    private static readonly string[] StatusOverlays = { "LBL_DEBILATATED", "LBL_LVLUPBG", "LBL_LEVELUP" };

    /// <summary>The floating name panel's moving set (position, box and health bar drawn as a unit),
    /// and the predicate naming its controls.</summary>
    private static readonly Predicate<string> s_isNamePanelControl =
        tag => Array.IndexOf(NamePanelControls, tag) >= 0;

    /// <summary>
    /// Must be declared before the predicate above reads it; the lambda only reads the array when
    /// called, so the static field is assigned by then.
    /// </summary>
    private static readonly string[] NamePanelControls = { "LBL_NAME", "LBL_NAMEBG", "LBL_HEALTHBG", "PB_HEALTH" };

    private static readonly string[] ActionBoxControls =
    {
        "BTN_TARGET0", "BTN_TARGET1", "BTN_TARGET2", "LBL_TARGET0", "LBL_TARGET1", "LBL_TARGET2",
        "BTN_TARGETUP0", "BTN_TARGETUP1", "BTN_TARGETUP2", "BTN_TARGETDOWN0", "BTN_TARGETDOWN1",
        "BTN_TARGETDOWN2",
    };

    /// <summary>The frame's fill texture, or null when the frame has no fill.</summary>
    private Texture2D FrameTexture(GuiBorder frame)
    {
        // Null-conditional so a missing frame yields no texture rather than throwing.
        string fill = frame?.Fill;
        // An empty fill string is treated like no fill, so the texture lookup is never asked for
        // an empty name.
        return fill != null && fill.Length > 0 ? _gui.Texture(fill) : null;
    }

    /// <summary>One offered target order. Identity for the repeat-count coalescing is `Key`: the Id,
    /// else the name. Count is late-bound to the live queue; Reason the inert-verb string id, IsBash
    /// the bash feedback row, Role the target-pane bucket.</summary>
    private sealed record TargetAction(string Name, string Icon, bool Enabled, Action<Interactable> Run)
    {
        /// <summary>
        /// Left null, the name becomes the coalescing identity via Key.
        /// </summary>
        public object Id { get; init; }
        public Func<int> Count { get; init; }
        /// <summary>
        /// Orders with no Id coalesce by name, so two distinct orders sharing a name without Ids
        /// count as one.
        /// </summary>
        public object Key => Id ?? Name;
        public int Reason { get; init; }
        public bool IsBash { get; init; }
        public HudTargetRole Role { get; init; }

        /// <summary>
        /// The cached label and the count it was built for; read together only inside the getter.
        /// </summary>
        private string _label;
        private int _labelCount;

        public string Label
        {
            // cached per repeat count: the target pane re-reads the label on every refresh
            get
            {
                // No Count binding means a single order, so the bare name is shown.
                int count = Count?.Invoke() ?? 1;
                // A count of zero or one shows the plain name; the "(n)" suffix appears only from
                // two repeats up, e.g. Name "Attack" with count 3 gives "Attack (3)".
                if (count <= 1)
                {
                    return Name;
                }
                // Rebuild only when the count moves, so a steady queue reuses one string across
                // refreshes instead of allocating each frame.
                if (_label == null || count != _labelCount)
                {
                    _labelCount = count;
                    // Invariant culture keeps the digits in the label the same whatever the
                    // player's locale.
                    _label = Name + " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
                }
                return _label;
            }
        }
    }

    /// <summary>The offered-orders cache's key: the list is rebuilt only when any of these change.
    /// Record equality compares the reference members by Equals.</summary>
    private readonly record struct BoxKey(
        Interactable Focus, CreatureObject Leader, bool Hostile, bool LeaderDead, bool Ranged,
        int Feats, bool Locked, bool Open, int Inventory, bool Restricted, int Powers,
        bool Demolitions = false, bool Plot = false);

    /// <summary>The attack verb: orders an attack on the target through the interaction controller.</summary>
    private void AttackVerb(Interactable t) => _interaction()?.OrderAttack(t, -1);

    /// <summary>The mine verb: arms the leader's own held mine, else deploys a held pack.</summary>
    private void MineVerb(Interactable t) => _interaction()?.OrderMine(t, false);

    /// <summary>The demolitions verb: deploys one held pack on the emplacement.</summary>
    private void DemolitionsVerb(Interactable t) => _interaction()?.OrderMine(t, true);

    /// <summary>The use verb: the core's own leader pass picks how the target is used.</summary>
    private void UseVerb(Interactable t) => _interaction()?.Order(t, null);

    /// <summary>True when the pointer rests on a visible control of `nodes` (tested against the
    /// laid-out global rect).</summary>
    internal static bool IsPointerOver(GuiControlNode[] nodes, Vector2 screen)
    {
        // Null entries are skipped, so arrays may hold controls absent from the loaded layout.
        foreach (GuiControlNode c in nodes)
        {
            // Hidden controls never count, even when the pointer lies inside their laid-out rect.
            if (c != null && c.Visible && c.GetGlobalRect().HasPoint(screen))
            {
                return true;
            }
        }
        // An empty array yields false.
        return false;
    }
}
