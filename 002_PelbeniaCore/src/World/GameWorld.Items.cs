using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The layer that makes magic items do things: an item's properties become effects on
/// the creature that wears it.</summary>
public sealed partial class GameWorld
{
	/// <summary>Tells a creature when an AC bonus it receives meets another unfiltered AC bonus
	/// of the same type already on it: the feedback is that type's category name.</summary>
	void ACStackingFeedback(CreatureObject creature, Effect effect)
	{
		int type = effect.Ints[0];
		// Only AC types 1 to 4 report, and only bonuses with no race or alignment filter. Nothing
		// is reported while items are being loaded.
		if (_loadingItems || type is < 1 or > 4 || !UnfilteredAC(effect))
			return;
		foreach (var other in creature.Effects)
		{
			if (!ReferenceEquals(other, effect) && other.Type == 48 && other.Ints[0] == type
				&& other.Ints[1] > 0 && UnfilteredAC(other))
			{
				// The feedback string ref is 1501 plus the type, so type 2 reads 1503.
				SendFeedback(creature, Data.Tlk.GetString((uint)(1501 + type))!, false);
				return;
			}
		}
	}

	bool UnfilteredAC(Effect effect)
		=> effect.Ints[2] == NumRaces && effect.Ints[3] == 0 && effect.Ints[4] == 0;

	/// <summary>Gives a creature some gold and reports the amount it actually gained.</summary>
	public int AddGoldWithFeedback(CreatureObject creature, int amount)
	{
		int before = GoldOf(creature);
		AddGold(creature, amount);
		// The gain is measured as a difference, so any limit inside AddGold is reflected in the
		// feedback and the return value rather than the requested amount.
		int gained = GoldOf(creature) - before;
		CreditsFeedback(creature, gained);
		return gained;
	}

	/// <summary>
	/// This maps equipment slots to the hand codes used by attack and damage effects; any other
	/// slot gives 0.
	/// </summary>
	public static int HandCode(int slot) => slot switch
	{
		4 => 1, 5 => 2,
		14 => 3, 15 => 4,
		16 => 5, 3 => 7,
		_ => 0,
	};

