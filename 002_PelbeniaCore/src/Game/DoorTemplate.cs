using System.Text;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Game;

/// <summary>
/// A door's template file (.UTD), read into an immutable snapshot. The fields below are
/// the ones the door load consumes; the UTD's cosmetic and transition fields are not read.
/// </summary>
/// <param name="Name">LocName, the label the interaction prompt shows.</param>
/// <param name="Locked">Locked.</param>
/// <param name="KeyRequired">KeyRequired.</param>
/// <param name="KeyName">KeyName.</param>
/// <param name="Static">Static.</param>
/// <param name="Plot">Static, or Invulnerable, which falls back to Plot when the template omits it.</param>
/// <param name="OnOpen">OnOpen.</param>
/// <param name="OnClick">OnClick.</param>
/// <param name="OnFailToOpen">OnFailToOpen.</param>
/// <param name="Conversation">Conversation.</param>
/// <param name="OpenLockDC">OpenLockDC.</param>
/// <param name="AutoRemoveKey">AutoRemoveKey.</param>
/// <param name="Appearance">Appearance.</param>
/// <param name="GenericType">GenericType.</param>
/// <param name="CloseLockDC">CloseLockDC; defaults to 0 when absent.</param>
public sealed record DoorTemplate(
    string Name,
    bool Locked,
    bool KeyRequired,
    string KeyName,
    bool Static,
    bool Plot,
    string OnOpen,
    string OnClick,
    string OnFailToOpen,
    string Conversation,
    int OpenLockDC = 0,
    bool AutoRemoveKey = false,
    int Appearance = 0,
    int GenericType = 0,
    int CloseLockDC = 0)
{
    /// <summary>
    /// Reads the template's fields from a UTD structure, resolving the name through the talk table.
    /// </summary>
    public static DoorTemplate Read(GffStruct utd, GameData data) => new(
        utd.GetLocString("LocName")?.Resolve(data.Tlk) ?? "",
        utd.GetBool("Locked"),
        utd.GetBool("KeyRequired"),
        utd.GetString("KeyName"),
        utd.GetBool("Static"),
        utd.GetBool("Static") || utd.GetBool("Invulnerable", utd.GetBool("Plot")),
        utd.GetString("OnOpen"),
        utd.GetString("OnClick"),
        utd.GetString("OnFailToOpen"),
        utd.GetString("Conversation"),
        utd.GetInt("OpenLockDC"),
        utd.GetBool("AutoRemoveKey"),
        utd.GetInt("Appearance"),
        utd.GetInt("GenericType"),
        utd.GetInt("CloseLockDC"));

    /// <summary>
    /// The door's starting open state: an OpenState of 1 or 2 is kept; any other value
    /// starts it closed at zero.
    /// </summary>
    public static int InitialOpenState(GffStruct source)
    {
        // Any OpenState other than 1 or 2, including a missing field read as zero, a negative or a
        // larger value, collapses to closed, so the door never starts in a state the game does not
        // define.
        var open = source.GetInt("OpenState");
        // For example, 2 stays 2, while 3 or -1 both come back as 0.
        return open is 1 or 2 ? open : 0;
    }
}
