using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using CoreStrings = Pelbenia.Core.Localization.Strings;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The credits roll as the UI draws it: name pages that fade between,
/// headings in caps, and a last entry that scrolls. The page cycling lives in
/// <c>CreditsPageFade</c> (Core); this class adds the drawing, the prompt and
/// the hold-to-skip, and fades to black when it is closed.
/// </summary>
public partial class UiCreditsView : CreditsView
{
    private const int NameSize = 34;
    private const int HeadingSize = 24;
    private const float LineSpacing = 1.45f;

    /// <summary>
    /// The share of the screen a line fades over at each edge of the scrolling
    /// block. Leaves lines a clear and unfaded reading span in the middle.
    /// </summary>
    private const float EdgeFade = 0.12f;

    /// <summary>Seconds the fade to black takes once closing has begun.</summary>
    private const float CloseFadeSeconds = 1f;

    /// <summary>
    /// How long a closed screen rests on black before it leaves, when it fills
    /// its background and <c>HoldBlackAfterClose</c> asks for it.
    /// </summary>
    private const float CloseHoldSeconds = 8f;

    /// <summary>
    /// How long after release the prompt lingers before it is taken away again.
    /// </summary>
    private const float PromptLinger = 3f;

    /// <summary>Screen heights the scrolling block travels per second.</summary>
    private const float ScrollRate = 0.08669399f;

    /// <summary>Not a node, so disposed by hand when the view leaves the tree.</summary>
    private PromptGlyphs? _glyphs;

    private IReadOnlyList<string> _entries = Array.Empty<string>();
    private readonly CreditsPageFade _fade = new();
    private readonly List<Line> _page = new();
    private readonly List<Line> _scroll = new();

    private int _index;
    /// <summary>Whether the background is filled black; off for a transparent request.</summary>
    private bool _fill;
    private bool _scrolling;
    private float _scrollTime;
    private float _scale = 1f;
    private float _blockHeight;
    private float _lineHeight;
    private float _sinceRelease;

    private readonly HoldToSkip _hold = new(1f);
    private readonly HashSet<long> _held = new();
    private UiRoot _root = null!;
    private UiPromptBar _prompt = null!;
    private bool _closing;
    private float _closeTime;

    public override void Begin(GuiResources gui, CreditsRequest request, IReadOnlyList<string> entries)
    {
        _entries = entries;
        _fill = !request.TransparentBackground;
        _root = new UiRoot { Name = "Root" };
        AddChild(_root);

        _glyphs = new PromptGlyphs(gui.Data, InputMode.Instance);
        _prompt = new UiPromptBar { Name = "SkipPrompt", Vertical = false, Glyphs = _glyphs, Visible = false };
        _prompt.SetPrompts([new Prompt(CoreStrings.T("menu.credits.hold_to_skip"), PadButton.East, null,
            InputContexts.PCGUI, "ESC")]);
        _root.AddChild(_prompt);
        Measure();
        ShowNextEntry();
    }

    public override void _ExitTree()
    {
        _glyphs?.Dispose();
        _glyphs = null;
    }

    public override void _Notification(int what)
    {
        // A resize before Begin is ignored, because _root and the prompt do not exist yet.
        if (what == NotificationResized && _root != null)
        {
            Measure();
            QueueRedraw();
        }
    }

    private void Measure()
    {
        _scale = PelbeniaUi.Scale(GetViewport());
        // Rounded to whole pixels so lines sit on pixel rows and do not shimmer as they scroll.
        _lineHeight = MathF.Round(NameSize * _scale * LineSpacing);
        // Kept in step with the current line height, because a resize changes it after the scroll
        // has been split.
        _blockHeight = _scroll.Count * _lineHeight;
        PlacePrompt();
    }

    /// <summary>
    /// Bottom right, because that is where its prompts belong - and out of the
    /// scrolling block, which borrows the middle of the screen.
    /// </summary>
    private void PlacePrompt()
    {
        Vector2 size = _prompt.GetCombinedMinimumSize();
        Rect2 area = PelbeniaUi.SafeArea(GetViewport());
        // Falls back to 1 before the root has a scale, so the division cannot be by zero.
        float factor = _root.UiScaleFactor > 0f ? _root.UiScaleFactor : 1f;
        _prompt.Size = size;
        // The safe area is in screen pixels, and the prompt lives under the scaled root, so its
        // corner is divided back into root units; 16 keeps room below for the hold bar.
        _prompt.Position = new Vector2(area.End.X / factor - size.X, area.End.Y / factor - size.Y - 16f);
    }

