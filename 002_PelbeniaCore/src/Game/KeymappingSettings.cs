using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Game;

/// <summary>
/// The input bindings of the Keymapping section, read and written raw,
/// without defaults.
/// </summary>
public sealed class KeymappingSettings(GameOptions o)
{
    /// <summary>One mapping's key id masked to 0-255, or <c>null</c> when the key is absent.</summary>
    public int? Get(int inputEvent, char? axis = null)
    {
        int? value = o.Ini.GetInt("Keymapping",
            OptionsSchema.KeymappingKey(inputEvent, axis));
        // Only the low byte is returned, so a stored 0x1_41 reads as 0x41; Set still stores the
        // full value.
        return value is { } v ? (v & 0xff) : null;
    }

    /// <summary>A raw staging write, without saving.</summary>
    public void Set(int inputEvent, char? axis, int keyId) =>
        o.Ini.Set("Keymapping", OptionsSchema.KeymappingKey(inputEvent, axis), keyId);

    /// <summary>Sets the bindings and saves at once; false when saving fails with an I/O or access error.</summary>
    public bool Write(IEnumerable<(int Id, char? Axis, int KeyId)> keys)
    {
        // The bindings are staged first and then saved in a single Save.
        foreach ((int id, char? axis, int keyId) in keys)
            Set(id, axis, keyId);
        try
        {
            o.Save();
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The single-binding convenience of <see cref="Write(IEnumerable{ValueTuple{int, char?, int}})"/>.</summary>
    public bool Write(int inputEvent, char? axis, int keyId) => Write([(inputEvent, axis, keyId)]);
}
