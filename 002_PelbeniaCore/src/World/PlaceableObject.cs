using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>A placeable: door, container, usable object, trap.</summary>
public sealed class PlaceableObject : SituatedObject
{
    /// <summary>
    /// Animation id this class exposes for the damage clip; the open and close clips use 10075 and
    /// 10076 directly.
    /// </summary>
    public const int AnimationDamage = 10014;

    public PlaceableObject(uint id, string tag) : base(id, ObjectKind.Placeable, tag, 1)
    {
    }

    protected override bool TemplatePlot => Template?.Plot ?? false;

    /// <summary>The backing placeable template. Null for instances created directly.</summary>
    public PlaceableTemplate? Template { get; init; }

    /// <summary>Faction id.</summary>
    public int Faction { get; set; }
    public bool Locked { get; set; }
    /// <summary>
    /// The appearance's PreciseUse flag from the placeables 2DA, unless set explicitly.
    /// </summary>
    public bool PreciseUse
    {
        // Cached after the first read, so a later 2DA or template change is not seen; an explicit
        // set overrides the cache.
        get => _preciseUse ??= ReadPreciseUse();
        set => _preciseUse = value;
    }

    private bool? _preciseUse;

    private bool ReadPreciseUse() => AppearanceFlag("PreciseUse");

    /// <summary>How far up the model a sight line reaches; the placeables 2DA's row value.</summary>
    public float CanSeeHeight
    {
        get => _canSeeHeight ??= ReadCanSeeHeight();
        set => _canSeeHeight = value;
    }

    private float? _canSeeHeight;

    private float ReadCanSeeHeight()
    {
        // Without a world or template there is no appearance row, so the default sight height of
        // 1.5 applies.
        if (World is not { } world || Template is null)
        {
            return 1.5f;
        }
        try
        {
            // A missing cell yields null and falls back to the same 1.5 default.
            var value = world.Data.Get2DA("placeables").GetFloat(Template.Appearance, "canseeheight");
            return value ?? 1.5f;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            // Default when the placeables 2DA cannot be read.
            return 1.5f;
        }
    }

    /// <summary>True when the appearance's hostile column is exactly one.</summary>
    public bool HostileAppearance
    {
        get => _hostileAppearance ??= AppearanceFlag("hostile", exactlyOne: true);
        set => _hostileAppearance = value;
    }

    private bool? _hostileAppearance;

    /// <summary>True when the object's appearance carries the search prompt.</summary>
    public bool SearchAppearance
    {
        // Outside TSL the usesearch column is never read and 0 is passed; the result is cached
        // like the other appearance flags.
        get => _searchAppearance ??= World is { } world && Template is { } template
            ? ContainerRules.IsSearchAppearance(
                world.Data.Install.Game,
                template.Appearance,
                world.IsTsl && AppearanceFlag("usesearch") ? 1 : 0)
            : false;
        set => _searchAppearance = value;
    }

    private bool? _searchAppearance;

    private bool AppearanceFlag(string column, bool exactlyOne = false)
    {
        // Without a world or a template there is no 2DA row to read.
        if (World is not { } world || Template is not { } template)
        {
            return false;
        }
        try
        {
            var row = world.Data.Get2DA("placeables");
            // A blank cell counts as false, not as zero.
            if (row.GetInt(template.Appearance, column) is not { } value)
            {
                return false;
            }
            // Hostile needs exactly 1; every other flag treats any nonzero value as set.
            return exactlyOne ? value == 1 : value != 0;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the object is open. Setting it starts the open or close animation and raises
    /// <see cref="Changed"/>.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Repeating the current state raises no Changed event and restarts no animation.
            if (_isOpen == value)
            {
                return;
            }
            _isOpen = value;
            // 10075 is the open clip and 10076 the close clip, played at the current speed.
            SetAnimation(value ? 10075 : 10076,
                AnimationSpeed);
            Changed?.Invoke(this);
        }
    }

    private bool _isOpen;

    /// <summary>Whether the inventory is accessible: open and no longer pending.</summary>
    public bool InventoryOpen => IsOpen && !PendingOpen;

    /// <summary>Whether an open is still pending.</summary>
    public bool PendingOpen { get; internal set; }

    /// <summary>The elapsed time the pending open started at.</summary>
    internal double OpenStartedAt { get; set; }

    internal int LidStarts { get; set; }

