namespace Pelbenia.Core.World;

/// <summary>What the arrow pad is built from: the target, its default actions and boxes, and the self boxes.</summary>
public interface IHudPadSource
{
    bool HasTarget { get; }
    object? TargetObject { get; }
    HudTargetKind TargetKind { get; }
    LockedOpen TargetLockedOpen { get; }
    int DefaultCount { get; }
    DefaultActionKind DefaultKind(int index);
    /// <summary>
    /// Target boxes 0, 1 and 2 are read here. Self boxes 0 to 5 are read.
    /// </summary>
    int TargetCount(int box);
    HudTargetRole TargetRole(int box, int index);
    /// <summary>
    /// Keys are compared with Equals against remembered keys, so the same choice must return an
    /// equal key on every rebuild.
    /// </summary>
    object TargetKey(int box, int index);
    int SelfCount(int box);
    object SelfKey(int box, int index);
    bool StealthShown { get; }

    /// <summary>
    /// These default to false, so a source turns each feature on only by overriding it.
    /// </summary>
    bool TargetSecurityHopeless => false;
    bool SwitchWeaponsShown => false;
    /// <summary>Whether the form column is built.</summary>
    bool FormColumnShown => false;
    /// <summary>Whether the behaviour column is built.</summary>
    bool BehaviourColumnShown => false;
}
