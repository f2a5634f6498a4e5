namespace Pelbenia.Core.World;

/// <summary>
/// Where a soundset row can be filled from.  soundset.2da is dynamic (DataTables.cpp's chain to the server
/// entry), and both client-side readers of it key on the row's leading byte the same way.
/// </summary>
public enum SoundSetSource
{
    /// <summary>A streamed client soundset fills all 28 columns.</summary>
    Client = 0,

    /// <summary>Nineteen columns, result and failure.</summary>
    Server = 1,
}