	/// <summary>The effects an item's property grants its wearer. An empty list when the property
	/// is passive or not installed. <paramref name="wearer"/> is handed to the amount rule.</summary>
	public List<Effect> ItemPropertyEffects(ItemObject item, ItemProperty property, int slot, CreatureObject? wearer = null)
	{
		var list = new List<Effect>();
		// Passive or uninstalled properties return the empty list before any table is read.
		if (ItemPropertyRows.IsPassive(property.Property) || !item.IsInstalled(property))
			return list;
		int numRaces = NumRaces;
		bool hooked = RuleHooked("ItemPropertyAmount");
		switch (property.Property)
		{
			case 0:
			case 19:
			{
				bool bonus = property.Property == 0;
				int amount = bonus ? Cost("iprp_bonuscost", property.CostValue, "value") : -Cost("iprp_neg10cost", property.CostValue, "value");
				amount = BuggedAmount(amount, bonus ? 1 : -1);
				if (amount != 0)
				{
					var ability = Unbug(bonus ? 36 : 37);
					// Only subtypes 0 to 5 are kept; any other subtype falls back to 0.
					ability.Ints[0] = property.Subtype is >= 0 and <= 5 ? property.Subtype : 0;
					ability.Ints[1] = amount;
				}
				break;
			}
			case 1:
			case 2:
			case 3:
			case 4:
			{
				int amount = Cost("iprp_bonuscost", property.CostValue, "value");
				amount = BuggedAmount(amount, 1);
				if (amount != 0)
				{
					var ac = Unbug(48);
					// When the base item has no ac_enchant column value, 255 is used.
					ac.Ints[0] = item.BaseInt(Data, "ac_enchant") ?? 255;
					ac.Ints[1] = amount;
					// NumRaces in the race field means the effect is not limited to any race; only
					// property 4 sets a specific race.
					ac.Ints[2] = property.Property == 4 ? property.Subtype : numRaces;
					ac.Ints[5] = property.Property == 3 ? property.Subtype : 16391;
					if (property.Property == 2 && property.Subtype is >= 1 and <= 3)
						ac.Ints[4] = property.Subtype;
				}
				break;
			}
			case 20:
			{
				// Penalty tables store positive values, so they are negated; BuggedAmount is then
				// given sign -1.
				var cost = -Cost("iprp_neg5cost", property.CostValue, "value");
				cost = BuggedAmount(cost, -1);
				if (cost != 0)
				{
					var spell = Unbug(LightsaberThrowSpell);
					spell.Ints[0] = property.Subtype;
					spell.Ints[1] = cost;
					spell.Ints[2] = numRaces;
					spell.Ints[5] = 16391;
				}
				break;
			}
			case 5:
			case 6:
			case 7:
			case 38:
			case 39:
			case 40:
			{
				int amount = Cost("iprp_meleecost", property.CostValue, "value");
				amount = BuggedAmount(amount, 1);
				if (amount != 0)
				{
					bool sAlignment = property.Property is 7 or 40;
					bool alignment = property.Property is 6 or 39;
					var hit = Unbug(OnHitInstantDeath);
					hit.Ints[0] = amount;
					hit.Ints[1] = HandCode(slot);
					hit.Ints[2] = sAlignment ? property.Subtype : numRaces;
					if (alignment)
						AlignmentFilter(hit, property.Subtype);
					PropertyFilters(hit, 1);
					if (property.Property is >= 5 and <= 7)
					{
						var feedback = Unbug(WatchmanClass);
						feedback.Ints[0] = amount;
						feedback.Ints[1] = ItemDamageType(item);
						feedback.Ints[2] = sAlignment ? property.Subtype : numRaces;
						if (alignment)
							AlignmentFilter(feedback, property.Subtype);
						feedback.Ints[5] = HandCode(slot);
						PropertyFilters(feedback, 5);
					}
				}
				break;
			}
			case 8:
			{
				var amount = -Cost("iprp_neg5cost", property.CostValue, "value");
				amount = BuggedAmount(amount, -1);
				if (amount != 0)
				{
					var hit = Unbug(11);
					hit.Ints[0] = amount;
					hit.Ints[1] = HandCode(slot);
					hit.Ints[2] = numRaces;
					PropertyFilters(hit, 1);
				}
				break;
			}
			case 11:
			case 12:
			case 13:
			{
				int amount = BuggedAmount(property.CostValue, 1);
				if (amount != 0)
				{
					var damage = Unbug(WatchmanClass);
					damage.Ints[0] = amount;
					damage.Ints[1] = DamageFlag(property.Property == 11 ? property.Subtype : property.Param1Value);
					damage.Ints[2] = property.Property == 13 ? property.Subtype : numRaces;
					if (property.Property == 12)
						AlignmentFilter(damage, property.Subtype);
					damage.Ints[5] = HandCode(slot);
					PropertyFilters(damage, 5);
				}
				break;
			}
			case 15:
			{
				int amount = -Cost("iprp_neg5cost", property.CostValue, "value");
				amount = BuggedAmount(amount, -1);
				if (amount != 0)
				{
					var damage = Unbug(14);
					damage.Ints[0] = amount;
					damage.Ints[1] = ItemDamageType(item);
					damage.Ints[2] = numRaces;
					damage.Ints[5] = HandCode(slot);
					PropertyFilters(damage, 5);
				}
				break;
			}
			case 16:
			{
				var effect = Unbug(12);
				effect.Ints[0] = BuggedAmount(Cost("iprp_soakcost", property.CostValue, "amount"), 1);
				// The soak effect stores the subtype shifted up by one.
				effect.Ints[1] = property.Subtype + 1;
				effect.Ints[2] = 0;
				break;
			}
			case 29:
				Unbug(54).Ints[0] = LightVisualRow;
				break;
			case 9:
				Unbug(83).Ints[0] = property.Subtype;
				break;
			case 14:
			{
				var effect = Unbug(16);
				effect.Ints[0] = DamageFlag(property.Subtype);
				effect.Ints[1] = BuggedAmount(OwnCost(property, "value"), 1);
				break;
			}
			case 17:
			{
				var effect = Unbug(2);
				effect.Ints[0] = DamageFlag(property.Subtype);
				effect.Ints[1] = BuggedAmount(Cost("iprp_resistcost", property.CostValue, "amount"), 1);
				effect.Ints[2] = 0;
				break;
			}
			case 18:
			{
				var effect = Unbug(17);
				effect.Ints[0] = DamageFlag(property.Subtype);
				effect.Ints[1] = BuggedAmount(Cost("iprp_damvulcost", property.CostValue, "value"), 1);
				break;
			}
			case 36:
			{
				int amount = BuggedAmount(property.CostValue, 1);
				if (amount != 0)
				{
					var effect = Unbug(ItemPropertyDeflectIncrease);
					effect.Ints[0] = property.Subtype;
					effect.Ints[1] = amount;
					effect.Ints[2] = numRaces;
				}
				break;
			}
			case 21:
			{
				int amount = -Cost("iprp_neg10cost", property.CostValue, "value");
				amount = BuggedAmount(amount, -1);
				if (amount != 0)
				{
					var effect = Unbug(ItemPropertyDeflectDecrease);
					effect.Ints[0] = property.Subtype;
					effect.Ints[1] = amount;
					effect.Ints[2] = numRaces;
				}
				break;
			}
			case 24:
			case 50:
				foreach (int immunityType in ItemPropertyImmunities(property))
					ImmunityGrant(ImmunityEffect(immunityType));
				break;
			case 25:
			{
				int amount = Cost("iprp_srcost", property.CostValue, "value");
				amount = BuggedAmount(amount, 1);
				if (amount != 0)
					Unbug(33).Ints[0] = amount;
				break;
			}
			case 26:
			case 27:
			case 33:
			case 34:
			{
				bool bonus = property.Property is 26 or 27;
				var effect = Unbug(bonus ? 26 : SecurityToolItemType);
				effect.Ints[0] = BuggedAmount(bonus ? Cost("iprp_bonuscost", property.CostValue, "value") : -Cost("iprp_neg5cost", property.CostValue, "value"), bonus ? 1 : -1);
				effect.Ints[1] = property.Subtype is >= 1 and <= 3 ? property.Subtype : 0;
				effect.Ints[2] = 0;
				effect.Ints[3] = numRaces;
				break;
			}
			case 35:
			case 54:
			{
				int amount = BuggedAmount(property.CostValue, 1);
				if (amount != 0)
				{
					var effect = Unbug(7);
					effect.Ints[0] = amount;
					effect.Ints[1] = 6000;
					effect.Ints[4] = property.Property;
				}
				break;
			}
			case 55:
			case 56:
			{
				int amount = BuggedAmount(property.CostValue, 1);
				if (amount != 0)
				{
					var effect = Unbug(property.Property == 55 ? 92 : 93);
					effect.Ints[0] = property.Subtype;
					effect.Ints[1] = amount;
				}
				break;
			}
			case 59:
				Unbug(62).Ints[0] = property.Subtype;
				break;
			case 47:
				Unbug(72);
				break;
		}
		return list;
	}

