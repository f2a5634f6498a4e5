/*
 * Holds comparison differences tagged by cause, file and detail, plus three settable counters, and
 * returns the differences grouped by cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Mods.TslPatcher;

public sealed record TslCompareDifference(string Cause, string File, string Detail);

public sealed class TslCompareResult
{
    public List<TslCompareDifference> Differences { get; } = new();
    public int ReferenceChanged { get; set; }
    public int Identical { get; set; }
    public int LayoutOnly { get; set; }

    /// <summary>
    /// Ordinal sorting puts "Zeta" before "alpha"; within each group, differences keep insertion
    /// order.
    /// </summary>
    public IEnumerable<IGrouping<string, TslCompareDifference>> ByCause()
        => Differences.GroupBy(d => d.Cause).OrderBy(g => g.Key, StringComparer.Ordinal);
}
