using Pelbenia.Core.Ui;

namespace Pelbenia.Core.Game;

public readonly record struct ControlTooltip(uint StrRef, int InputEvent = 0);

public static class ControlTooltips
{
    public const string SwapWeaponsAction = "SwitchWeaps";

    /// <summary>
    /// These rows exist only for K1, and other games get null. Each pair is a string reference and
    /// an input event.
    /// </summary>
    public static ControlTooltip? MenuTab(GameKind game, MenuTabId tab) => game != GameKind.K1 ? null : tab switch
    {
        MenuTabId.Equip => new ControlTooltip(48219, 209),
        MenuTabId.Inventory => new ControlTooltip(48220, 210),
        MenuTabId.Character => new ControlTooltip(48225, 211),
        MenuTabId.Abilities => new ControlTooltip(48224, 212),
        MenuTabId.Messages => new ControlTooltip(48223, 213),
        MenuTabId.Journal => new ControlTooltip(48218, 214),
        MenuTabId.Map => new ControlTooltip(48221, 215),
        MenuTabId.Options => new ControlTooltip(48222, 216),
        _ => null,
    };

    public static ControlTooltip? Minimap(GameKind game) => MenuTab(game, MenuTabId.Map);

    public static ControlTooltip? Pause(GameKind game) => K1(game, 48019, 241);
    public static ControlTooltip? Solo(GameKind game) => K1(game, 48035, 207);
    public static ControlTooltip? Stealth(GameKind game) => K1(game, 247, 264);
    public static ControlTooltip? ClearOne(GameKind game) => K1(game, 48456, 245);
    public static ControlTooltip? ClearAll(GameKind game) => K1(game, 48518, 240);

    public static ControlTooltip? ActionBox(GameKind game, int box) => game != GameKind.K1 ? null : box switch
    {
        0 => new ControlTooltip(48486, 232),
        1 => new ControlTooltip(48291, 234),
        2 => new ControlTooltip(48299, 238),
        3 => new ControlTooltip(48295, 236),
        _ => null,
    };

    public static ControlTooltip? TargetBox(GameKind game, int box) => game != GameKind.K1 ? null : box switch
    {
        0 => new ControlTooltip(48303, 226),
        1 => new ControlTooltip(48307, 228),
        2 => new ControlTooltip(48311, 230),
        _ => null,
    };

    public static ControlTooltip? ArrowUp(GameKind game) => K1(game, 48465, 248);
    public static ControlTooltip? ArrowDown(GameKind game) => K1(game, 48466, 249);
    /// <summary>
    /// Event 0 for the later characters makes Parts skip the binding lookup, so those tooltips show
    /// the label only.
    /// </summary>
    public static ControlTooltip? ChangeCharacter(GameKind game, bool first) => K1(game, 38693, first ? 206 : 0);
    /// <summary>
    /// The only row that exists on TSL and not on K1.
    /// </summary>
    public static ControlTooltip? SwapWeapons(GameKind game) => game != GameKind.TSL ? null : new ControlTooltip(49127, 265);

    /// <summary>
    /// The key Pelbenia itself swaps the active weapons with: none when the key map already names a
    /// <c>SwitchWeaps</c> action, otherwise <c>KEYBOARD_H</c> unless the PC context already uses that key.
    /// </summary>
    public static int? PelbeniaSwapWeaponsKey(GameData data)
    {
        KeyMap keys = data.KeyMap;
        // Any element at all means the action is already mapped, so the loop returns on the first
        // one.
        foreach (KeyAction action in keys.Named(SwapWeaponsAction))
        {
            return null;
        }

        int? fallback = BindableKeys.Load(data).IdOf("KEYBOARD_H");
        // H is not bound on top of an existing PC-context use of that key.
        return fallback is int id && keys.UsesKey(id, InputContexts.PC) ? null : fallback;
    }

    /// <summary>
    /// The full tooltip Pelbenia shows for its own swap-weapons hotkey, composed from its localized string and the
    /// key it binds to (<see cref="PelbeniaSwapWeaponsKey"/>).  Null on TSL.
    /// </summary>
    public static ControlTooltipParts? PelbeniaSwapWeapons(GameData data)
    {
        // TSL has its own swap-weapons row, SwapWeapons above.
        if (data.IsTsl)
        {
            return null;
        }

        string label = PelbeniaStrings.Get(data.Install.Game, 49127, id => data.Tlk.GetString(id));
        int key;
        string? name;
        // key is assigned inside the condition because the name test needs it first.
        ControlTooltipParts parts = PelbeniaSwapWeaponsKey(data) is int meant
            && (name = data.KeyMap.KeyName(key = meant)) is { Length: > 0 }
                ? new ControlTooltipParts(label, key, name)
                : new ControlTooltipParts(label);
        return parts;
    }

    static ControlTooltip? K1(GameKind game, uint strRef, int inputEvent) => game != GameKind.K1 ? null : new ControlTooltip(strRef, inputEvent);

    /// <summary>
    /// The tooltip sentence for one of the rows above: the localized label and, when the event is bound to a named
    /// key, that key after <c>" : "</c>. Unbound or unmapped-to-a-key events return the bare label.
    /// </summary>
    public static string? Text(ControlTooltip tooltip, Func<uint, string> tlk, KeyMap? keys, InputContexts context)
    {
        ControlTooltipParts? parts = Parts(tooltip, tlk, keys, context);
        // A null result passes through, which happens when the label is empty.
        return parts is { } found ? found.KeyName is null ? found.Label : found.Label + " : " + found.KeyName : null;
    }

    /// <summary>
    /// The separable halves of <see cref="Text"/>: the label, plus the bound key and its name when the event is
    /// bound in <paramref name="context"/> to a named key.
    /// </summary>
    public static ControlTooltipParts? Parts(ControlTooltip tooltip, Func<uint, string> tlk, KeyMap? keys, InputContexts context)
    {
        string label = tlk(tooltip.StrRef);
        // An empty label yields no tooltip at all, rather than a key name on its own.
        if (string.IsNullOrEmpty(label))
        {
            return null;
        }

        KeyBinding binding = default;
        // Event 0 means no binding is looked up. The binding must be active in context, and keys 0
        // and 0x84 count as unbound.
        bool bound = tooltip.InputEvent != 0
            && keys?.Bindings.TryGetValue(tooltip.InputEvent, out binding) == true
            && (binding.Active & context) != 0
            && binding.Key is not (0 or 0x84);
        // bound is true only when keys was non-null, so the ! cannot meet null here.
        return bound && keys!.KeyName(binding.Key) is {} name && name.Length > 0
            ? new ControlTooltipParts(label, binding.Key, name)
            : new ControlTooltipParts(label);
    }
}
