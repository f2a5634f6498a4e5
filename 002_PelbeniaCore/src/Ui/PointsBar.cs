using Pelbenia.Core.World;

namespace Pelbenia.Core.Ui;

/// <summary>
/// How full a creature's vitality and force bars are, as a fraction of the maximum,
/// worked out from the creature's own numbers.
/// </summary>
public static class PointsBar
{
    /// <summary>The HUD's vitality: current hit points, temporary ones included, over the
    /// maximum, clamped only at the top end.</summary>
    public static float HudVitality(CreatureObject creature)
        => creature.MaxHitPoints <= 0
            ? 0f
            : Math.Min(1f, (float)creature.HitPointsWithTemporary / creature.MaxHitPoints);

    /// <summary>Vitality clamped at both ends, between empty and full.</summary>
    public static float Vitality(CreatureObject creature)
        => creature.MaxHitPoints <= 0
            ? 0f
            : Math.Clamp((float)creature.HitPointsWithTemporary / creature.MaxHitPoints, 0f, 1f);

    /// <summary>
    /// Force, clamped at both ends like Vitality.  No force maximum gives an empty bar rather than
    /// a division by zero.
    /// </summary>
    public static float Force(CreatureObject creature)
        => creature.MaxForcePoints <= 0
            ? 0f
            : Math.Clamp((float)creature.ForcePointsWithTemporary / creature.MaxForcePoints, 0f, 1f);
}

/// <summary>
/// The tutorial notices waiting to be shown, one at a time in arrival order, and the
/// actions deferred until a notice is closed.
///
/// <para>
/// <see cref="Close"/> hands back the actions deferred to a notice, to be run when it goes.
/// </para>
/// </summary>
public sealed class TutorialQueue
{
    private readonly Queue<int> _pending = new();
    /// <summary>
    /// Several actions may wait on one row; they are handed back in the order they were deferred.
    /// </summary>
    private readonly List<(int Menu, Action Action)> _closed = new();

    public int Current { get; private set; } = -1;
    public bool Showing { get; private set; }

    /// <summary>Queues a notice, returning whether nothing is being shown.</summary>
    public bool Enqueue(int row)
    {
        _pending.Enqueue(row);

        // True means the caller should show it now.  Showing stays unchanged until TryNext.
        return !Showing;
    }

    /// <summary>Whether a row is up, or waiting behind a notice still on screen.</summary>
    public bool IsQueuedOrShowing(int row) => Showing && Current == row || _pending.Contains(row);

    /// <summary>
    /// Runs <paramref name="action"/> when the notice at <paramref name="row"/> is closed,
    /// rather than now.  Returns <c>false</c> when the notice is neither up nor queued, in
    /// which case there is nothing to wait for and the caller should act at once.
    /// </summary>
    public bool Defer(int row, Action action)
    {
        if (!IsQueuedOrShowing(row))
        {
            return false;
        }

        // A row can be queued more than once, but a single Close hands back every action for it.
        _closed.Add((row, action));
        return true;
    }

    /// <summary>The next notice in arrival order to present, if any.</summary>
    public bool TryNext(out int row)
    {
        if (_pending.TryDequeue(out row))
        {
            Showing = true;
            Current = row;
            return true;
        }

        // An empty queue clears Showing, which is what lets the next Enqueue return true.
        Showing = false;
        Current = -1;
        return false;
    }

    public List<Action> Close(int row)
    {
        var done = new List<Action>();

        for (var i = 0; i < _closed.Count; i++)
        {
            if (_closed[i].Menu == row)
            {
                done.Add(_closed[i].Action);
            }
        }

        // Deferred actions for this row are dropped here, so closing the same row again hands back
        // nothing.  Showing stays set until TryNext is called.
        _closed.RemoveAll(c => c.Menu == row);
        Current = -1;

        return done;
    }
}

