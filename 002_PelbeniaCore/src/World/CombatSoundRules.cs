using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>
/// The 2DA rows and columns the combat sounds and visuals of clips key on — each a pure
/// function of the loaded tables and the creature: the swing and hit rows, the impact material
/// of a target, the parry clip, the body-fall column of a floor material, the surface under a
/// point and the death visual. Kin to <see cref="ObjectSoundRules"/>.
/// </summary>
public static class CombatSoundRules
{
	/// <summary>
	/// The height of the melee effect impact — the <c>1.50</c> literal
	/// <c>swvc_play_hit_sound</c> passes above the target, not the target's own height.
	/// </summary>
	public const float MeleeSoundHeight = 1.5f;

	/// <summary><c>nType</c> of the force-shield effect — an impact over it strikes nothing.</summary>
	public const int ForceShieldEffect = 107;

	/// <summary>The downward reach of a footstep's floor query, from the creature's feet.</summary>
	public const float FloorSearch = 1f;

	/// <summary>A weapon's <c>weaponmattype</c>, <c>0</c> when unarmed or unset.</summary>
	public static int WeaponMaterial(GameWorld world, ItemObject? item) =>
		item?.BaseInt(world.Data, "weaponmattype") ?? 0;

	/// <summary>
	/// The <c>appearancesndset</c> row key of a swing: the off-hand weapon's material when it is a
	/// lightsaber, otherwise the main weapon's.
	/// </summary>
	public static int SwingRow(GameWorld world, CreatureObject creature)
	{
		// Only a lightsaber in the off hand overrides, so an off-hand blaster or vibroblade still
		// swings with the main weapon's material.
		var saber = CombatRules.Weapon(creature, true);
		return WeaponMaterial(world, saber is not null && CombatRules.IsLightsaber(saber)
			? saber
			: CombatRules.Weapon(creature));
	}

	/// <summary>
	/// The columns a swing-class sound reference chooses among — one drawn at random per
	/// playback; an empty field among them is a play that finds nothing
	/// (<c>swvc_play_hit_sound</c>).
	/// </summary>
	public static string[]? SwingColumns(string name) =>
		AnimationEventNames.Is(name, "swingshort") ? SwingShortColumns
		: AnimationEventNames.Is(name, "swinglong") ? SwingLongColumns
		: AnimationEventNames.Is(name, "swingtwirl") ? SwingTwirlColumns
		: AnimationEventNames.Is(name, "clash") ? ClashColumns
		: AnimationEventNames.Is(name, "hitparry") ? ParryColumns
		: null;

	/// <summary>The appearance's sound set — the impact matrices' key; also the footstep table's home.</summary>
	public static int? SoundAppearance(GameWorld world, CreatureObject creature) =>
		world.Data.Get2DA("appearance").GetInt(creature.AppearanceType, "soundapptype");

	/// <summary>
	/// The <c>appearancesndset</c> row key of a strike an attack of this weapon-hand result lands:
	/// the sound set's own non-zero <c>weapon</c> and, failing that, the <c>weaponmattype</c> of the
	/// weapon in the attacking hand — the main weapon for on-hand and ranged attacks, the off-hand
	/// weapon for off-hand attacks (<c>__GetWeaponSoundEffectsRow</c>).
	/// </summary>
	public static int HitRow(GameWorld world, CreatureObject attacker,
		int weaponAttackType)
	{
		// A sound set's own non-zero weapon row outranks any held weapon, so the hand and weapon
		// class are read only when it has none.
		var appearance = SoundAppearance(world, attacker);
		if (appearance is { } sndApp
			&& world.Data.Get2DA("appearancesndset").GetInt(sndApp, "weapon") is { } weapon
			&& weapon != 0)
		{
			return weapon;
		}

		// Weapon class 3 takes the main weapon whatever the attack type; otherwise an unnamed
		// attack type falls through to null and so to material 0.
		var weaponItem = weaponAttackType is ClipAttack.OnHand or ClipAttack.ExtraOnHand
			|| CombatRules.WeaponClass(world, attacker) == 3
			? CombatRules.Weapon(attacker)
			: weaponAttackType == ClipAttack.OffHand ? CombatRules.Weapon(attacker, true)
			: null;
		return WeaponMaterial(world, weaponItem);
	}

