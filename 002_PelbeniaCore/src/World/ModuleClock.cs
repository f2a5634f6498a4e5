using System;

namespace Pelbenia.Core.World;

/// <summary>
/// The module clock: a linear day count plus the milliseconds inside that day, derived from the
/// world time against a saved baseline, and a dawn/day/dusk/night partition of the hours.
/// A game hour lasts <see cref="MinutesPerHour"/> real minutes.
/// </summary>
public sealed class ModuleClock
{
    /// <summary>The default number of real minutes in one game hour.</summary>
    public const int DefaultMinutesPerHour = 5;
    public const int DaysPerMonth = 28;
    public const int MonthsPerYear = 12;
    /// <summary>12 months of 28 days.</summary>
    public const int DaysPerYear = 336;
    /// <summary>
    /// 140 is 5 months of 28 days, so day 140 opens month 6; FromCalendarDay adds it for a month
    /// out of range.
    /// </summary>
    public const int NewGameDay = 140; // month 6, day 1 of year 0
    /// <summary>Milliseconds into the base day.</summary>
    private long _baseMs;
    /// <summary>The world time, in milliseconds, at which the base day and time were set.</summary>
    private long _baseWorldMs;
    public int DawnHour { get; private set; }
    public int DuskHour { get; private set; }
    /// <summary>
    /// The day length follows MinutesPerHour. At the default 5 it is 5 * 24 * 60000 = 7,200,000 ms,
    /// so changing the rate moves where the stored baseline milliseconds land.
    /// </summary>
    public long MsPerDay => (long)MinutesPerHour * 24 * 60000L;
    /// <summary>Raised with the old and new states when the time-of-day state changes.</summary>
    public event Action<TimeOfDayState, TimeOfDayState> StateChanged;
    public int Year { get; private set; }
    public int Month { get; private set; } = 6;
    public int Day { get; private set; } = 1;
    public int Hour { get; private set; }
    /// <summary>The number of real minutes in one game hour (default 5).</summary>
    public int MinutesPerHour { get; private set; } = DefaultMinutesPerHour;
    /// <summary>Set the minutes per game hour. Zero falls back to the default.</summary>
    public void SetMinutesPerHour(int minutes) =>
        MinutesPerHour = minutes == 0 ? DefaultMinutesPerHour : minutes;
    /// <summary>The module's dawn and dusk hours, which split the days into day and night.</summary>
    public void SetDawnDusk(int dawn, int dusk) { DawnHour = dawn; DuskHour = dusk; }
    private long _baseDay = NewGameDay;
    public TimeOfDayState State { get; private set; } = TimeOfDayState.Night;

    public ModuleClock()
    {
    }

    /// <summary>World seconds to whole world milliseconds.</summary>
    public static long WorldMs(double worldSeconds) => (long)Math.Floor(worldSeconds * 1000d);

    /// <summary>The current day count and milliseconds inside that day at <paramref name="worldMs"/>.</summary>
    public (long Day, long Ms) Now(long worldMs) => Normalise(_baseDay, _baseMs + (worldMs - _baseWorldMs));

    /// <summary>Carries whole days out of the millisecond count, also for negative counts.</summary>
    private (long Day, long Ms) Normalise(long day, long ms)
    {
        long msPerDay = MsPerDay;
        // Math.DivRem truncates toward zero, so a negative count leaves a negative remainder; the
        // fix-up below borrows one day. With 5 minutes per hour a day is 7,200,000 ms, and -1 ms
        // gives day - 1 and 7,199,999.
        long days = Math.DivRem(ms, msPerDay, out long rem);
        if (rem < 0)
        {
            rem += msPerDay;
            days--;
        }
        return (day + days, rem);
    }

    /// <summary>Sets the clock to the given day and time as of the world time <paramref name="worldMs"/>.</summary>
    public void SetWorldTime(long day, long ms, long worldMs)
    {
        var (baseDay, baseMs) = Normalise(day, ms);
        _baseDay = baseDay;
        _baseMs = baseMs;
        _baseWorldMs = worldMs;
    }

    public void SetCalendarDayAndTime(int year, int month, int day, int hour, int minute, int second, int ms, long worldMs) =>
        SetWorldTime(FromCalendarDay(year, month, day), FromTimeOfDay(hour, minute, second, ms, MinutesPerHour), worldMs);

    /// <summary>
    /// Calendar date to day count. A year above 32000 counts as 1340, a month out of range adds the
    /// new-game offset and a day out of range adds nothing.
    /// </summary>
    public static long FromCalendarDay(int year, int month, int day)
    {
        // The year is multiplied in long, so 32000 * 336 cannot overflow int.
        long n = (year > 32000 ? 1340 : year) * (long)DaysPerYear;
        n += month >= 1 && month <= MonthsPerYear ? (month - 1) * DaysPerMonth : NewGameDay;
        if (day >= 1 && day <= DaysPerMonth) n += day - 1;
        return n;
    }
    public static (int Year, int Month, int Day) ToCalendarDay(long n)
    {
        long year = n / DaysPerYear;
        return ((int)(year > 32767L ? 1340L : year), (int)(n / DaysPerMonth % MonthsPerYear) + 1, (int)(n % DaysPerMonth) + 1);
    }
    /// <summary>
    /// Time of day to milliseconds inside the day; each hour is <paramref name="minutesPerHour"/> minutes.
    /// </summary>
    public static long FromTimeOfDay(int hour, int minute, int second, int ms, int minutesPerHour)
    {
        if (hour >= 24) hour = 23;
        if (minute >= 60) minute = 59;
        // A second of 60 or more clamps to 56, unlike the 59 used for minutes.
        if (second >= 60) second = 56;
        return (long)hour * minutesPerHour * 60000L + minute * 60000L + second * 1000L + ms;
    }
    /// <summary>Milliseconds inside the day to hour, minute, second and millisecond.</summary>
    public static (int Hour, int Min, int Sec, int Ms) ToTimeOfDay(long ms, int minutesPerHour)
    {
        // A game "minute" here is a real minute, so the minute field runs 0 to MinutesPerHour - 1,
        // not 0 to 59.
        long minutes = ms / 60000;
        return ((int)(minutes / minutesPerHour), (int)(minutes % minutesPerHour),
                (int)((ms / 1000) % 60), (int)(ms % 1000));
    }

