/*
 * Pairs zip bytes with their entries, notes and JSON. Size is the zip byte count.
 */
namespace Pelbenia.Core.Reports;

public sealed record ReportPackage(
    byte[] Zip,
    IReadOnlyList<ReportEntry> Entries,
    IReadOnlyList<string> Notes,
    string Json)
{
    public long Size => Zip.Length;
    /// <summary>
    /// Returns true if any entry's Group matches exactly, and false when Entries is empty.
    /// </summary>
    public bool HasSave(string group = "save") => Entries.Any(e => e.Group == group);
}
