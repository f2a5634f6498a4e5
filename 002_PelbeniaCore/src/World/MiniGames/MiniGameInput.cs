using System.Numerics;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// One tick's raw input, the seam the calibrated keys-to-actions translation plugs into.  Steer and Vertical are the
/// magnitudes of the held roll keys (signed: positive is the right key, which tu_FGcontroller's mouse handler maps to
/// axis2), MouseDelta is the container's signed mouse delta, and StickSteer / the button flags mirror the asynchronous
/// pad state.  Each reaches the controller through exactly one path per game mode: keyboard or mouse in the container,
/// the asynchronous stick and buttons in the Nar Shaddaa mode, never doubled.
/// </summary>
public struct MiniGameInput
{
    /// <summary>
    /// Steer and Vertical are signed, positive meaning the right key.
    /// </summary>
    public float Steer;
    public float Vertical;
    public bool Fire;
    /// <summary>
    /// MouseDelta is used only in the container mode, and StickSteer only in the stick mode, so
    /// both are never applied together.
    /// </summary>
    public Vector2 MouseDelta;
    public bool Accelerate;
    public bool Brake;
    public float StickSteer;
}