    public int GetHour(long worldMs) => (int)(Now(worldMs).Ms / 60000L / MinutesPerHour);
    public int GetMinute(long worldMs) => (int)(Now(worldMs).Ms / 60000L % MinutesPerHour);
    public int GetSecond(long worldMs) => (int)(Now(worldMs).Ms / 1000L % 60L);
    public int GetMillisecond(long worldMs) => (int)(Now(worldMs).Ms % 1000L);

    /// <summary>The time-of-day state of an hour under the given dawn and dusk hours.</summary>
    public static TimeOfDayState StateAt(int hour, int dawn, int dusk)
    {
        // Equal dawn and dusk hours mean it is day all the time, with no dawn or dusk hour.
        if (dawn == dusk) return TimeOfDayState.Day;
        if (hour == dawn) return TimeOfDayState.Dawn;
        if (hour == dusk) return TimeOfDayState.Dusk;
        // When dawn is after dusk the night hours lie between them, e.g. dawn 20 and dusk 6 make
        // hours 7 to 19 night.
        bool night = dawn < dusk ? hour < dawn || hour > dusk : hour > dusk && hour < dawn;
        return night ? TimeOfDayState.Night : TimeOfDayState.Day;
    }

    /// <summary>Derive the calendar, the hour and the state from the world time, raising
    /// <see cref="StateChanged"/> when the state changes.</summary>
    public void Update(long worldMs)
    {
        var (day, ms) = Now(worldMs);
        (Year, Month, Day) = ToCalendarDay(day);
        Hour = (int)(ms / 60000L / MinutesPerHour);
        var state = StateAt(Hour, DawnHour, DuskHour);
        if (state == State) return;
        var old = State;
        State = state;
        StateChanged?.Invoke(old, state);
    }

    public CalendarSnapshot Snapshot(long worldMs)
    {
        // Year, Month, Day and Hour are the values from the last Update or Start, not from
        // worldMs, so call one of them first.
        var (_, minute, second, millisecond) = ToTimeOfDay(Now(worldMs).Ms, MinutesPerHour);
        return new CalendarSnapshot(Year, Month, Day, Hour, minute, second, millisecond);
    }

    public void Load(CalendarSnapshot s, long worldMs)
    {
        SetCalendarDayAndTime(s.Year, s.Month, s.Day, s.Hour, s.Minute, s.Second, s.Millisecond, worldMs);
        // Start sets the state without raising StateChanged, so a load fires no transition.
        Start(worldMs);
    }

    /// <summary>Derive the calendar, the hour and the state from the world time without raising
    /// <see cref="StateChanged"/>.</summary>
    public void Start(long worldMs)
    {
        var (day, ms) = Now(worldMs);
        (Year, Month, Day) = ToCalendarDay(day);
        Hour = (int)(ms / 60000L / MinutesPerHour);
        State = StateAt(Hour, DawnHour, DuskHour);
    }

    /// <summary>
    /// Set the time of day. Overflowing components carry into the next; a time earlier than the
    /// current one moves to the next day. Negative components are ignored.
    /// </summary>
    public void SetTime(int hour, int minute, int second, int millisecond, long worldMs)
    {
        if (hour < 0 || minute < 0 || second < 0 || millisecond < 0) return;
        // This refreshes Year, Month and Day so that the carry below starts from the current date.
        Update(worldMs);
        long sec = second + millisecond / 1000L;
        long ms = millisecond % 1000;
        long min = minute + sec / 60L;
        sec %= 60L;
        long hr = hour + min / 60L;
        min %= 60L;
        long days = hr / 24L;
        hr %= 24L;
        // A time earlier than now within the same day rolls to tomorrow. The comparison scales
        // hours by MinutesPerHour, but minutes were carried at 60.
        if (days == 0 && FromTimeOfDay((int)hr, (int)min, (int)sec, (int)ms, MinutesPerHour) < Now(worldMs).Ms)
            days = 1;
        long year = Year, month = Month, day = Day;
        if (days > 0)
        {
            long dayIndex = day - 1 + days;
            day = dayIndex % DaysPerMonth + 1;
            long monthIndex = month - 1 + dayIndex / DaysPerMonth;
            month = monthIndex % MonthsPerYear + 1;
            year += monthIndex / MonthsPerYear;
            // A date past year 32000 leaves the clock unchanged.
            if (year > 32000) return;
        }
        SetCalendarDayAndTime((int)year, (int)month, (int)day, (int)hr, (int)min, (int)sec, (int)ms, worldMs);
        // The second Update raises StateChanged if the jump crosses a dawn or dusk hour.
        Update(worldMs);
    }
}
