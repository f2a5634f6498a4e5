using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// One entry of a follower's Gun_Banks list: the gun's model, the node it is fitted to, and the bullet it fires.
/// </summary>
public sealed class MiniGameGunBankData
{
    /// <summary>The bank's number; the gun sits on the follower's node named gunbank plus this number.</summary>
    public int BankId { get; init; }
    public string GunModel { get; init; } = "";
    public string FireSound { get; init; } = "";
    public string BulletModel { get; init; } = "";
    public string CollisionSound { get; init; } = "";
    public int Damage { get; init; }
    /// <summary>Seconds between shots.</summary>
    public float RateOfFire { get; init; }
    public float Lifespan { get; init; }
    public float Speed { get; init; }
    /// <summary>The <see cref="MiniGameKind"/> its bullets can hurt.</summary>
    public int TargetType { get; init; }
    public float HorizSpread { get; init; }
    public float VertSpread { get; init; }
    public float SensingRadius { get; init; }
    public float Inaccuracy { get; init; }

    /// <summary>Reads one Gun_Banks entry; a missing Bullet struct leaves the bullet's fields at zero.</summary>
    public static MiniGameGunBankData Read(GffStruct bank)
    {
        GffStruct bullet = bank.GetStruct("Bullet") ?? new GffStruct();
        return new MiniGameGunBankData
        {
            BankId = bank.GetInt("BankID"),
            GunModel = bank.GetString("Gun_Model"),
            FireSound = bank.GetString("Fire_Sound"),
            BulletModel = bullet.GetString("Bullet_Model"),
            CollisionSound = bullet.GetString("Collision_Sound"),
            Damage = bullet.GetInt("Damage"),
            RateOfFire = bullet.GetFloat("Rate_Of_Fire"),
            Lifespan = bullet.GetFloat("Lifespan"),
            Speed = bullet.GetFloat("Speed"),
            TargetType = bullet.GetInt("Target_Type"),
            HorizSpread = bank.GetFloat("Horiz_Spread"),
            VertSpread = bank.GetFloat("Vert_Spread"),
            SensingRadius = bank.GetFloat("Sensing_Radius"),
            Inaccuracy = bank.GetFloat("Inaccuracy"),
        };
    }
}
