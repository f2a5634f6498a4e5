using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>An item: instance state layered over a base-item and its properties.</summary>
public sealed class ItemObject : GameObject
{
    /// <summary>
    /// Matches the six entries of UpgradeSlots.
    /// </summary>
    public const int UpgradeSlotCount = 6;

    public ItemObject(uint id, string tag) : base(id, ObjectKind.Item, tag)
    {
    }

    public int BaseItem { get; init; }

    /// <summary>The base item's integer column in the base-item 2DA, or null.</summary>
    public int? BaseInt(GameData data, string column) =>
        data.Get2DA("baseitems").GetInt(BaseItem, column);
    public int ModelVariation { get; init; }
    public int BodyVariation { get; init; }
    public int TextureVariation { get; init; }

    public string Description { get; init; } = "";

    /// <summary>Item upgrade slots; -1 marks an empty slot.</summary>
    public int[] UpgradeSlots { get; } = { -1, -1, -1, -1, -1, -1 };

    public int StackSize { get; set; } = 1;
    public int AddCost { get; init; }
    public bool Infinite { get; set; }
    public List<ItemProperty> Properties { get; } = new();
    public bool Identified { get; set; }

    internal long ClientKnownFrom { get; set; }
    public bool Dropable { get; set; }
    public int Charges { get; set; }
    public int MaxCharges { get; set; }
    public bool Plot { get; set; }

    public bool NonEquippable { get; set; }
    public bool Stolen { get; set; }
    public bool NewItem { get; set; }
    public int Upgrades { get; set; }
    public int UpgradeLevel { get; set; }
    public string? TemplateModule { get; set; }

    /// <summary>Whether the property's upgrade is installed; a property with no upgrade type always is.</summary>
    public bool IsInstalled(ItemProperty property) =>
        // Upgrade types outside 0-31 have no bit in Upgrades.
        property.UpgradeType == ItemProperty.NoPropUpgrade ||
        (property.UpgradeType is >= 0 and < 32 && (Upgrades & (1 << property.UpgradeType)) != 0);

    /// <summary>
    /// Whether any property on the item carries <paramref name="property"/>, installed or not.
    /// </summary>
    public bool HasProperty(int property)
    {
        foreach (var instance in Properties)
        {
            if (instance.Property == property)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether any property carries <paramref name="property"/>; a passive property counts only when installed.
    /// </summary>
    public bool HasItemPropertyForScript(int property)
    {
        foreach (var instance in Properties)
        {
            if (instance.Property == property &&
                (!ItemPropertyRows.IsPassive(property) || IsInstalled(instance)))
            {
                return true;
            }
        }
        return false;
    }

    public bool DoorCutting { get; set; }
    public bool DoorSabering { get; set; }
    public bool RapidShotBonus { get; set; }
    public bool SniperBonus { get; set; }
    public int DexBonusMax { get; set; }

    /// <summary>Whether any installed property carries <paramref name="property"/>.</summary>
    public bool HasInstalledProperty(int property)
    {
        foreach (var instance in Properties)
        {
            if (instance.Property == property && IsInstalled(instance))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Who carries the item; the invalid object id when nobody does.
    /// </summary>
    public uint Possessor
    {
        get => _possessor;
        set
        {
            _possessor = value;
            // Taking possession clears OnFloor; setting the invalid id leaves it unchanged.
            if (value != GameWorld.Invalid)
            {
                OnFloor = false;
            }
        }
    }
    private uint _possessor = GameWorld.Invalid;

    /// <summary>True after the item has been placed on the ground; cleared when someone takes possession.</summary>
    public bool OnFloor { get; internal set; }

    /// <summary>Whether the item is lying loose on an area's ground rather than in any possession.</summary>
    public bool IsOnFloor => OnFloor && _possessor == GameWorld.Invalid && !Destroyed;

    /// <summary>Whether the item is powered.</summary>
    public bool Powered { get; internal set; }

    /// <summary>True while the item's power state is changing.</summary>
    public bool PowerTransition { get; internal set; }

    /// <summary>The time the power state last changed.</summary>
    public double PowerChangedAt { get; internal set; }
}