/// <summary>
/// Which menu tab a tutorial notice belongs to, by the notice's label.
/// </summary>
public static class TutorialTabs
{
    /// <summary>
    /// Label lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, MenuTabId> ByLabel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Press_A_On_Equip_Screen"] = MenuTabId.Equip,
        ["Enter_Inventory_Screen"] = MenuTabId.Inventory,
        ["Enter_Attribute_Screen"] = MenuTabId.Character,
        ["Enter_Party_Script_Screen"] = MenuTabId.Character,
        ["Enter_Skill_Screen"] = MenuTabId.Abilities,
        ["Enter_Feat_Screen"] = MenuTabId.Abilities,
        ["Enter_Force_Power_Screen"] = MenuTabId.Abilities,
        ["Enter_Skill_Screen_Char_Gen"] = MenuTabId.Abilities,
        ["Enter_Feat_Screen_Char_Gen"] = MenuTabId.Abilities,
        ["Enter_Force_Power_Screen_Char_Gen"] = MenuTabId.Abilities,
        ["Party_Selection"] = MenuTabId.Party,
        ["Enter_Messages_Screen"] = MenuTabId.Messages,
        ["Enter_Map_Screen"] = MenuTabId.Map,
        ["Return_To_Base_Button"] = MenuTabId.Map,
        ["Return_To_Base"] = MenuTabId.Map,
        ["Receive_Journal_Entry"] = MenuTabId.Journal,
        ["Flashing_Status_Journal"] = MenuTabId.Journal,
        ["Flashing_Status_Credits"] = MenuTabId.Inventory,
        ["Flashing_Status_Item_Gained"] = MenuTabId.Inventory,
        ["Flashing_Status_Item_Lost"] = MenuTabId.Inventory,
        ["Flashing_Status_Experience"] = MenuTabId.Character,
        ["Flashing_Status_DarkSide_Shift"] = MenuTabId.Character,
        ["Flashing_Status_LightSide_Shift"] = MenuTabId.Character,
        ["Behavior_Aggressive"] = MenuTabId.Character,
        ["Behavior_Defensive"] = MenuTabId.Character,
        ["Behavior_Ranged"] = MenuTabId.Character,
        ["Behavior_Stationary"] = MenuTabId.Character,
        ["Behavior_Jedi"] = MenuTabId.Character,
        ["Behavior_Grenadier"] = MenuTabId.Character,
    };

    /// <summary>The tab a notice belongs to, or none where it names a screen the host has no tab for.</summary>
    public static MenuTabId? For(string label)
        => label is not null && ByLabel.TryGetValue(label, out var tab) ? tab : null;

    /// <summary>
    /// The alignment side a hint label names: <c>2</c> for the light side, <c>3</c> for
    /// the dark side, or none.
    /// </summary>
    public static int? Side(string label)
        => string.Equals(label, "LightSideHint", StringComparison.OrdinalIgnoreCase) ? 2
            : string.Equals(label, "DarkSideHint", StringComparison.OrdinalIgnoreCase) ? 3
            : null;
}

/// <summary>
/// The marker a tutorial notice carries: the tab it belongs to, the alignment side it
/// names, or its own art, whichever applies first.
/// </summary>
public readonly record struct TutorialIcon(MenuTabId? Tab, int? Side, string? Art)
{
    /// <summary>Whether the notice carries no marker at all.</summary>
    public bool None => Tab is null && Side is null && Art is null;

    public static TutorialIcon For(string label, string icon)
    {
        // Order matters: a tab takes precedence over a side, which takes precedence over the
        // notice's own art.
        if (TutorialTabs.For(label) is { } tab)
        {
            return new TutorialIcon(tab, null, null);
        }

        if (TutorialTabs.Side(label) is { } side)
        {
            return new TutorialIcon(null, side, null);
        }

        // A null or empty icon, or the literal "****", carries no art.
        if (string.IsNullOrEmpty(icon) || icon == "****")
        {
            return default;
        }

        // These two icon names stand for sides 2 and 3, the same values Side returns.
        if (string.Equals(icon, "lbl_ilside", StringComparison.OrdinalIgnoreCase))
        {
            return new TutorialIcon(null, 2, null);
        }

        if (string.Equals(icon, "lbl_idside", StringComparison.OrdinalIgnoreCase))
        {
            return new TutorialIcon(null, 3, null);
        }

        return new TutorialIcon(null, null, icon);
    }
}

/// <summary>
/// Which screens have a Pelbenia interface, and the choice between it and the original one
/// for a screen.  The switch is per screen rather than global, so a screen without a
/// registered Pelbenia interface always gets the original.
/// </summary>
public sealed class UiScreenRegistry
{
    private readonly HashSet<UiScreen> _pelbenia = new();

    public void RegisterPelbenia(UiScreen screen) => _pelbenia.Add(screen);
    public IReadOnlyCollection<UiScreen> PelbeniaScreens => _pelbenia;

    public UiInterface Choose(UiInterface setting, UiScreen screen)
        => setting == UiInterface.Pelbenia && _pelbenia.Contains(screen) ? UiInterface.Pelbenia : UiInterface.Original;
}

/// <summary>
/// A rectangle in virtual screen space.
/// </summary>
public readonly record struct UiRect(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;
}
