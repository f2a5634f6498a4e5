using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// Mod-icon art for the crystal/upgrade screens: the per-mod bitmap names for the K1 and TSL
/// upgrade screens, and the category head icons.
/// </summary>
public static class UiWorkbenchArt
{
    /// The bitmap name of a K1 upgrade-screen mod slot.
    public static string K1Name(UpgradeCategory category, int slot) => category switch
    {
        UpgradeCategory.Lightsaber => "crystal_mod",
        UpgradeCategory.Ranged => slot switch { 0 => "targeting_mod", 1 => "power_pack_mod", 2 => "splitter_mod", 3 => "trigger_mod", _ => null },
        UpgradeCategory.Melee => slot switch { 0 => "energy_cell_melee_mod", 1 => "edge_mod", 2 => "emitter_mod", _ => null },
        UpgradeCategory.Armor => "armor_mod",
        _ => null,
    };

    /// The TSL upgrade-screen bitmap name.
    public static string TslName(UpgradeCategory category, int slot) => category switch
    {
        UpgradeCategory.Lightsaber => slot switch { 0 or 1 or 2 => "crystal_mod", 3 => "lens_mod", 4 => "emitter_mod", 5 => "energy_cell_mod", _ => null },
        UpgradeCategory.Ranged => slot switch { 0 => "targeting_mod", 1 => "power_pack_mod", 2 => "firing_chamber_mod", _ => null },
        UpgradeCategory.Melee => slot switch { 0 => "grip_mod", 1 => "edge_mod", 2 => "energy_cell_melee_mod", _ => null },
        UpgradeCategory.Armor => "armor_mod",
        _ => null,
    };

    /// <summary>
    /// A null name, such as an unknown slot, yields no texture rather than a lookup.
    /// </summary>
    public static Texture2D Get(string name) => name == null ? null : UiArt.Get("workbench", name, Pixels);

    /// The category head illustration, falling back to the K1 GUI's category label texture.
    public static Texture2D CategoryIcon(UpgradeCategory category, GuiResources k1Textures)
    {
        var tsl = category switch
        {
            UpgradeCategory.Lightsaber => "category_lightsaber",
            UpgradeCategory.Ranged => "category_ranged",
            UpgradeCategory.Melee => "category_melee",
            UpgradeCategory.Armor => "category_armor",
            _ => null,
        };
        // An unknown category has neither art nor a fallback, so null is returned before any
        // lookup.
        if (tsl == null)
            return null;

        // The head art is loaded at 64 pixels, unlike the 128-pixel mod icons; the K1 label is
        // used only when it is missing, and a null resource set gives null.
        return UiArt.Get("workbench", tsl, 64) ?? k1Textures?.Texture(category switch
        {
            UpgradeCategory.Lightsaber => "lbl_wuplsaber",
            UpgradeCategory.Ranged => "lbl_wuprange",
            UpgradeCategory.Melee => "lbl_wupmelee",
            _ => "lbl_wuparmor",
        });
    }

    private const int Pixels = 128;
}
