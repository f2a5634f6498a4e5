/*
 * Byte caps and a character cap for report contents, plus the kinds of report source.
 */
namespace Pelbenia.Core.Reports;

public static class ReportLimits {
    /// <summary>
    /// These are const, so their values compile into callers and a change needs dependent code
    /// rebuilt; 32L * 1024 * 1024 is 33,554,432 bytes.
    /// </summary>
    public const long MaxUploadBytes = 32L * 1024 * 1024;
    public const long LogHeadBytes = 256L * 1024;
    public const long GameLogBytes = 8L * 1024 * 1024;
    public const long LauncherLogBytes = 2L * 1024 * 1024;
    public const long OptionsBytes = 256L * 1024;
    public const int NoteChars = 4000;
}

public enum ReportSourceKind {
    Log,
    Text,
    Folder,
}
