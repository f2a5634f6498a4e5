namespace Pelbenia.Core.World;

/// <summary>One scripted swing against a target, recorded while a clip plays.</summary>
public sealed record ClipAttack(
	string Clip,
	GameObject Target,
	int Result,
	bool Ranged,
	bool KillingBlow,
	int WeaponAttackType,
	bool SpecialAttack = false)
{
	/// <summary>The attack types <c>Attack</c> records for a swing's weapon hand (<c>nActionType</c>).</summary>
	public const int OnHand = 1;
	/// <summary>
	/// Attack types 3 to 5 are given no name; HitRow treats any unnamed type other than these as
	/// having no weapon.
	/// </summary>
	public const int OffHand = 2;
	public const int ExtraOnHand = 6;
	public const int Unarmed = 7;
}
