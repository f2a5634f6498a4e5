/*
 * Bundles a label with an optional integer key and key name as one immutable value.
 */
namespace Pelbenia.Core.Game
{
    /// <summary>
    /// Key defaults to 0 and KeyName to null when left out.
    /// </summary>
    public readonly record struct ControlTooltipParts(string Label, int Key = 0, string KeyName = null);
}