	int HookedPropertyAmount(ItemObject item, ItemProperty property, int slot, CreatureObject? wearer, int amount, int sign)
	{
		int result = RunRuleHook("ItemPropertyAmount",
			new RuleInputs().Int("property", property.Property).Int("subtype", property.Subtype)
				.Int("costValue", property.CostValue).Int("param1Value", property.Param1Value).Int("slot", slot)
				.Int("amount", amount).Object("item", item.Id).Object("creature", wearer?.Id ?? 0x7F000000u), amount);
		// A hook's answer is clamped to the sign of the property. A bonus can't come back negative
		// and a penalty can't come back positive; for example, a hook answer of -3 on a bonus
		// becomes 0.
		return sign > 0 ? Math.Max(0, result) : Math.Min(0, result);
	}

	/// <summary>BaseItems' damageflags: the item's own damage types, 8 when it has none.</summary>
	int ItemDamageType(ItemObject item) => item.BaseInt(Data, "damageflags") is int flags && flags != 0 ? flags : 8;

	/// <summary>Filters an effect by an alignment subtype: 1 sets the first filter field, 2 and 3
	/// the second.</summary>
	static void AlignmentFilter(Effect effect, int subtype)
	{
		if (subtype == 1)
			effect.Ints[3] = 1;
		else if (subtype is 2 or 3)
			effect.Ints[4] = subtype;
	}

