namespace Pelbenia.Core.Reports;

/// <summary>The outcome of sending a report: the id it was given, or an error and the status that came with it.</summary>
public sealed record ReportUploadResult(string? Id, string? Error, int? Status = null)
{
    /// <summary>
    /// Only the id decides success; a result with an id and an error still counts as sent.
    /// </summary>
    public bool Sent => Id is not null;
}
