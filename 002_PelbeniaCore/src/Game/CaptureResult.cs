/*
 * Outcome of a capture: ignored, cancelled or assigned.
 */
namespace Pelbenia.Core.Game;

public enum CaptureResult
{
    Ignored,
    Cancelled,
    Assigned
}