	/// <summary>
	/// Subtypes outside 0 to 30 give no flag, which keeps the shift inside a positive int. For
	/// example, subtype 3 gives 8.
	/// </summary>
	static int DamageFlag(int subtype) => subtype is >= 0 and < 31 ? 1 << subtype : 0;

	int Cost(string table, int row, string column)
	{
		var t = TryGet2DA(table);
		// A missing table, an out-of-range row or an empty cell all read as 0, so the callers'
		// amount != 0 checks skip the effect.
		return t != null && row >= 0 && row < t.RowCount ? t.GetInt(row, column) ?? 0 : 0;
	}

	/// <summary>A property's cost, read from the table iprp_costtable names for it.</summary>
	int OwnCost(ItemProperty property, string column)
	{
		var costTable = TryGet2DA("iprp_costtable");
		string? table = costTable != null && property.CostTable >= 0 && property.CostTable < costTable.RowCount
			? costTable.GetString(property.CostTable, "name") : null;
		// Table names from iprp_costtable are lowercased before the lookup; an empty or missing
		// name gives 0.
		return table is { Length: > 0 } ? Cost(table.ToLowerInvariant(), property.CostValue, column) : 0;
	}
	/// <summary>
	/// The 2DA is checked for existence first, so an absent table yields null instead of a load
	/// attempt.
	/// </summary>
	TwoDATable? TryGet2DA(string name) => Data.Resources.Contains(new ResourceId(name, ResourceType.TwoDA)) ? Data.Get2DA(name) : null;

	/// <summary>
	/// Keeps a creature's item-property effects matched to its equipped items. Whatever came and
	/// went is removed; anything added is applied. Cheap when nothing has changed.
	/// </summary>
	public void SyncEquippedItemEffects(CreatureObject creature, bool loading = false)
	{
		var applied = creature.PropertyItems;
		if (applied.Count > 0)
		{
			// retire what's no longer right: destroyed, unequipped, or swapped out for another item
			foreach ((int slot, var item) in applied.ToList())
				if (!creature.Equipment.TryGetValue(slot, out var now) || !ReferenceEquals(now, item) || item.Destroyed)
				{
					// The slot is dropped from applied before the effects are removed, so an item
					// swapped into the same slot is picked up as a newcomer below.
					applied.Remove(slot);
					RemoveItemProperties(creature, item);
				}
		}
		// nothing to do when every tracked slot is already applied
		int tracked = 0;
		// Second-set slots are never applied, so they are left out of the count. When the count
		// equals applied.Count after the retire pass, every tracked slot already has its item and
		// the install loop is skipped.
		foreach (int slot in creature.Equipment.Keys)
			if (!InventorySlots.IsSecondSet(slot))
				tracked++;
		if (tracked == applied.Count)
			return;
		// then install newcomers
		foreach ((int slot, var item) in creature.Equipment.ToList())
			if (!item.Destroyed && !applied.ContainsKey(slot) && !InventorySlots.IsSecondSet(slot))
			{
				// The slot is recorded before ApplyItemProperties runs, which keeps the count in
				// step with applied on the next sync.
				applied[slot] = item;
				ApplyItemProperties(creature, item, slot, loading);
			}
	}

