using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>A trigger volume: an area transition, trap, or scripted event area.</summary>
public sealed class TriggerObject : GameObject
{
    /// <summary>
    /// Values for DeleteStyle.
    /// </summary>
    public const byte DeleteExplode = 1;
    public const byte DeleteDeactivate = 2;

    public TriggerObject(uint id, string tag) : base(id, ObjectKind.Trigger, tag)
    {
    }

    /// <summary>The area the transition leads to.</summary>
    public string TransitionDestination { get; init; } = "";

    /// <summary>The volume's area.</summary>
    public TriggerArea? Area { get; init; }

    /// <summary>The volume's position as the client places it; the object's position when there is no area.</summary>
    public override Vector3 ClientPosition
    {
        // Computed once and cached; later changes to Position or Area are not reflected.
        get => _clientPosition ??= Area?.ClientPosition() ?? Position;
    }

    /// <summary>The object's position.</summary>
    public Vector3 ModelPosition => Position;

    private Vector3? _clientPosition;

    /// <summary>The native type: 1 area transition, 2 trap.</summary>
    public int Type { get; init; }

    public bool IsAreaTransition => Type == 1;

    /// <summary>True for a trap: the native type, or a volume flagged by <see cref="SetTrapFlag"/>.</summary>
    public bool IsTrap => Type == 2 || _trapFlag;

    private bool _trapFlag;

    /// <summary>Marks the volume a trap even though the record says otherwise.</summary>
    public void SetTrapFlag() => _trapFlag = true;

    /// <summary>
    /// 255 means no trap type is set.
    /// </summary>
    public int TrapType { get; set; } = 255;
    public bool TrapOneShot { get; set; } = true;
    public bool TrapDetectable { get; set; }
    public bool TrapDisarmable { get; set; }
    public uint CreatorId { get; set; } = GameWorld.Invalid;
    public uint LastDisarmed { get; set; } = GameWorld.Invalid;
    public string KeyName { get; set; } = "";
    public bool AutoRemoveKey { get; set; }
    public int Faction { get; set; }
    public bool SetByPlayerParty { get; set; }
    public int OwnerDemolitions { get; set; }
    public int DetectDC { get; set; }
    public int DisarmDC { get; set; }
    /// <summary>The creatures that detected the trap.</summary>
    public HashSet<uint> DetectedBy { get; } = new();
    public bool Flagged { get; set; }

    /// <summary>True when the trap is flagged or known to the player.</summary>
    public bool TrapShown
    {
        // Both false when there is no world or no player.
        get => World is { } world && world.Player is { } player &&
               (Flagged || world.TrapKnownTo(this, player));
    }

    public bool TrapHostileToPlayer
    {
        get => World is { } world && world.Player is { } player && world.TrapHostileTo(this, player);
    }

    /// <summary>
    /// How the trap is removed: <see cref="DeleteExplode"/> or <see cref="DeleteDeactivate"/>.
    /// </summary>
    public byte DeleteStyle { get; set; }

    /// <summary>
    /// Falls back to the v_mnfrag model when there is no world or the traps 2DA gives an empty
    /// name.
    /// </summary>
    public string TrapModel => World?.Data.Get2DA("traps").GetString(TrapType, "model") is { Length: > 0 } name
        ? name
        : "v_mnfrag";
}
