/*
 * Declares the three statuses a path step can carry: start, continue and stop.
 */
namespace Pelbenia.Core.World;

/// <summary>
/// With no values set, these are 0, 1 and 2 in order.
/// </summary>
public enum PathStepStatus { Start, Continue, Stop }