	void ApplyItemProperties(CreatureObject creature, ItemObject item, int slot, bool loading)
	{
		// The loading flag is saved and restored in finally, so a nested or throwing apply can't
		// leave it set; while it is set, ACStackingFeedback stays silent.
		bool saved = _loadingItems;
		_loadingItems = loading;
		try
		{
			bool tsl = IsTsl;
			foreach (var property in item.Properties)
			{
				// These TSL-only flags are set on the item for installed properties. Only
				// DexBonusMax is undone on removal.
				if (tsl && property.Property == ForfeitNoLightsaber && item.IsInstalled(property))
					item.DoorCutting = true;
				if (tsl && property.Property == 66 && item.IsInstalled(property))
					item.SniperBonus = true;
				if (tsl && property.Property == 67 && item.IsInstalled(property))
					item.RapidShotBonus = true;
				// DexBonusMax is raised by CostValue here and lowered by the same amount in
				// RemoveItemProperties, so applying and then removing an item leaves it unchanged.
				// For example, a cost value of 2 adds 2 and later takes 2 away.
				if (tsl && property.Property == 68 && item.IsInstalled(property))
					item.DexBonusMax += property.CostValue; // undone in RemoveItemProperties
				foreach (var effect in ItemPropertyEffects(item, property, slot, creature))
				{
					if (Trace)
						Log($"[trace] item property {property.Property}/{property.Subtype} of {item} (slot {slot}): apply {effect} to {creature}");
					ApplyCore(creature, effect);
				}
			}
		}
		finally
		{
			_loadingItems = saved;
		}
	}

	void RemoveItemProperties(CreatureObject creature, ItemObject item)
	{
		if (IsTsl)
			foreach (var property in item.Properties)
				if (property.Property == 68 && item.IsInstalled(property))
					item.DexBonusMax -= property.CostValue;
		// the item's effects, equipped-duration ones first
		foreach (var effect in creature.Effects.Where(e => e.Creator == item.Id).OrderBy(e => e.DurationType != EffectDuration.Equipped).ToList())
			RemoveEffectCore(creature, effect);
	}

	/// <summary>Raised when an item station's screen is asked for.</summary>
	public event Action<ItemStationRequest>? ItemStationRequested;

	/// <summary>The workbench station last asked for.</summary>
	public ItemStationRequest? OpenWorkbench { get; private set; }

	/// <summary>The chemical station last asked for.</summary>
	public ItemStationRequest? OpenLab { get; private set; }

	/// <summary>Whether station terminals' conversations are answered directly with the station
	/// their scripts ask for, instead of being shown.</summary>
	public bool SkipStationTerminals { get; set; }

	/// <summary>ShowTslUpgradeScreen: the workbench.</summary>
	public bool ShowTslUpgradeScreen(ItemObject? item, CreatureObject? character, bool disableCreation, bool disableUpgrade, string? table, GameObject? caller = null)
	{
		if (item != null && item.Destroyed)
			return false;
		// disableCreation && !disableUpgrade leaves the station just its upgrade half.
		var tabs = (disableUpgrade ? ItemStationTabs.None : ItemStationTabs.Upgrade)
			| (disableCreation && !disableUpgrade ? ItemStationTabs.None : ItemStationTabs.CreateAndBreakdown);
		var request = new ItemStationRequest(ItemStationKind.Workbench, tabs, table, character ?? Player, item, ItemStationOrigin.Script, "", caller);
		var capture = _stationCapture;
		if (capture != null)
		{
			// a terminal's conversation: the request is collected as that terminal's answer
			capture.Add(request);
			return true;
		}
		// without a station view, an upgrade request goes to the upgrade screen
		if (ItemStationRequested == null && UpgradeScreenRequested != null && request.Offers(ItemStationTabs.Upgrade))
			return ShowUpgradeScreen(item!);
		return OpenItemStation(request);
	}

	/// <summary>ShowChemicalUpgradeScreen: the chemical station's create and breakdown tabs.</summary>
	public bool ShowChemicalUpgradeScreen(CreatureObject? character, GameObject? caller = null)
	{
		var request = new ItemStationRequest(ItemStationKind.Lab, ItemStationTabs.CreateAndBreakdown, "", character ?? Player, null, ItemStationOrigin.Script, "", caller);
		var capture = _stationCapture;
		if (capture != null)
		{
			capture.Add(request);
			return true;
		}
		return OpenItemStation(request);
	}

