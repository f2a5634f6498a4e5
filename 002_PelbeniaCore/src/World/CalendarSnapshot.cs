namespace Pelbenia.Core.World;

/// <summary>The module clock's calendar date and time of day, as saved and restored.</summary>
public readonly record struct CalendarSnapshot(
    int Year, int Month, int Day, int Hour, int Minute, int Second, int Millisecond);
