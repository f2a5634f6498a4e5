using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The slot-to-art mapping for the paper-doll panel: which paper-doll
/// illustration a given equip slot draws, plus the one call site that pulls its
/// three textures. The mapping keys on the slot's <see cref="EquipSlot.IconSuffix"/>;
/// <see cref="Name"/> turns it into the art name for the race. The PNGs live
/// under the <c>paperdoll</c> art set.
/// </summary>
public static class UiPaperDollArt
{
    // The native PNG edge: each asset is 128×128.
    private const int Pixels = 128;

    /// <summary>
    /// The base name a slot's paper-doll illustration draws under (the dim + light
    /// frames stack on its name: <c>&lt;name&gt;-dim</c>, <c>&lt;name&gt;-light</c>), or
    /// <c>null</c> for a slot with no illustration. The <c>droid_</c> branch of each
    /// name resolves to the droid's own per-slot art.
    /// </summary>
    public static string? Name(EquipSlot slot, bool droid) => slot.IconSuffix switch
    {
        "weap_l" => droid ? "droid_weapon_l" : "human_weapon_l",
        "weap_r" => droid ? "droid_weapon_r" : "human_weapon_r",
        "head" => droid ? "droid_optics" : "human_head",
        "forearm_l" => droid ? "droid_bracer_l" : "bracer_l",
        "forearm_r" => droid ? "droid_bracer_r" : "bracer_r",
        "armor" => droid ? "droid_plating" : "armor",
        "hands" => droid ? "droid_interface_r" : "gloves",
        "implant" => droid ? "droid_interface_l" : "implant",
        "belt" => droid ? "droid_shield" : "belt",
        _ => null,
    };

    /// <summary>The slot's (bright, dim, light) trio from the paper-doll art set.</summary>
    public static (Texture2D? Bright, Texture2D? Dim, Texture2D? Light) Get(string? name) =>
        name is null ? (null, null, null) :
            (UiArt.Get("paperdoll", name, Pixels), UiArt.Get("paperdoll", name + "-dim", Pixels),
                UiArt.Get("paperdoll", name + "-light", Pixels));
}