    /// <summary>Cancels a pending open and closes the object again.</summary>
    internal void CancelPendingOpen()
    {
        PendingOpen = false;
        // Writes the field directly so the IsOpen setter's open animation is not replayed.
        _isOpen = false;
        // Plays the close clip only when the open clip is still showing, at normal speed 1.0.
        if (ServerAnimation == 10075)
        {
            SetAnimation(10076, 1f);
        }
        Changed?.Invoke(this);
    }

    /// <summary>
    /// The animation the object plays: the template's initial animation until one is set.
    /// </summary>
    public int ServerAnimation
    {
        // Falls back to the template's initial animation, then to 10000, until SetAnimation stores
        // a value.
        get => _serverAnimation ?? Template?.InitialAnimation ?? 10000;
        internal set => SetAnimation(value, AnimationSpeed);
    }

    private int? _serverAnimation;

    /// <summary>How fast <see cref="ServerAnimation"/> plays; 1.0 is the clip's own pace.</summary>
    public float AnimationSpeed { get; private set; } = 1f;

    /// <summary>
    /// Sets the animation and speed together and delivers the change as one update.
    /// </summary>
    internal void SetAnimation(int id, float speed)
    {
        // Skips only when the value is already stored; a first call that matches the fallback
        // still records it without notifying.
        if (ServerAnimation == id && AnimationSpeed == speed && _serverAnimation is not null)
        {
            return;
        }
        // Computed before storing so it reflects whether anything visible changed.
        var line = ServerAnimation != id || AnimationSpeed != speed;
        _serverAnimation = id;
        AnimationSpeed = speed;
        if (!line)
        {
            return;
        }
        if (World is not { } world)
        {
            // No world: deliver at once.
            AnimationChanged?.Invoke(this);
            return;
        }
        // Queue a single send until the world delivers it.
        if (!AnimationSendPending)
        {
            AnimationSendPending = true;
            world.QueueAnimationSend(this);
        }
    }

    internal bool AnimationSendPending { get; set; }

    internal void SendAnimation()
    {
        AnimationSendPending = false;
        AnimationChanged?.Invoke(this);
    }

    /// <summary>Raised when the animation or its speed has changed.</summary>
    public event Action<PlaceableObject>? AnimationChanged;

    /// <summary>Whether the object is moving.</summary>
    public bool Moving { get; internal set; }

    /// <summary>The model to show.</summary>
    public string Model { get; internal set; } = "";

    public string Description { get; set; } = "";

    /// <summary>True while the body bag is shown.</summary>
    public bool IsBodyBagVisible { get; internal set; } = true;

    /// <summary>True for a body bag; its model is drawn only while it is visible.</summary>
    public bool IsBodyBag { get; init; }

    public bool IsCorpse { get; init; }

    /// <summary>
    /// 0x7F000000 is the invalid object id used throughout for "no object".
    /// </summary>
    public uint Corpse { get; init; } = GameWorld.Invalid;

    /// <summary>True while its model is drawn.</summary>
    public bool Drawn => !IsBodyBag || IsBodyBagVisible;

    /// <summary>Raised when a hidden body bag is shown.</summary>
    public event Action<PlaceableObject>? Shown;

    internal void Show()
    {
        if (IsBodyBagVisible)
        {
            return;
        }
        IsBodyBagVisible = true;
        Shown?.Invoke(this);
    }

    /// <summary>The items the object holds.</summary>
    public List<ItemObject> Inventory { get; } = new();

    /// <summary>The walkmesh handle of the object's footprint, or -1 when it has none.</summary>
    public int Footprint { get; private set; } = -1;

    private AreaWalkmesh? _walkmesh;

    /// <summary>The object's use points, in model space.</summary>
    public IReadOnlyList<Vector3> UsePoints { get; internal set; } = Array.Empty<Vector3>();

    /// <summary>Raised when the object's state changes, such as opening or closing.</summary>
    public event Action<PlaceableObject>? Changed;

    internal void AttachFootprint(AreaWalkmesh walkmesh, int handle)
    {
        // Disables any previous footprint first so a walkmesh never keeps two handles for one
        // object.
        RemoveFootprint();
        _walkmesh = walkmesh;
        Footprint = handle;
        // Notifies the world so pathing can account for the new obstacle.
        World?.ObstaclesChanged();
    }

    internal void RemoveFootprint()
    {
        if (Footprint >= 0)
        {
            // The handle is disabled, not removed, so the walkmesh keeps its slot.
            _walkmesh?.SetEnabled(Footprint, false);
        }
        Footprint = -1;
    }
}
