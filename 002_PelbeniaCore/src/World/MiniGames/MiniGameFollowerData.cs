using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// A follower of the ARE MiniGame struct, an enemy or (through <see cref="MiniGamePlayerData"/>) the player: the track
/// it rides, its models and gun banks, its hit points, sounds and scripts.
/// </summary>
public class MiniGameFollowerData
{
    /// <summary>The layout track it rides.</summary>
    public string Track { get; private protected set; } = "";
    /// <summary>Its models, in list order, each with whether it turns with the hook.</summary>
    public IReadOnlyList<(string Model, bool Rotating)> Models { get; private protected set; } = [];
    public IReadOnlyList<MiniGameGunBankData> GunBanks { get; private protected set; } = [];
    public float SphereRadius { get; private protected set; }
    public int HitPoints { get; private protected set; }
    public int MaxHitPoints { get; private protected set; }
    public int NumLoops { get; private protected set; }
    public int BumpDamage { get; private protected set; }
    public float InvincePeriod { get; private protected set; }
    public string EngineSound { get; private protected set; } = "";
    public string DeathSound { get; private protected set; } = "";
    /// <summary>An enemy that only triggers (an accelerator pad) rather than being fought.</summary>
    public bool Trigger { get; private protected set; }
    /// <summary>The script of each situation, indexed by <see cref="MiniGameScript"/>.</summary>
    public string[] Scripts { get; private protected set; } = ReadScripts(null);
    /// <summary>Its struct's list index when read from a list with takeListIndex, else -1.</summary>
    public int ListIndex { get; private protected set; } = -1;

    /// <summary>Reads an enemy entry (or the player's common fields).</summary>
    public static MiniGameFollowerData Read(GffStruct follower, bool takeListIndex = false)
    {
        var data = new MiniGameFollowerData();
        data.ReadFollower(follower, takeListIndex);
        return data;
    }

    private protected void ReadFollower(GffStruct follower, bool takeListIndex)
    {
        Track = follower.GetString("TrackName");
        var models = new List<(string, bool)>();
        foreach (GffStruct model in follower.GetList("Models"))
        {
            models.Add((model.GetString("Model"), model.GetBool("RotatingModel")));
        }
        Models = models;
        var banks = new List<MiniGameGunBankData>();
        foreach (GffStruct bank in follower.GetList("Gun_Banks"))
        {
            banks.Add(MiniGameGunBankData.Read(bank));
        }
        GunBanks = banks;
        SphereRadius = follower.GetFloat("Sphere_Radius");
        HitPoints = follower.GetInt("Hit_Points");
        MaxHitPoints = follower.GetInt("Max_HPs");
        NumLoops = follower.GetInt("Num_Loops");
        BumpDamage = follower.GetInt("Bump_Damage");
        InvincePeriod = follower.GetFloat("Invince_Period");
        GffStruct? sounds = follower.GetStruct("Sounds");
        EngineSound = sounds?.GetString("Engine") ?? "";
        DeathSound = sounds?.GetString("Death") ?? "";
        Trigger = follower.GetBool("Trigger");
        Scripts = ReadScripts(follower.GetStruct("Scripts"));
        ListIndex = takeListIndex ? (int)follower.StructType : -1;
    }

    /// <summary>
    /// A Scripts struct as one script per <see cref="MiniGameScript"/>, each field labelled with the situation's name;
    /// a missing struct or field leaves that situation empty.
    /// </summary>
    public static string[] ReadScripts(GffStruct? scripts)
    {
        MiniGameScript[] situations = Enum.GetValues<MiniGameScript>();
        var result = new string[situations.Length];
        foreach (MiniGameScript situation in situations)
        {
            result[(int)situation] = scripts?.GetString(situation.ToString()) ?? "";
        }
        return result;
    }
}
