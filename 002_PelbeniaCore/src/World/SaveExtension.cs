/*
 * Holds named text fields and read-only string lists in one immutable positional record.
 */
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// Record equality compares the three list properties by reference, not by their contents.
/// </summary>
public sealed record SaveExtension(string Name, IReadOnlyList<string> Labels, string Where, string Feature, IReadOnlyList<string> OriginalRules, string WhenOff, string Audit, IReadOnlyList<string> Tests, string Doc);
