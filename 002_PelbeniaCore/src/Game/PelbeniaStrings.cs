using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Game;

/// <summary>
/// Words the game draws but whose StrRef depends on which game is running — taken over for K1
/// so the two games read the same.
///
/// These are TSL StrRefs; outside TSL they are translated from the keys below. In TSL they
/// resolve untouched.
/// </summary>
public static class PelbeniaStrings
{
    /// <summary>
    /// TSL StrRefs. A constant takes effect only once it also has an entry in K1Keys; without one,
    /// both Get overloads pass it to tlk unchanged in every game. Outside TSL the GameData overload
    /// asks OtherGameStrRef first, and the game's own counterpart wins over the translation key.
    /// Only when there is no counterpart does it fall back to Strings.T.
    /// </summary>
    public const uint
        Search = 48182,
        Empty = 125550, Nothing = 125551,
        Datapads = 48543,
        FilterAll = 48549, FilterWeapons = 48544, FilterArmor = 48545,
        FilterUseable = 48546, FilterQuests = 48783, FilterMisc = 48547,
        ForfeitGame = 107640,
        ClearCards = 107639,
        ChangeCardValue = 49181,
        SwitchWeapons = 48536, SwitchWeaponsTip = 49127,
        EquipWeapon = 48535, UnequipWeapon = 48534,
        PowersGranted = 111635,
        InStock = 48550, InInventory = 49136;

    /// <summary>
    /// The translation key for each borrowed StrRef.
    /// </summary>
    private static readonly Dictionary<uint, string> K1Keys = new()
    {
        [Search] = "ui.tsl_words.search",
        [Empty] = "ui.tsl_words.empty", [Nothing] = "ui.tsl_words.nothing",
        [Datapads] = "ui.tsl_words.datapads",
        [FilterAll] = "ui.tsl_words.filter_all", [FilterWeapons] = "ui.tsl_words.filter_weapons",
        [FilterArmor] = "ui.tsl_words.filter_armor", [FilterUseable] = "ui.tsl_words.filter_useable",
        [FilterQuests] = "ui.tsl_words.filter_quests", [FilterMisc] = "ui.tsl_words.filter_misc",
        [ForfeitGame] = "ui.tsl_words.forfeit_game", [ClearCards] = "ui.tsl_words.clear_cards",
        [ChangeCardValue] = "ui.tsl_words.change_card_value",
        [SwitchWeapons] = "ui.tsl_words.switch_weapons",
        [SwitchWeaponsTip] = "ui.tsl_words.switch_weapons_tip",
        [EquipWeapon] = "ui.tsl_words.equip_weapon", [UnequipWeapon] = "ui.tsl_words.unequip_weapon",
        [PowersGranted] = "ui.tsl_words.powers_granted",
        [InStock] = "ui.tsl_words.in_stock", [InInventory] = "ui.tsl_words.in_inventory",
    };

    /// <summary>The StrRefs this class takes over.</summary>
    public static IEnumerable<uint> Borrowed => K1Keys.Keys;

    /// <summary>
    /// The word the running game draws for <paramref name="strRef"/> — the translation when this
    /// is not TSL and the entry is taken over here, the game's own otherwise.
    /// </summary>
    public static string Get(GameKind game, uint strRef, Func<uint, string> tlk)
        => game != GameKind.TSL && K1Keys.TryGetValue(strRef, out string? key)
            ? Strings.T(key)
            : tlk(strRef);

    /// <summary>
    /// Same, for game data: outside TSL a taken-over entry with a counterpart in the other game
    /// is looked up under that counterpart's StrRef.
    /// </summary>
    public static string Get(GameData data, uint strRef, Func<uint, string> tlk)
        => !data.IsTsl && K1Keys.ContainsKey(strRef)
                && data.OtherGameStrRef(strRef) is { } otherRef
            ? tlk(otherRef)
            : Get(data.Install.Game, strRef, tlk);
}
