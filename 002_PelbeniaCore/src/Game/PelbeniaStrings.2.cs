using System.Collections.Immutable;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Game;

/// <summary>
/// Strrefs whose text, outside TSL, comes from a localization key instead of from the tlk.
/// </summary>
public static class PelbeniaStrings
{
   /// <summary>The strrefs that have a localization key of their own.</summary>
   public static IEnumerable<uint> Borrowed => K1Keys.Keys;

   /// <summary>
   /// These numbers are tlk strrefs and must match the keys of K1Keys below for the override to
   /// apply.
   /// </summary>
   public const uint Search = 48182;
   public const uint Empty = 125550;
   public const uint Nothing = 125551;
   public const uint Datapads = 48543;
   public const uint FilterAll = 48549;
   public const uint FilterWeapons = 48544;
   public const uint FilterArmor = 48545;
   public const uint FilterUseable = 48546;
   public const uint FilterQuests = 48783;
   public const uint FilterMisc = 48547;
   public const uint ForfeitGame = 107640;
   public const uint ClearCards = 107639;
   public const uint ChangeCardValue = 49181;
   public const uint SwitchWeapons = 48536;
   public const uint SwitchWeaponsTip = 49127;
   public const uint EquipWeapon = 48535;
   public const uint UnequipWeapon = 48534;
   public const uint PowersGranted = 111635;

   // The localization key each strref is translated through outside TSL.
   private static readonly Dictionary<uint, string> K1Keys = new()
   {
      [Search] = "ui.tsl_words.search",
      [Empty] = "ui.tsl_words.empty",
      [Nothing] = "ui.tsl_words.nothing",
      [Datapads] = "ui.tsl_words.datapads",
      [FilterAll] = "ui.tsl_words.filter_all",
      [FilterWeapons] = "ui.tsl_words.filter_weapons",
      [FilterArmor] = "ui.tsl_words.filter_armor",
      [FilterUseable] = "ui.tsl_words.filter_useable",
      [FilterQuests] = "ui.tsl_words.filter_quests",
      [FilterMisc] = "ui.tsl_words.filter_misc",
      [ForfeitGame] = "ui.tsl_words.forfeit_game",
      [ClearCards] = "ui.tsl_words.clear_cards",
      [ChangeCardValue] = "ui.tsl_words.change_card_value",
      [SwitchWeapons] = "ui.tsl_words.switch_weapons",
      [SwitchWeaponsTip] = "ui.tsl_words.switch_weapons_tip",
      [EquipWeapon] = "ui.tsl_words.equip_weapon",
      [UnequipWeapon] = "ui.tsl_words.unequip_weapon",
      [PowersGranted] = "ui.tsl_words.powers_granted",
   };

   /// <summary>
   /// The text for a strref: under TSL, or for a strref with no localization key, the tlk's; otherwise the
   /// localization key's.
   /// </summary>
   public static string Get( GameKind game, uint strRef, Func<uint, string> tlk )
   {
      // A strref missing from K1Keys always falls through to the tlk, so adding a constant alone
      // changes nothing until K1Keys maps it.
      return game == GameKind.TSL || !K1Keys.TryGetValue( strRef, out string? key )
         ? tlk( strRef )
         : Strings.T( key );
   }

   /// <summary>
   /// <see cref="Get(GameKind,uint,Func{uint,string})"/>, but outside TSL a strref with a localization key that
   /// the other game knows under another strref is read from the tlk at that strref.
   /// </summary>
   public static string Get( GameData data, uint strRef, Func<uint, string> tlk )
   {
      // Outside TSL a mapped strref is read from the tlk at the other game's strref when one
      // exists, so the game's own translation wins over the localization key, which is used only
      // when OtherGameStrRef gives null.
      return !data.IsTsl && K1Keys.ContainsKey( strRef ) && data.OtherGameStrRef( strRef ) is { } other
         ? tlk( other )
         : Get( data.Install.Game, strRef, tlk );
   }
}
