using Pelbenia.Core.Formats.Ltr;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Random character names, from the character generator's letter tables.</summary>
/// <remarks>Every name is two generated parts — a first name, then a last name capped at what
/// is left of <see cref="Budget"/> — each drawn against the probability tables in the
/// <c>humanm</c>/<c>humanf</c>/<c>humanl</c> resources, and refused when it matches a
/// <c>namefilter.2da</c> name exactly.</remarks>
public static class RandomNames
{
    /// <summary>The cap on a full name: the two parts share it.</summary>
    public const int Budget = 15;

    /// <summary>How many dead-end letter chains a part may run into before it is given up.</summary>
    public const int MaxFailures = 5;

    /// <summary>A full name of the gender's generator, or empty when a table is missing or no
    /// name could be generated.</summary>
    public static string FullName(GameData data, int gender, Random random)
    {
        // Gender 1 reads the "humanf" table and any other gender "humanm"; last names always come
        // from "humanl".
        var first = Load(data, gender == 1 ? "humanf" : "humanm");
        var last = Load(data, "humanl");
        if (first == null || last == null)
            return "";
        IReadOnlySet<string> filter = NameFilter(data);
        // The first name's minimum length starts between 5 and 9 and falls to 1; for each, cap
        // lengths from it to 9 are tried, leaving the last name Budget less that, e.g. a 6 cap
        // leaves 9.
        for (int length = BasicFunctions.CrtRand(random) % 5 + 5; length >= 1; length--)
        {
            for (int part = length; part <= 9; part++)
            {
                string firstName = Generate(first, random, part, filter);
                string lastName = Generate(last, random, Budget - part, filter);
                // Both parts must be non-empty; otherwise the next split is tried.
                if (firstName.Length > 0 && lastName.Length > 0)
                    return firstName + " " + lastName;
            }
        }
        return "";
    }

    /// <summary>The lower-cased names of <c>namefilter.2da</c>, which a generated name may not
    /// match.</summary>
    public static IReadOnlySet<string> NameFilter(GameData data)
    {
        TwoDATable table = data.Get2DA("namefilter");
        // Rows without a name are skipped, and names are lower-cased so the check in Generate
        // ignores case.
        return Enumerable.Range(0, table.RowCount)
            .Select(row => table.GetString(row, "name"))
            .OfType<string>()
            .Select(name => name.ToLowerInvariant())
            .ToHashSet();
    }

    private static LtrFile? Load(GameData data, string resRef) =>
        data.Resources.TryRead(new ResourceId(resRef, ResourceType.Ltr)) is { } bytes ? LtrFile.Read(bytes) : null;

    /// <summary>One part of a name, at most <paramref name="maxLength"/> letters (0 for no
    /// limit), drawn again while it matches a name in <paramref name="filter"/>.</summary>
    public static string Generate(LtrFile ltr, Random random, int maxLength,
                                  IReadOnlySet<string>? filter = null)
    {
        string name;
        // An empty part is returned as is and never checked against the filter, which ends the
        // loop.
        do name = GenerateOnce(ltr, random, maxLength);
        while (name.Length > 0 && filter is { } refused && refused.Contains(name.ToLowerInvariant()));
        return name;
    }

    // A draw in [0, 1] from the C runtime's rand().
    private static float Roll(Random random) => BasicFunctions.CrtRand(random) / 32767f;

    private static string GenerateOnce(LtrFile ltr, Random random, int maxLength)
    {
        int failures = 0;
        List<int> letters = new();
        while (failures < MaxFailures)
        {
            if (!Start(ltr, random, letters))
                return "";
            while (true)
            {
                float draw = Roll(random);
                // A fresh cap from 0 to 11 each step, so the word has a random chance to end once
                // it reaches that length.
                int cap = BasicFunctions.CrtRand(random) % 12;
                LtrFile.Block triple = ltr.Triple(letters[^2], letters[^1]);
                // One short of maxLength the next letter must be an ending, so the part never
                // passes maxLength.
                if (letters.Count < cap && (maxLength == 0 || letters.Count != maxLength - 1))
                {
                    int next = LtrFile.Pick(triple.Middle, draw);
                    // With no middle letter, a word past three letters drops its last letter and
                    // retries; at three or fewer the chain is abandoned as a failure.
                    if (next >= 0) letters.Add(next);
                    else if (letters.Count > 3) letters.RemoveAt(letters.Count - 1);
                    else break;
                }
                else
                {
                    int end = LtrFile.Pick(triple.End, draw);
                    // No ending letter for this pair abandons the chain and counts a failure.
                    if (end < 0)
                        break;
                    letters.Add(end);
                    // Table indices 0..27 map to a..z, then apostrophe and hyphen.
                    string word = new(letters.Select(l => "abcdefghijklmnopqrstuvwxyz'-"[l]).ToArray());
                    return char.ToUpperInvariant(word[0]) + word[1..];
                }
            }
            failures++;
        }
        return "";
    }

    /// <summary>Two start letters and the third: a letter from the word-start table, then one
    /// after it, then one after both — any of the three missing from its table starts the word
    /// over, a bounded number of times.</summary>
    private static bool Start(LtrFile ltr, Random random, List<int> letters)
    {
        // The attempt bound keeps a table with no usable start from looping forever.
        for (int attempt = 0; attempt < 10000; attempt++)
        {
            letters.Clear();
            int first = LtrFile.Pick(ltr.Singles.Start, Roll(random));
            if (first < 0) continue;
            int second = LtrFile.Pick(ltr.Pair(first).Start, Roll(random));
            if (second < 0) continue;
            int third = LtrFile.Pick(ltr.Triple(first, second).Start, Roll(random));
            if (third < 0) continue;
            letters.AddRange(new[] { first, second, third });
            return true;
        }
        return false;
    }
}
