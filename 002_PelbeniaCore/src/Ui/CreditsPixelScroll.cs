namespace Pelbenia.Core.Ui;

/// The Credits page's view pacing in pixels: the view moves one step every Period seconds, Period being
/// PeriodNumerator divided by the row height.
public sealed class CreditsPixelScroll
{
    /// <summary>
    /// Period is 305 divided by the row height, e.g. 305/20 = 15.25 seconds per step.
    /// </summary>
    public const float PeriodNumerator = 305f;
    private readonly float _h, _s, _padding;
    private float _t;

    public int Step { get; private set; } = 1;

    public CreditsPixelScroll(float rowHeight, float innerHeight, float listHeight, float padding)
    {
        RowHeight = rowHeight;
        _h = innerHeight;
        _s = listHeight;
        _padding = padding;
        // Steps is never below 1, so Duration is never negative and AtEnd holds from the start
        // when there is nothing to scroll.
        Steps = Math.Max(1, StepCount(rowHeight, innerHeight, listHeight));
        Period = rowHeight > 0 ? PeriodNumerator / rowHeight : 0f;
    }
    public float RowHeight { get; }
    public int Steps { get; }
    public float Period { get; }
    public bool AtEnd => Step >= Steps;
    public float Duration => (Steps - 1) * Period;

    /// k = ⌈(r·s)/h⌉ − ⌊s⌋ + 1: the count of steps, or 1 without an inner height.
    public static int StepCount(float r, float h, float s) => h <= 0f
        ? 1
        : (int)MathF.Truncate(r * s / h + 0.9999f) - (int)MathF.Truncate(s) + 1;

    /// Advances one step every Period seconds; true if it moved.
    public bool Update(float dt)
    {
        var before = Step;
        _t += dt;
        // The while loop catches up several steps when dt covers more than one period. A zero
        // period never advances.
        while (Period > 0f && _t >= Period && Step < Steps)
        {
            Step++;
            _t -= Period;
        }
        return Step != before;
    }

    /// The row's top: the padding on the first step, the bottom-aligned position on the last.
    public float RowTop => Step == 1 ? _padding
        : Step >= Steps ? _h - RowHeight - _padding
        : _padding - MathF.Truncate((Step - 1) * _h / _s);

    /// ⌊labelHeight/(line·panelHeight/480)⌋ + 1, or 1 without a line or panel height.
    public static int PaddingLines(float labelHeight, float lineHeight, float panelHeight) =>
        lineHeight > 0f && panelHeight > 0f
            ? (int)MathF.Truncate(labelHeight / (lineHeight * panelHeight / 480f)) + 1 : 1;

    /// A text row's box height: the font's height, plus one below 16 px.
    public static float FontLineHeight(float fontHeight) => fontHeight < 16f ? fontHeight + 1f : fontHeight;
}
