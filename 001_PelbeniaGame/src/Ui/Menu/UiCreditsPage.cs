namespace Pelbenia.Game.Ui.Menu;

using System;
using Pelbenia.Core.Ui;
using Godot;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;

/// <summary>
/// The About page's scrolling credits view. It draws and hit-tests the credits lines, with the
/// researcher line underlined as a link out to the project site, and drives its own scroll indicator.
/// </summary>
public partial class UiCreditsPage : UiControl {
  private const int TitleSize = 56, HeadingSize = 26, LineSize = 24, FooterSize = 19;
  private const float GapLines = 0.9f, TitleGap = 10, FooterAlpha = 0.6f;
  public const float Step = 60;

  private readonly UiScrollIndicator _indicator;
  private float _scroll, _content;
  private Rect2 _link;
  private bool _linkHovered;

  public UiCreditsPage() {
    ClipContents = true;
    _indicator = UiScrollIndicator.Create(this);
    _indicator.WheelStep = Step;
    // The indicator reports an absolute position; turning it into a delta lets ScrollBy do the
    // clamping.
    _indicator.ScrollRequested += v => ScrollBy(v - _scroll);
  }

  public float ScrollOffset => _scroll;

  public float MaxScroll => MathF.Max(0, _content - Size.Y);

  /// <summary>Rewind to the first credits line (an untouched About tab opens at the top).</summary>
  public void ScrollToTop() {
    _scroll = 0;
    QueueRedraw();
  }

  /// <summary>Drag/focus hook for the internal indicator; positive moves down the credits.</summary>
  public bool ScrollBy(float referencePixels) {
    var clamped = Math.Clamp(_scroll + referencePixels, 0, MaxScroll);
    // Returns false when the offset is already at a limit, so the caller can tell that nothing
    // moved.
    if (clamped == _scroll) return false;
    _scroll = clamped;
    QueueRedraw();
    return true;
  }

  public override void _Ready() {
    if (Engine.IsEditorHint()) return;
    MouseFilter = MouseFilterEnum.Stop; // wheel scrolls the text; clicks open the link
  }

  public override void _GuiInput(InputEvent e) {
    switch (e) {
    case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } w:
      ScrollBy(w.ButtonIndex == MouseButton.WheelDown ? Step : -Step);
      AcceptEvent();
      break;
    case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } press when _link.HasPoint(press.Position):
      GuiControlNode.PlaySound(0);
      ConsoleLog.Print("credits: open " + PelbeniaCreditsText.LinkUrl);
      OS.ShellOpen(PelbeniaCreditsText.LinkUrl);
      AcceptEvent();
      break;
    case InputEventMouseMotion move:
      var over = _link.HasPoint(move.Position);
      if (over != _linkHovered) {
        _linkHovered = over;
        MouseDefaultCursorShape = over ? CursorShape.PointingHand : CursorShape.Arrow;
        QueueRedraw();
      }
      break;
    }
  }

  public override void _Notification(int what) {
    base._Notification(what);
    if (what == NotificationResized) {
      // A taller page lowers MaxScroll, so the offset is clamped again to avoid blank space below
      // the last line.
      _scroll = Math.Clamp(_scroll, 0, MaxScroll);
      QueueRedraw();
    } else if (what == NotificationMouseExit && _linkHovered) {
      _linkHovered = false;
      MouseDefaultCursorShape = CursorShape.Arrow;
      QueueRedraw();
    }
  }

  private static (Font font, int size, UiColorRole role, float alpha) Style(CreditsLineKind kind) => kind switch {
    CreditsLineKind.Title => (UiFonts.Title, TitleSize, UiColorRole.Accent, 1),
    CreditsLineKind.Heading => (UiFonts.Title, HeadingSize, UiColorRole.Accent, 1),
    CreditsLineKind.Link => (UiFonts.Body, LineSize, UiColorRole.Accent, 1),
    CreditsLineKind.Footer => (UiFonts.Body, FooterSize, UiColorRole.BodyText, FooterAlpha),
    _ => (UiFonts.Body, LineSize, UiColorRole.BodyText, 1),
  };

  public override void _Draw() {
    var d = UiDraw.Begin(this);
    var side = 18f;
    // The wrap width: the page's inner width, floored to whole pixels and centred: the clip's inner
    // edges are fractional, and a fractional slot makes the centring round differently per line,
    // breaking the even left margin.
    var width = MathF.Max(1, MathF.Floor(d.Px(Size.X - 2 * side)));
    var left = d.X(side);
    var top = d.Px(Size.Y);
    float screenY = -d.Px(_scroll), start = screenY;
    _link = default;
    foreach (var line in PelbeniaCreditsText.Lines) {
      if (line.Kind == CreditsLineKind.Gap) {
        // Blank lines add 0.9 of a body line's height instead of being measured as text.
        screenY += UiFonts.Body.GetHeight(d.FontPx(LineSize)) * GapLines;
        continue;
      }
      var (font, size, role, alpha) = Style(line.Kind);
      var fpx = d.FontPx(size);
      var lineH = UiText.WrappedHeight(font, line.Text, width, fpx);
      // Only lines that overlap the visible band are drawn, but every line still advances screenY
      // so the total height stays right.
      if (screenY + lineH > 0 && screenY < top) {
        var hot = line.Kind == CreditsLineKind.Link && _linkHovered;
        var color = UiStyle.Color(hot ? UiColorRole.FocusBorder : role);
        color.A *= alpha;
        // The baseline is rounded to a whole pixel so glyphs stay sharp while scrolling.
        var baseline = MathF.Round(screenY + font.GetAscent(fpx));
        DrawMultilineString(font, new Vector2(left, baseline), line.Text,
          HorizontalAlignment.Center, width, fpx, -1, color);
        if (line.Kind == CreditsLineKind.Link) {
          // Underlined like a link; the clickable area is just this text's own footprint.
          var textW = font.GetStringSize(line.Text, fontSize: fpx).X;
          // This repeats the centring done by DrawMultilineString, so the underline and hit area
          // sit under the drawn text. For example, width 400 and textW 150 give an offset of 125.
          var textLeft = left + MathF.Round((width - textW) / 2);
          // The hit rectangle is stored in reference (unscaled) units, like the positions in
          // _GuiInput, so every pixel value is divided by d.Scale. It is reset each draw, so a
          // link scrolled out of view stops being clickable.
          _link = new Rect2(textLeft / d.Scale, screenY / d.Scale, textW / d.Scale, lineH / d.Scale);
          var underY = baseline + MathF.Round(d.Px(4));
          d.Line(new Vector2(textLeft, underY), new Vector2(textLeft + textW, underY),
            color, d.Stroke(1));
        }
      }
      screenY += lineH;
      if (line.Kind == CreditsLineKind.Title)
        screenY += d.Px(TitleGap);
    }
    // Content height is measured during drawing, so it is only known after a full pass; a change
    // of more than 0.01 reference pixels updates it and may re-clamp the scroll, otherwise the
    // indicator is just refreshed.
    float contentHeight = (screenY - start) / d.Scale, visible = Size.Y;
    if (MathF.Abs(contentHeight - _content) <= 0.01f) {
      _indicator.Set(_content, visible, _scroll);
      return;
    }
    _content = contentHeight;
    // A shrinking content can leave the offset past the end; clamping here moves the view, so a
    // second draw is queued to paint it at the new offset.
    if (_scroll > MaxScroll) { _scroll = MaxScroll; QueueRedraw(); }
    _indicator.Set(_content, visible, _scroll);
  }
}