	/// <summary>Asks whatever screen interface is registered to put up an item station. False when
	/// there's nothing to show it, when another station of the same kind is already open, or when
	/// the request offers nothing.</summary>
	public bool OpenItemStation(ItemStationRequest request, bool requireView = true)
	{
		bool lab = request.Kind == ItemStationKind.Lab;
		// Only one station of each kind can be open at a time. A second request of the same kind
		// is refused until CloseItemStation clears the first.
		if ((lab ? OpenLab : OpenWorkbench) != null || (requireView && ItemStationRequested == null) || request.Tabs == ItemStationTabs.None)
			return false;
		if (request.Offers(ItemStationTabs.Create))
			request.Creation = new ItemCreationSession(this, request.Kind, request.RecipeTable, request.Character, lab || !request.Offers(ItemStationTabs.Upgrade) || request.Origin == ItemStationOrigin.Terminal);
		if (lab)
			OpenLab = request;
		else
			OpenWorkbench = request;
		if (Trace)
			Log($"[trace] item station: {request}");
		ItemStationRequested?.Invoke(request);
		return true;
	}

	/// <summary>The presentation's notice that a station's screen has closed: its creation session
	/// is closed, and the station stops being open.</summary>
	public void CloseItemStation(ItemStationRequest request)
	{
		request.Creation?.Close();
		// ReferenceEquals is used so that closing a stale request can't clear a different station
		// that has been opened since.
		if (ReferenceEquals(OpenLab, request))
			OpenLab = null;
		if (ReferenceEquals(OpenWorkbench, request))
			OpenWorkbench = null;
	}

	/// <summary>Answers a station terminal's conversation directly when station terminals are
	/// skipped: the action replies of the first passing entry run their scripts, and the station
	/// they asked for is opened with all the tabs they asked for.</summary>
	internal bool TrySkipStationTerminal(GameObject owner, DialogFile dialog, string resRef, CreatureObject pc)
	{
		if (!SkipStationTerminals || !IsTsl || ItemStationTerminals.Identify(owner, resRef, dialog) is not { } kind)
			return false;
		var entry = FirstPassingEntry(owner, dialog, dialog.Starting);
		if (entry == null)
			return false;
		var terminals = new List<DialogNode>();
		foreach (var link in entry.Links)
			if (link.Index < dialog.Replies.Count && LinkPasses(owner, link) && ItemStationTerminals.IsAction(dialog.Replies[link.Index]))
				terminals.Add(dialog.Replies[link.Index]);
		if (terminals.Count == 0)
			return false;
		Log($"[station] terminal '{resRef}' of {owner} skipped (Pelbenia's interface): {string.Join(", ", terminals.Select(a => $"R{a.Index}"))}");
		// the conversation ends stealth unless the campaign keeps it
		if (Campaign.KeepStealthInDialog == 0)
		{
			if (owner is CreatureObject creature)
				EndStealth(creature, loud: true);
			EndStealth(pc, loud: true);
		}
		var asks = new List<ItemStationRequest>();
		// While this list is set, the station scripts' Show...Screen calls add their requests to
		// it instead of opening a station. It is cleared in finally, so a failing script can't
		// leave later calls captured.
		_stationCapture = asks;
		try
		{
			foreach (var terminal in terminals)
			{
				// both of a reply's scripts
				foreach (var script in new[] { terminal.Script, terminal.Script2 })
					if (script.IsSet)
						RunScript(script.ResRef, owner.Id, new EventContext { ScriptParameters = script.Parameters, ScriptStringParameter = script.StringParameter });
			}
		}
		finally
		{
			_stationCapture = null;
		}
		// The dialog state is cleared before the station opens, since the conversation is never
		// shown.
		SetDialogState(false);
		// Only requests of the kind the terminal was identified as are used; requests of other
		// kinds are dropped.
		var wanted = asks.Where(r => r.Kind == kind).ToList();
		if (wanted.Count == 0)
		{
			Log($"[station] terminal '{resRef}': its scripts asked for no {kind} screen");
			// This still returns true, because the conversation has already been taken over and
			// its scripts have already run.
			return true;
		}
		// all the tabs asked for, on the request that offers creation if any
		var tabs = wanted.Aggregate(ItemStationTabs.None, (t, r) => t | r.Tabs);
		var fallback = wanted.FirstOrDefault(r => r.Offers(ItemStationTabs.Create)) ?? wanted[0];
		OpenItemStation(new ItemStationRequest(kind, tabs, fallback.RecipeTable, fallback.Character, null, ItemStationOrigin.Terminal, resRef.ToLowerInvariant(), owner));
		return true;
	}

