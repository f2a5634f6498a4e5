using System;
using System.Collections.Generic;

namespace Pelbenia.Game;

// The things that can take input away, and what each one takes. While one is up, everyone who
// reads through this object answers up. Entries are asked in the order they were added.
public sealed class InputGates
{
    readonly record struct Entry(string Name, InputGate Gates, Func<bool> Active);

    readonly Func<bool> _heldLive;
    readonly List<Entry> _entries = new();

    // heldLive says whether held input is read at all: an entry that takes only held input counts
    // only while it is.
    public InputGates(Func<bool> heldLive) => _heldLive = heldLive;

    public void Add(string name, InputGate gates, Func<bool> active) =>
        _entries.Add(new Entry(name, gates, active));

    public bool Any(InputGate gates) => Reason(gates) != null;

    // The first entry up that takes a request off, by its name; null if none.
    public string Reason(InputGate gates)
    {
        bool? heldLive = null;
        for (int i = 0; i < _entries.Count; i++)
        {
            Entry entry = _entries[i];
            InputGate taken = entry.Gates & gates;
            if (taken == 0)
                continue;
            // An entry counts as held-only when held input is the only kind it would take from
            // this request; it is skipped while held input is not read.
            if (taken == InputGate.Held)
            {
                // heldLive is asked at most once per call, and only when some entry needs it.
                bool live = heldLive ??= _heldLive();
                if (!live)
                    continue;
            }
            // Active is asked only for entries whose gates overlap the request, so an entry that
            // takes nothing from it is never evaluated.
            if (entry.Active())
                return entry.Name;
        }
        return null;
    }

    public IEnumerable<(string Name, InputGate Gates, bool Up)> Describe()
    {
        foreach (Entry entry in _entries)
            yield return (entry.Name, entry.Gates, entry.Active());
    }
}
