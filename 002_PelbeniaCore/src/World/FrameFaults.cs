namespace Pelbenia.Core.World;

/// <summary>
/// Isolates a fault from one of the frame's tasks to that task: reported, counted and
/// skipped, so one bad run cannot blank the view. The first of each kind and each
/// power-of-ten occurrence after it get their own log line; the rest only count.
/// <see cref="Rethrow"/> turns the isolation off.
/// </summary>
public sealed class FrameFaults
{
    private readonly Action<string> _log;
    private readonly Dictionary<(string Pass, Type Error, string Site), int> _counts = new();

    public FrameFaults(Action<string> log)
    {
        _log = log;
        // The static switch is copied when the instance is built; changing it later does not
        // affect instances already made.
        RethrowFaults = Rethrow;
    }

    /// <summary>Rethrown instead of isolated; applied to every instance built while set.</summary>
    public static bool Rethrow { get; set; }

    public bool RethrowFaults { get; set; }

    /// <summary>Faults isolated so far.</summary>
    public int Count { get; private set; }

    /// <summary>Handles a fault from a pass; when it does, the pass sits out the rest of the slice.</summary>
    public bool Catch(string pass, Exception error, object? item = null)
    {
        // Returning false leaves the caller to rethrow; nothing is counted.
        if (RethrowFaults)
        {
            return false;
        }

        Count++;
        // Faults group by pass, exception type and throwing method; a missing target site gives
        // the key ".".
        var key = (pass, error.GetType(), error.TargetSite?.DeclaringType?.Name + "." + error.TargetSite?.Name);
        int occurrences = _counts.GetValueOrDefault(key) + 1;
        _counts[key] = occurrences;
        string where = item is null ? "" : $" ({item})";
        // Example: the 1st occurrence logs in full, the 10th, 100th and 1000th log briefly, and
        // the rest only count.
        if (occurrences == 1)
        {
            _log($"script error: engine fault in {pass}{where}, skipped for this update: {error}");
        }
        else if (IsPowerOfTen(occurrences))
        {
            _log($"script error: engine fault in {pass}{where} again ({occurrences} times): {error.GetType().Name}: {error.Message}");
        }

        return true;
    }

    private static bool IsPowerOfTen(int n)
    {
        // Strips trailing zeros: 1000 reduces to 1, 20 reduces to 2; 0 and negatives never reach
        // 1.
        while (n >= 10 && n % 10 == 0)
        {
            n /= 10;
        }

        return n == 1;
    }
}