    /// <summary>
    /// Starts the next entry: pages cycle, the last splits into its own scroll.
    /// </summary>
    private void ShowNextEntry()
    {
        // With nothing to show, the view scrolls an empty block, and AtEnd is true at once because
        // _scroll has no lines.
        if (_entries.Count == 0)
        {
            _scrolling = true;
            return;
        }

        // With one entry, index 0 is already the last and goes straight to the scroll; the Min
        // guards a call made after the index has run past the end.
        string entry = _entries[Math.Min(_index, _entries.Count - 1)];
        if (_index >= _entries.Count - 1)
        {
            _scrolling = true;
            Split(entry, _scroll);
            _blockHeight = _scroll.Count * _lineHeight;
            float height = GetViewportRect().Size.Y;
            // Time to finish equals (block + screen) / (rate * screen); 20 lines of 73 px on a
            // 1080 px screen give (1460 + 1080) / (0.0867 * 1080), about 27.1 s.
            ConsoleLog.Print($"credits: scroll ({_scroll.Count} lines, {(_blockHeight + height) / (ScrollRate * height):0.0} s)");
        }
        else
        {
            Split(entry, _page);
            // The last entry scrolls instead of paging, so the page count is one less than the
            // entry count.
            ConsoleLog.Print($"credits: page {_index + 1}/{_entries.Count - 1}");
        }
        _index++;
        QueueRedraw();
    }