	/// <summary>The entry of the first link among the given that passes its conditional.</summary>
	DialogNode? FirstPassingEntry(GameObject owner, DialogFile dialog, IEnumerable<DialogLink> links)
	{
		foreach (var link in links)
			if (link.Index < dialog.Entries.Count && LinkPasses(owner, link))
				return dialog.Entries[link.Index];
		return null;
	}

	/// <summary>Whether a conversation link passes its conditional scripts, if any (a script
	/// passes when it returns a non-zero integer).</summary>
	bool LinkPasses(GameObject owner, DialogLink link) => link.Passes((condition, not) => ConditionPasses(owner, condition, not));

	bool ConditionPasses(GameObject owner, DialogScript condition, bool not)
	{
		if (!condition.IsSet)
			return true;
		var value = RunScript(condition.ResRef, owner.Id, new EventContext { ScriptParameters = condition.Parameters, ScriptStringParameter = condition.StringParameter });
		// A condition passes only on a non-zero int result; any other type, including no value,
		// fails. The not flag inverts the result.
		bool ok = value is { Type: NwType.Int, Int: not 0 };
		return not ? !ok : ok;
	}

	/// <summary>Raised when a projectile is launched, for the presentation to show it.</summary>
	public event Action<ProjectileLaunched>? ProjectileLaunched;

	// -------- intents from control --------

	/// <summary>Uses a spell, feat or skill talent on a creature.</summary>
	public void UseTalentOnObject(CreatureObject user, Talent talent, GameObject target)
	{
		// Only creature targets and commandable users are handled; anything else is ignored.
		if (target is not CreatureObject || !user.Commandable)
			return;
		switch (talent.Type)
		{
			case TalentType.Spell:
				UseSpellTalent(user, talent, target, target.Position, clearFirst: false);
				break;
			case TalentType.Feat:
				// Feats with no id, or feats the mod dispatcher doesn't handle, become an attack.
				// An id of 0 or below is passed as -1.
				if (talent.Id <= 0 || !ModTargetFeats.Dispatch(this, user, target, talent.Id, 1))
					RequestAttack(user, target, new ScheduledAttack(target, FeatId: talent.Id > 0 ? talent.Id : -1));
				break;
			case TalentType.Skill:
				LogOnce("ActionUseTalentOnObject: skill talents (UseSkill) aren't implemented");
				break;
		}
	}

	public void UseTalentAtLocation(CreatureObject user, Talent talent, Vector3 point)
	{
		// only spells are used at a location
		if (!user.Commandable || talent.Type != TalentType.Spell)
			return;
		UseSpellTalent(user, talent, null, point, clearFirst: true);
	}

	void UseSpellTalent(CreatureObject user, Talent talent, GameObject? target, Vector3 point, bool clearFirst)
	{
		var item = Get<ItemObject>(talent.Item);
		// the talent's own item and property when it has them; otherwise an item carrying the spell
		(ItemObject Item, int Index)? source = item != null && talent.PropertyIndex >= 0
			? (item, talent.PropertyIndex)
			: ItemSpells.FindItemWithSpell(this, user, talent.Id);
		if (source is not { } found)
		{
			// no carried item casts it: the spell itself
			AddCastSpellActions(user, new SpellCast(talent.Id, talent.ClassSlot == byte.MaxValue ? 0 : talent.ClassSlot, target, point, MetaType: 0, Target: target != null, CasterLevel: talent.CasterLevel));
		}
		else
		{
			if (clearFirst)
				ClearAllActions(user);
			UseItem(user, found.Item, found.Index, target, point);
		}
	}

