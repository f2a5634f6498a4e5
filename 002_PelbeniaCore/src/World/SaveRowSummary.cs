using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>Splits a save row's summary into the two lines the picker shows.</summary>
public static class SaveRowSummary
{
    /// <summary>
    /// Padding both sides of the dot keeps the joined parts apart in the second line.
    /// </summary>
    public const string Separator = "  ·  ";

    /// <summary>(line1, line2): the row's heading, then the rest joined with <see cref="Separator"/>.
    /// <paramref name="tlk"/> resolves strings the same way <see cref="SaveList.Summary"/> does.</summary>
    public static (string Line1, string Line2) Lines(SaveEntry entry, Func<int, string> tlk, SaveStrings strings)
    {
        if (entry.IsNewSlot)
        {
            // A new-slot row is one heading line with an empty second line.
            return (tlk(SaveList.NewSlotStrRef), "");
        }
        var text = SaveList.RowBody(entry, tlk, strings);
        var split = text.IndexOf('\n');
        var first = split >= 0 ? text[..split] : text;
        var marker = SaveList.Marker(entry);
        string head, rest;
        // Slots 0 and 1 get a fixed heading from the talk table; slot 0 takes the configured
        // quick-save string.
        if (entry.Slot is 0 or 1)
        {
            head = tlk(entry.Slot == 0 ? strings.QuickSave : SaveList.AutoSaveStrRef) + marker;
            if (strings.TimeInRow)
            {
                // the time is already in the row's text - drop the heading from it
                rest = first.StartsWith(head, StringComparison.Ordinal) ? first[head.Length..].TrimStart(' ', '-') : first;
            }
            else
            {
                // When the row text carries no time, the second line starts with the save time.
                rest = SaveList.TimeText(entry, tlk, strings);
            }
        }
        else
        {
            // Other slots put the text after the first newline, if any, into the heading; with no
            // second line the first line becomes the heading and the rest starts empty.
            var targetName = split >= 0 ? text[(split + 1)..] : "";
            head = targetName.Length > 0 ? targetName + marker : first;
            // The marker is moved off the first line so it appears only once, after the heading.
            rest = targetName.Length > 0 ? (marker.Length > 0 ? first.Replace(marker, "", StringComparison.Ordinal) : first) : "";
            if (!strings.TimeInRow)
            {
                var time = SaveList.TimeText(entry, tlk, strings);
                rest = rest.Length > 0 ? rest + Separator + time : time;
            }
        }
        // A corrupt save shows no area name even when one is stored.
        if (!entry.Corrupt && entry.AreaName.Length > 0)
        {
            rest = rest.Length > 0 ? rest + Separator + entry.AreaName : entry.AreaName;
        }
        // The modded prefix goes on the heading alone, after marker placement, so the StartsWith
        // test above never sees it.
        return (SaveList.ModdedPrefix(entry) + head, rest);
    }

    /// <summary>When the save was made - savenfo.res's write time, else the folder's own; null when
    /// there is no folder or it cannot be read.</summary>
    public static DateTime? SavedAt(SaveEntry entry)
    {
        if (entry.Folder is not { } folder)
        {
            return null;
        }
        try
        {
            var manifest = PathUtil.FileIn(folder, "savenfo.res");
            // The folder's write time is the fallback only when savenfo.res is missing; it is
            // local time, unlike SaveStamp's UTC.
            return File.Exists(manifest) ? File.GetLastWriteTime(manifest)
                : Directory.Exists(folder) ? Directory.GetLastWriteTime(folder) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The save's date and time in the culture's general short format.</summary>
    public static string DateText(DateTime when, System.Globalization.CultureInfo culture)
        => when.ToString("g", culture);
}
