using System.Security.Cryptography;
using System.Text;

namespace Pelbenia.Core.Scene;

public static class PipelineQueuePlan
{
    public static readonly IReadOnlySet<string> MenuViews = new HashSet<string>(StringComparer.Ordinal)
    {
        "character-preview",
    };

    public static readonly IReadOnlySet<string> RootViews = new HashSet<string>(StringComparer.Ordinal)
    {
        "root",
        "character-preview",
        "upgrade-preview",
    };

    public static List<PipelineStandIn> Plan(IEnumerable<PipelineKey> keys, int rootSamples, Func<string, bool>? canMake = null)
    {
        rootSamples = Math.Max(1, rootSamples);
        var best = new Dictionary<PipelineStandIn, (int Rank, int Earliest)>();
        int index = 0;
        foreach (var k in keys)
        {
            // Counting before the skips keeps indexes tied to input position, and starting at 1
            // lets the default Earliest of 0 mean unseen.
            index++;
            if (k.MotionVectors || k.View.StartsWith("other:", StringComparison.Ordinal))
            {
                continue;
            }

            if (canMake != null && !canMake(k.Shader))
            {
                continue;
            }

            // Root views all share the planned root sample count, so their keys merge across
            // views.
            int planSamples = RootViews.Contains(k.View) ? rootSamples : Math.Max(1, k.Samples);
            var standIn = new PipelineStandIn(
                k.Shader, k.Format & 0x7_ffff_ffffUL,
                k.Primitive, k.Skinned, k.MultiMesh, k.Transparent, planSamples);
            // Menu views rank -1, ahead of every kind; otherwise, for example, "hologram:x"
            // outside "root" ranks 1*2+1 = 3.
            int rank = MenuViews.Contains(k.View)
                ? -1 : KindRank(k.Shader) * 2 + (k.View == "root" ? 0 : 1);
            if (!best.TryGetValue(standIn, out var so) || rank < so.Rank)
            {
                // Min keeps the first-seen index, since a later key can only lower the rank.
                best[standIn] = (rank, so.Earliest == 0 ? index : Math.Min(index, so.Earliest));
            }
        }

        return best.OrderBy(p => SamplesRank(p.Key.Samples, rootSamples))
            .ThenBy(p => p.Value.Rank >= 0 ? 1 : 0)
            .ThenBy(p => p.Key.Faded ? 1 : 0)
            .ThenBy(p => p.Value.Rank)
            .ThenBy(p => p.Value.Earliest)
            .Select(p => p.Key)
            .ToList();
    }

    public static IEnumerable<PipelineKey> StartupKeys(IEnumerable<PipelineKey> seed, IEnumerable<PipelineKey> journal)
        => seed.Where(k => k.Class == PipelineClass.Dynamic).Concat(journal);

    /// Model stand-in keys always get a static visibility variant. Cosmetic has no static variant.
    public static bool KindCanBeStatic(string shader)
    {
        int colon = shader.IndexOf(':');
        // The kind is the text before the first colon; "godot" only counts for the exact
        // "godot:default".
        string kind = colon < 0 ? shader : shader[..colon];
        return kind is "model" or "emitter" or "grass" or "shadow-proxy" || shader == "godot:default";
    }

    public static int SamplesRank(int samples, int rootSamples)
        => samples == Math.Max(1, rootSamples) ? 0 : samples == 1 ? 1 : 1 + samples;

    private static int KindRank(string shader)
    {
        int colon = shader.IndexOf(':');
        string kind = colon < 0 ? shader : shader[..colon];
        return kind switch
        {
            "model" or "emitter" or "grass" or "godot" => 0,
            "saber-round" or "hologram" => 1,
            _ => 2,
        };
    }

    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8).ToLowerInvariant();

    public static List<PipelineKey> ReadJournal(TextReader reader, out int badLines)
    {
        var keys = new List<PipelineKey>();
        badLines = 0;
        while (reader.ReadLine() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            try
            {
                keys.Add(PipelineKey.Parse(line));
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                // skipped and counted
                badLines++;
            }
        }

        return keys;
    }

    public static string FormatStamp(IReadOnlyDictionary<string, string> fields)
        => string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + Clean(f.Value) + "\n"));

    public static Dictionary<string, string> ParseStamp(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            int split = line.IndexOf('=');
            // A line needs a nonempty key; the value keeps any later '=', and a repeated key keeps
            // its last value.
            if (split > 0)
            {
                fields[line[..split]] = line[(split + 1)..];
            }
        }

        return fields;
    }

    /// Every built fact must still hold. Extra stamp fields are tolerated.
    public static bool StampHolds(IReadOnlyDictionary<string, string>? stamp, IReadOnlyDictionary<string, string> now)
        => stamp != null && now.All(f => stamp.TryGetValue(f.Key, out var have) && have.Trim() == Clean(f.Value));

    private static string Clean(string value) => value.Replace('\n', ' ').Replace('\r', ' ').Trim();

    public static int StampedJournalLines(IReadOnlyDictionary<string, string>? stamp)
        => stamp != null && stamp.TryGetValue("journal", out string? raw)
            && int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n)
            ? Math.Max(0, n) : 0;
}