	/// <summary>ActionUseItem: schedules a usable item property. Returns 1 when something was
	/// scheduled, 0 otherwise.</summary>
	public int UseItem(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target, Vector3 point)
	{
		if (item.Destroyed || propertyIndex < 0 || propertyIndex >= item.Properties.Count)
			return 0;
		var property = item.Properties[propertyIndex];
		// Property 46 queues a mine instead of a combat-round use.
		if (property.Property == 46)
		{
			bool queued = QueueSetMine(user, item, propertyIndex, target, point);
			ForfeitOnItemUse(user, item, true);
			return queued ? 1 : 0;
		}
		// Only usable spell properties with UpgradeType 255 are scheduled; everything else returns
		// 0.
		if (property.Property != 10 || !property.Useable || property.UpgradeType != 255)
		{
			ForfeitOnItemUse(user, item, true);
			return 0;
		}
		// The first target is kept; a later use doesn't overwrite an attempted spell target that
		// is already set.
		if (target != null && user.AttemptedSpellTarget == null)
			user.AttemptedSpellTarget = target;
		// At most 4 uses are scheduled; a fifth is dropped but the call still returns 1.
		if (user.ScheduledAttacks.Count < 4)
			user.ScheduledAttacks.Add(new ScheduledAttack(target ?? user, Item: new ItemUse(item, propertyIndex, property.Subtype, target, point)));
		else if (Trace)
			Log($"[trace] {user}: item use dropped, 4 actions already scheduled");
		// Out of combat, the leader's pending actions are cleared so the use isn't queued behind
		// them.
		if (ReferenceEquals(user, Leader) && !user.InCombat && user.Actions.Count > 0)
			ClearAllActions(user);
		// a combat round services the scheduled use
		if (!user.Actions.Any(a => a is CombatRoundAction))
			user.Actions.AddLast(new CombatRoundAction());
		if (Trace)
			Log($"[trace] {user}: item use scheduled: {item.TemplateResRef} spell {property.Subtype} at {Describe(target?.Id ?? 0x7F000000u)} ({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00})");
		ForfeitOnItemUse(user, item, true);
		return 1;
	}

	/// <summary>Combat mode on, then the item use. Returns UseItem's answer (0 or 1).</summary>
	public int OrderItemUse(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target)
	{
		EnterCombatMode(user);
		return SendItemUse(user, item, propertyIndex, target);
	}

	/// <summary>Clears the user's actions when it isn't in combat, then uses the item; an unusable
	/// property tells its user so.</summary>
	public int SendItemUse(CreatureObject user, ItemObject item, int propertyIndex, GameObject? target)
	{
		if (!user.InCombat)
			ClearActionsForCommand(user);
		// A self-target or no target uses the user's own position; otherwise the target's position is read.
		int result = target == user
			? UseItem(user, item, propertyIndex, user, user.Position)
			: UseItem(user, item, propertyIndex, target, target?.Position ?? user.Position);
		if (result == 0)
			CannotUseItemFeedback(user);
		return result;
	}

	/// <summary>ActionClearAllActions, unless the creature holds a conversation's busy action.</summary>
	public void ClearActionsForCommand(CreatureObject creature)
	{
		// A creature holding a conversation's busy action keeps its actions.
		if (!Pelbenia.Core.World.Conversation.HoldsBusyAction(creature))
			ClearAllActions(creature);
	}

	/// <summary>
	/// The use is copied with a new spell row only when the launcher gives a different row;
	/// otherwise the same use is returned.
	/// </summary>
	ItemUse WithLauncherRow(CreatureObject user, ItemUse use) => ItemSpells.RemapForLauncher(this, user, use.Spell) is int row && row != use.Spell ? use with { Spell = row } : use;

	void CannotUseItemFeedback(CreatureObject user) => SendFeedback(user, Data.Tlk.GetString(CannotUseItemStrRef)!, false);

}
