/*
 * Draws rows of left and right text at fixed 36-unit steps, then a faded rule and a right-aligned
 * total in title color. SetRows stores the data and queues a redraw for _Draw.
 */
using System.Collections.Generic;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Report;

/// <summary>
/// A list of rows: text on the left, a value on the right, a rule, then the total.
/// </summary>
public partial class ReportFileList : UiControl
{
    private List<(string Left, string Right)> _rows = new();
    private string _total = "";

    private const float Row = 36f;
    /// <summary>
    /// Matches where _Draw ends the total row: with 3 rows the total starts at 3*36+10 = 118, so
    /// the height is 4*36+10 = 154.
    /// </summary>
    public float PreferredHeight => (_rows.Count + 1) * Row + 10f;

    public void SetRows(List<(string Left, string Right)> rows, string total)
    {
        _rows = rows;
        _total = total;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var u = UiDraw.Begin(this);
        var font = UiFonts.Body;
        int size = u.FontPx(24f);
        Color body = UiStyle.Color(UiColorRole.BodyText);
        Color title = UiStyle.Color(UiColorRole.TitleText);
        float width = Size.X;
        for (int i = 0; i < _rows.Count; i++)
        {
            Rect2 row = u.Rect(new Rect2(0, i * Row, width, Row));
            u.Text(row, _rows[i].Left, font, size, body, HorizontalAlignment.Left);
            u.Text(row, _rows[i].Right, font, size, body, HorizontalAlignment.Right);
        }

        // The rule sits at rows*36+5, in the middle of the 10-unit gap before the total. With no
        // rows, the rule is at 5 and the total at 10.
        float rule = _rows.Count * Row + 10f;
        u.Line(u.Point(new Vector2(0, rule - 5)), u.Point(new Vector2(width, rule - 5)),
               UiStyle.Color(UiColorRole.FadedBorder), u.Stroke(2f));
        u.Text(u.Rect(new Rect2(0, rule, width, Row)), _total, font, size, title,
               HorizontalAlignment.Right);
    }
}