	/// <summary>
	/// The impact sound class of a target — <c>forcefield</c> for a force-shielded creature; else
	/// its own <c>appearancesndset.armortype</c>, its chest armour's <c>baseitems.armortype</c>, or
	/// <c>leather</c>; a door's or placeable's sound row <c>armortype</c>
	/// (<c>__GetObjectHitSoundEffectsRow</c>). <c>null</c> for anything else.
	/// </summary>
	public static string? TargetMaterial(GameWorld world, GameObject target)
	{
		// The force shield is checked before any armour, so a shielded creature always answers
		// "forcefield" whatever it wears.
		if (target is CreatureObject creature)
		{
			if (GameWorld.ForceShieldRow(creature) != 0)
			{
				return "forcefield";
			}

			// A null armortype on the sound set falls through to the chest slot, and a chest item
			// without one falls through to leather.
			if (SoundAppearance(world, creature) is { } sndApp
				&& world.Data.Get2DA("appearancesndset").GetString(sndApp, "armortype") is { } armorType)
			{
				return armorType;
			}

			// Equipment slot 1 is read as the chest armour; an empty slot or an unset armortype
			// gives leather, never null.
			return creature.Equipment.GetValueOrDefault(InventorySlots.Body) is { } armor
				&& world.Data.Get2DA("baseitems").GetString(armor.BaseItem,
					"armortype") is { } itemType
				? itemType
				: "leather";
		}

		// a door or placeable answers with its own sound row
		return target is DoorObject or PlaceableObject
			? ObjectSoundRules.Sound(world.Data, ObjectSoundRules.Row(world.Data, target), "armortype")
			: null;
	}

	/// <summary>Whether <c>__ScriptAttack</c> raises a swing's parry clip while it winds up — the creature's animations row's <c>parry</c>.</summary>
	public static bool ShowsParryClip(GameWorld world, CreatureObject creature)
	{
		// A creature with no animation or no animations row never shows the parry clip.
		var row = creature.Animation is { } animation ? CombatRules.AnimationRow(world, animation) : null;
		// Only an exact 1 counts, so 0, other values and an empty field all mean no parry.
		return row is { } model && world.Data.Get2DA("animations").GetInt(model, "parry") == 1;
	}

	/// <summary>
	/// The <c>footsteps</c> 2DA column a body crash reads on a floor material
	/// (<c>Creature::PlayFootstepSound</c>, jump column branch).
	/// </summary>
	public static string? BodyFallColumn(int material) => material switch
	{
		1 or 3 or 14 => "falldirt",
		4 or 5 or 9 or 15 => "fallhard",
		6 or 11 or 12 or 13 => "fallwater",
		10 => "fallmetal",
		_ => null
	};

	/// <summary>
	/// Which walkmesh surface material a point stands on; off the mesh (or before one loads)
	/// the <c>0</c> of <c>CSWSurfaceMgr::GetSurfaceMaterial</c>.
	/// </summary>
	public static int SurfaceMaterialAt(GameWorld world, Vector3 at) =>
		world.Walkmesh is { } mesh
		&& mesh.TryRayDown(new Vector2(at.X, at.Y), at.Z + FloorSearch, at.Z - FloorSearch, out _, out var material)
			? System.Math.Max(material, 0)
			: 0;

	/// <summary>
	/// The death visual a creature spawns at its position (its appearance row's
	/// <c>deathvfx</c> and the <c>deathvfxnode</c> hook, <c>impact</c> when unset) — the model id
	/// and node hook, or <c>null</c> without one.
	/// </summary>
	public static (int ModelId, string Hook)? DeathVisual(GameWorld world, CreatureObject creature)
	{
		// A deathvfx of 0, a negative value or an empty field gives null; an unset deathvfxnode
		// hooks the visual to "impact".
		var appearance = world.Data.Get2DA("appearance");
		return appearance.GetInt(creature.AppearanceType, "deathvfx") is { } modelId and > 0
			? (modelId, appearance.GetString(creature.AppearanceType, "deathvfxnode") ?? "impact")
			: null;
	}

	/// <summary>
	/// The clip names the play draws from stay private, so callers go through SwingColumns.
	/// </summary>
	private static readonly string[] SwingShortColumns = ["swingshort0", "swingshort1", "swingshort2"];
	private static readonly string[] SwingLongColumns = ["swinglong0", "swinglong1", "swinglong2"];
	private static readonly string[] SwingTwirlColumns = ["swingtwirl0", "swingtwirl1", "swingtwirl2"];
	private static readonly string[] ClashColumns = ["clash0", "clash1"];

	/// <summary>The parry swing's redirected-hit clips (<c>swvc_play_deflect_sound</c>).</summary>
	public static readonly string[] ParryColumns = ["parry0", "parry1"];
}
