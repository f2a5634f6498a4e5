/*
 * Turns layout text into lists of rooms, track points, obstacle points and door hooks. The text is
 * cut into lines of whitespace-separated tokens, and reading starts after a beginlayout line. Up
 * to four sections follow, each opened by a line whose second token is an integer count. Sections
 * are assigned by their position, not by their keyword: the first fills Rooms, then Tracks,
 * Obstacles and DoorHooks, while the keywords are kept in SectionKeywords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Layout;

public sealed class LytFile
{
    public static LytFile Parse(byte[] data) => Parse(KotorEncoding.Default.GetString(data));

    public static LytFile Parse(string text)
    {
        var result = new LytFile();
        // Dropping carriage returns and empty lines means index counts only lines with tokens, so
        // blank lines never use up an entry slot.
        var tokens = text.Replace("\r", "").Split('\n')
                         .Select(l => l.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
                         .Where(t => t.Length != 0)
                         .ToList();

        int index = tokens.FindIndex(t => t[0].Equals("beginlayout", StringComparison.OrdinalIgnoreCase));
        // Without a beginlayout line, reading starts at the first token line.
        index = index < 0 ? 0 : index + 1;

        for (int block = 0; block < 4 && index < tokens.Count; block++)
        {
            // Each section is "<keyword> <count>" followed by that many entries.
            int count = -1;
            for (; index < tokens.Count; index++)
            {
                var t = tokens[index];
                // A donelayout line ends parsing even during a header search, returning the
                // sections read so far.
                if (t[0].Equals("donelayout", StringComparison.OrdinalIgnoreCase)) return result;
                if (t.Length >= 2 && int.TryParse(t[1], out count)) break;
            }
            if (index >= tokens.Count) break;

            result.SectionKeywords.Add(tokens[index][0]);
            index++;

            for (int i = 0; i < count && index < tokens.Count; i++, index++)
            {
                var t = tokens[index];
                switch (block)
                {
                    case 0:
                        // A **** model line is skipped but still counts toward the section's
                        // total.
                        if (t.Length >= 4 && t[0] != "****") result.Rooms.Add(new LytRoom(t[0], Vec3(t, 1)));
                        break;
                    case 1:
                        if (t.Length >= 4) result.Tracks.Add(new LytPoint(t[0], Vec3(t, 1)));
                        break;
                    case 2:
                        if (t.Length >= 4) result.Obstacles.Add(new LytPoint(t[0], Vec3(t, 1)));
                        break;
                    case 3:
                        if (t.Length >= 10)
                            result.DoorHooks.Add(new LytDoorHook(t[1], t[0], Vec3(t, 3),
                                new Quaternion(F(t[7]), F(t[8]), F(t[9]), F(t[6]))));
                        break;
                }
            }
        }
        return result;
    }

    private static Vector3 Vec3(string[] t, int start) => new(F(t[start]), F(t[start + 1]), F(t[start + 2]));
    /// <summary>
    /// Invariant culture makes a period the decimal mark on any locale; a malformed number throws
    /// FormatException.
    /// </summary>
    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    public List<LytRoom> Rooms { get; } = [];
    public List<LytPoint> Tracks { get; } = [];
    public List<LytPoint> Obstacles { get; } = [];
    public List<LytDoorHook> DoorHooks { get; } = [];
    public List<string> SectionKeywords { get; } = [];
}

public sealed record LytRoom(string Model, Vector3 Position);
public sealed record LytPoint(string Name, Vector3 Position);
public sealed record LytDoorHook(string Name, string Room, Vector3 Position, Quaternion Orientation);