    /// <summary>
    /// Lines from the entry's multi-line text. A line with any lower case in it
    /// is a heading and is set in caps; one without is shown as written.
    /// </summary>
    private static void Split(string text, List<Line> lines)
    {
        lines.Clear();
        // Carriage returns are dropped so CRLF text splits the same as LF; blank lines remain as
        // empty entries that take space but draw nothing.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            bool heading = false;
            foreach (char c in line)
            {
                // Any lower case letter makes a line a heading; a line already all in capitals
                // stays a name.
                if (char.IsLower(c)) { heading = true; break; }
            }
            lines.Add(new Line(heading ? UiFonts.Caps(line) : line, heading));
        }
    }

    /// <summary>Whether the last entry has rolled off the top.</summary>
    public override bool AtEnd => _scrolling && (_scroll.Count == 0 ? true : ScrollOffset >= _blockHeight + GetViewportRect().Size.Y);

    /// <summary>How far the roll has travelled, in px.</summary>
    private float ScrollOffset => _scrollTime * ScrollRate * GetViewportRect().Size.Y;

    public override void Advance(float dt)
    {
        if (_closing)
        {
            return;
        }
        if (_scrolling)
        {
            _scrollTime += dt;
            QueueRedraw();
            return;
        }

        float before = _fade.Alpha;
        // Redraws only when the alpha changed, so the pause between fades costs no drawing.
        bool finishedPage = _fade.Update(dt);
        if (_fade.Alpha != before)
        {
            QueueRedraw();
        }
        if (finishedPage)
        {
            ShowNextEntry();
        }
    }

    public override void _Process(double delta)
    {
        // While closing, no skip input is counted and the prompt is not updated.
        if (_closing)
        {
            _closeTime += (float)delta;
            QueueRedraw();
            // The hold on black is only added when the background is filled, since a transparent
            // view has no black to rest on.
            if (_closeTime >= CloseFadeSeconds + (_fill && HoldBlackAfterClose ? CloseHoldSeconds : 0))
            {
                QueueFree();
            }
            return;
        }

        if (_hold.Update((float)delta))
        {
            SkipRequested = true;
        }
        UpdatePrompt((float)delta);
    }

    /// <summary>The prompt comes up and fades back down, by the stated dwell.</summary>
    private void UpdatePrompt(float dt)
    {
        // Until the first press the prompt stays hidden.
        if (!_hold.Prompted)
        {
            return;
        }
        // Holding keeps the count at zero, so the prompt only starts its linger once every key has
        // been released.
        _sinceRelease = _hold.Held ? 0f : _sinceRelease + dt;
        bool show = _sinceRelease < PromptLinger;
        if (_prompt.Visible != show)
        {
            _prompt.Visible = show;
            // Shown or hidden, the bar is placed again so it keeps to its corner.
            PlacePrompt();
        }
        if (show)
        {
            QueueRedraw();
        }
    }

    public override void Input(InputEvent e)
    {
        // Each key or button counts once while it is held, so repeats do not
        // press the hold again.
        long key;
        bool pressed;
        switch (e)
        {
            case InputEventKey { Keycode: Key.Escape or Key.Enter or Key.KpEnter } k
                when !k.Echo:
                key = (long)k.Keycode; pressed = k.Pressed;
                break;
            case InputEventJoypadButton { ButtonIndex: JoyButton.A or JoyButton.B }:
                // Tagged into its own band so a pad button never shares a _held entry with a key
                // code or mouse button; mouse buttons take the band above.
                key = 16777216L + (long)((InputEventJoypadButton)e).ButtonIndex;
                pressed = ((InputEventJoypadButton)e).Pressed;
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right }:
                key = 33554432L + (long)((InputEventMouseButton)e).ButtonIndex;
                pressed = ((InputEventMouseButton)e).Pressed;
                break;
            default:
                return;
        }
        // A press only counts when its key is newly added, and a release only when it was held, so
        // a release whose press came before Begin is ignored.
        if (pressed && _held.Add(key))
        {
            _hold.Press();
            _sinceRelease = 0f;
            if (!_prompt.Visible)
            {
                _prompt.Visible = true;
                PlacePrompt();
            }
            QueueRedraw();
        }
        else if (!pressed && _held.Remove(key))
        {
            _hold.Release();
            QueueRedraw();
        }
    }

    /// <summary>
    /// Starts the fade to black and hides the skip prompt.
    /// </summary>
    public override bool BeginClosing()
    {
        _closing = true;
        _closeTime = 0f;
        _prompt.Visible = false;
        QueueRedraw();
        return true;
    }

    /// <summary>Where the roll has got to, for a scenario.</summary>
    public override string Describe() =>
        _scrolling ? $"scroll {ScrollOffset:0}/{_blockHeight + GetViewportRect().Size.Y:0} px"
        : $"page {Math.Max(_index, 1)}/{Math.Max(_entries.Count - 1, 0)} alpha {_fade.Alpha:0.00}";

    public override void _Draw()
    {
        Vector2 area = GetViewportRect().Size;
        if (_fill)
        {
            DrawRect(new Rect2(Vector2.Zero, area), Colors.Black);
        }
        // Goes from 1 to 0 over CloseFadeSeconds; once it reaches 0 only the black fill is drawn,
        // which keeps the screen black through the hold time.
        float fadeOut = _closing ? Math.Max(0f, 1f - _closeTime / CloseFadeSeconds) : 1f;
        if (fadeOut <= 0f)
        {
            return;
        }
        if (_scrolling)
        {
            float offset = ScrollOffset;
            // The block starts just below the bottom edge, so the first line scrolls into view
            // instead of appearing.
            float y = area.Y - offset;
            // Lines wholly above the top are skipped; y goes negative once the block has passed
            // the top edge, and floor(-y / lineHeight) is the first line still in view.
            for (int i = Math.Max(0, (int)MathF.Floor(-y / _lineHeight)); i < _scroll.Count; i++)
            {
                float top = y + i * _lineHeight;
                if (top > area.Y)
                {
                    break;
                }
                float centre = top + _lineHeight / 2f;
                float faded = area.Y * EdgeFade;
                // Alpha rises linearly from 0 at a screen edge to 1 at 12% of the height in; at
                // 1080 px a line centred 65 px from the top draws at about half strength.
                float strength = Math.Clamp(MathF.Min(centre, area.Y - centre) / faded, 0f, 1f);
                DrawLine(_scroll[i], top, area.X, fadeOut * strength);
            }
        }
        else
        {
            float blockHeight = _page.Count * _lineHeight;
            float top = MathF.Round((area.Y - blockHeight) / 2f);
            for (int i = 0; i < _page.Count; i++)
            {
                DrawLine(_page[i], top + i * _lineHeight, area.X, fadeOut * _fade.Alpha);
            }
        }
        DrawHold();
    }

    private void DrawLine(Line line, float y, float width, float alpha)
    {
        if (line.Text.Length == 0 || alpha <= 0f)
        {
            return;
        }
        Font font = line.Heading ? UiFonts.Title : UiFonts.Body;
        // The size is held to at least 1, so a very small scale never asks the font for size zero.
        int size = Math.Max(1, (int)MathF.Round((line.Heading ? HeadingSize : NameSize) * _scale));
        Color color = UiStyle.Color(line.Heading ? UiColorRole.TitleText : UiColorRole.BodyText);
        color.A *= alpha;
        float ascent = font.GetAscent(size);
        // Places the baseline so the glyph box sits in the middle of the line's slot.
        float center = MathF.Round(y + (_lineHeight - font.GetHeight(size)) / 2f + ascent);
        DrawString(font, new Vector2(0f, center), line.Text, HorizontalAlignment.Center, width, size, color);
    }

    /// <summary>The skip's own hold, shown that it is being held.</summary>
    private void DrawHold()
    {
        if (!_prompt.Visible || _closing)
        {
            return;
        }
        float factor = _root.UiScaleFactor;
        // Goes back from root units to screen pixels, since this view draws unscaled.
        Rect2 rect = new(_prompt.Position * factor, _prompt.Size * factor);
        float thickness = MathF.Max(2f, MathF.Round(4f * factor));
        Rect2 bar = new(rect.Position.X, rect.End.Y + MathF.Round(8f * factor), rect.Size.X, thickness);
        DrawRect(bar, UiStyle.Color(UiColorRole.BarTrack));
        if (_hold.Progress > 0f)
        {
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * _hold.Progress, thickness)),
                UiStyle.Color(UiColorRole.Accent));
        }
    }

    /// <summary>A name or a heading, as the text wrote it.</summary>
    private sealed record Line(string Text, bool Heading);
}
