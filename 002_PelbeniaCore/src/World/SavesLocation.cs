namespace Pelbenia.Core.World;

/// <summary>
/// The save list's two columns.  Pelbenia is the four-slot bundle directory editable in place; Original is the
/// client's save_locations just swapped for it, its autosaves skipped on open.
/// </summary>
public enum SavesLocation
{
    /// <summary>
    /// Pelbenia is zero, so the editable column is the default.
    /// </summary>
    Pelbenia,
    Original,
}
