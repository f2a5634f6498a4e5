namespace Pelbenia.Core.Scripting;

/// <summary>
/// The engine types that cross the VM boundary.
/// </summary>
public enum NwType
{
    /// <summary>
    /// The values are not in order; Object is 6, not 2, and each must stay as set.
    /// </summary>
    Void = 0,
    /// <summary>OBJECT_ID.</summary>
    Object = 6,
    Int = 3,
    Float = 4,
    String = 5,
    Vector = 9,
    Effect = 16,
    Event = 17,
    Location = 18,
    Talent = 19,
    /// <summary>Occupies no stack slot.</summary>
    Action = -1
}
