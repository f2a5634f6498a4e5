using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// <summary>
/// The computer terminal: one black window with a header, the message screen at its head, the replies
/// below it and four counters at its foot. The same view is also the message-only feed, which hides the
/// window and shows the feed frame and the return bar instead.
/// </summary>
public partial class UiComputerView : Control
{
    private const float WindowWidth = 1240f;
    private const float WindowHeight = 890f;
    private const float Pad = 36f;
    private const float HeaderTop = 26f;
    private const float HeaderHeight = 44f;
    private const float DividerY = 84f;
    private const float MessageTop = 100f;
    private const float MessageHeight = 330f;
    private const float RepliesTop = 448f;
    private const float RepliesHeight = 272f;
    private const float CounterTop = 738f;
    private const float CounterHeight = 52f;
    private const float CounterGap = 12f;
    private const float ColumnGap = 24f;
    private const float TextInsetX = 30f;
    private const float TextInsetY = 22f;

    public const int TextSize = 26;
    /// Body text is drawn in the accent colour.
    public const UiColorRole TextRole = UiColorRole.Accent;

    // Reply rows: the padding around the text and the gap between rows.
    private const float RowPadding = 3f;
    private const float RowGap = 4f;

    /// The return bar of the message-only feed: 135px above the bottom edge, 1040x58.
    private const float ReturnFromBottom = 135f;
    private const float ReturnBarWidth = 1040f;
    private const float ReturnBarHeight = 58f;

    private readonly UiRoot _root;
    private readonly UiGridBackdrop _backdrop;
    private readonly Control _window;
    private readonly UiText _header;
    private readonly UiTerminalText _message;
    private readonly UiTextList _list;
    private readonly UiText[] _counterLabels = new UiText[4];
    private readonly UiText[] _counterValues = new UiText[4];
    private readonly UiFeedFrame _feedFrame;
    private readonly UiPanel _returnBar;
    private readonly UiText _return;
    private readonly ReplySelection _selection = new();
    // The rows the list draws: their text, for RowText, and the row data handed to the list.
    private readonly List<string> _texts = [];
    private readonly List<UiTextRowData> _rows = [];
    private IReadOnlyList<ConversationReply>? _shown;
    private bool _numbered;
    private PromptGlyphs? _glyphs;
    /// The return-bar label as given, before its 'Enter' is replaced by the glyph.
    private string _returnRaw = "";

    public event Action<int>? Picked;

    public UiComputerView()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _root = new UiRoot { Name = "UiRoot" };
        AddChild(_root);

        _backdrop = new UiGridBackdrop { Name = "Backdrop", MouseFilter = MouseFilterEnum.Ignore };
        _backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _root.AddChild(_backdrop);

        _window = new Control { Name = "Window", MouseFilter = MouseFilterEnum.Ignore };
        _window.SetAnchorsPreset(LayoutPreset.Center);
        // Centred offsets of half the size on each side keep the 1240x890 window centred at any
        // screen size.
        _window.OffsetLeft = -WindowWidth / 2f;
        _window.OffsetRight = WindowWidth / 2f;
        _window.OffsetTop = -WindowHeight / 2f;
        _window.OffsetBottom = WindowHeight / 2f;
        _root.AddChild(_window);

        var frame = new UiPanel { Name = "Frame", Radius = 30, FillAlpha = 1f, MouseFilter = MouseFilterEnum.Ignore };
        Place(frame, 0, 0, WindowWidth, WindowHeight);
        _window.AddChild(frame);

        _header = new UiText
        {
            Name = "Header",
            FontRole = UiFontRole.Title,
            FontSize = 30,
            ColorRole = UiColorRole.TitleText,
            AllCaps = true,
            ShrinkToFit = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The header is inset 8 pixels more than the padding on each side.
        Place(_header, Pad + 8f, HeaderTop, WindowWidth - 2 * (Pad + 8f), HeaderHeight);
        _window.AddChild(_header);

        var divider = new UiDivider
        {
            Name = "Divider",
            ColorRole = UiColorRole.FadedBorder,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Place(divider, Pad, DividerY, WindowWidth - 2 * Pad, 2);
        _window.AddChild(divider);

        // --- The message screen with its scroll indicator.
        AddScreen("MessageScreen", MessageTop, MessageHeight);
        _message = new UiTerminalText
        {
            Name = "Message",
            FontSize = TextSize,
            ColorRole = UiColorRole.Accent,
        };
        Place(_message, Pad + TextInsetX, MessageTop + TextInsetY,
            WindowWidth - 2 * Pad - 2 * TextInsetX, MessageHeight - 2 * TextInsetY);
        _window.AddChild(_message);

        var messageScroll = new UiScrollIndicator { Name = "MessageScroll" };
        // The indicator sits inside the screen's right edge, as tall as the message text.
        Place(messageScroll, WindowWidth - Pad - 34f, MessageTop + TextInsetY, 22, MessageHeight - 2 * TextInsetY);
        _window.AddChild(messageScroll);
        _message.Indicator = messageScroll;

        // --- The replies the player may choose; the rows draw without borders, focus frame or hover light.
        AddScreen("ReplyScreen", RepliesTop, RepliesHeight);
        _list = new UiTextList
        {
            Name = "Replies",
            RowBorders = false,
            FocusFrame = false,
            HoverLight = false,
            FontRole = UiFontRole.Mono,
            FontSize = TextSize,
            Align = HorizontalAlignment.Left,
            TextPadding = RowPadding,
            Gap = RowGap,
        };
        float listX = Pad + 27f;
        // The list ends 8 pixels short of the screen's right edge and is inset 19 pixels top and
        // bottom.
        Place(_list, listX, RepliesTop + 19f, WindowWidth - Pad - 8f - listX, RepliesHeight - 2 * 19f);
        _window.AddChild(_list);
        _list.RowHovered += Point;
        _list.RowPointerMoved += Point;
        _list.RowClicked += index =>
        {
            // A click outside the current rows, including the -1 of no row, never raises Picked.
            if (index >= 0 && index < _selection.Count) Picked?.Invoke(index);
        };

        // --- The four counters, two at the window's left, then two at its right.
        float counterWidth = (WindowWidth - 2 * Pad - ColumnGap) / 2f;
        for (int i = 0; i < 4; i++)
        {
            bool right = i >= 2;
            float x = right ? Pad + counterWidth + ColumnGap : Pad;
            // i % 2 picks the row: counters 0 and 2 sit on the top line, 1 and 3 below.
            float top = CounterTop + (i % 2) * (CounterHeight + CounterGap);

            var frameI = new UiPanel { Name = $"Counter{i}", Radius = 26, BorderRole = UiColorRole.FadedBorder, FillRole = UiColorRole.None, MouseFilter = MouseFilterEnum.Ignore };
            Place(frameI, x, top, counterWidth, CounterHeight);
            _window.AddChild(frameI);

            var tick = new UiPanel { Radius = 7, FillRole = UiColorRole.Accent, MouseFilter = MouseFilterEnum.Ignore };
            // The tick sits at the frame's outer side, left for the left column and right for the
            // right one.
            Place(tick, right ? counterWidth - 22 - 14 : 22, 19, 14, 14);
            frameI.AddChild(tick);

            var labelText = new UiText
            {
                FontRole = UiFontRole.Title,
                FontSize = 22,
                ColorRole = UiColorRole.BodyText,
                AllCaps = true,
                Align = HorizontalAlignment.Center,
                ShrinkToFit = true,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // 110 pixels are kept clear on each side, for the tick and the value.
            Place(labelText, 110, 0, counterWidth - 220, CounterHeight);
            frameI.AddChild(labelText);

            var valueText = new UiText
            {
                FontRole = UiFontRole.Mono,
                FontSize = TextSize,
                ColorRole = UiColorRole.Accent,
                Text = "0",
                Align = right ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The value hugs the inner edge, across from the tick: right-aligned at the left
            // column, left-aligned at the right one.
            Place(valueText, right ? 28 : counterWidth - 28 - 80, 0, 80, CounterHeight);
            frameI.AddChild(valueText);

            _counterLabels[i] = labelText;
            _counterValues[i] = valueText;
        }

        // ---- The message-only frame, hidden until SetFeed.
        _feedFrame = new UiFeedFrame { Name = "FeedFrame", MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _feedFrame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _root.AddChild(_feedFrame);

        // The return bar, shown together with the message-only frame.
        _returnBar = new UiPanel
        {
            Name = "ReturnBar",
            Radius = ReturnBarHeight / 2f,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _returnBar.SetAnchorsPreset(LayoutPreset.CenterBottom);
        _returnBar.OffsetLeft = -ReturnBarWidth / 2f;
        _returnBar.OffsetRight = ReturnBarWidth / 2f;
        _returnBar.OffsetTop = -ReturnFromBottom;
        // The bar's top is 135 above the bottom edge and its bottom 135 - 58 = 77 above it.
        _returnBar.OffsetBottom = -(ReturnFromBottom - ReturnBarHeight);
        _root.AddChild(_returnBar);

        _return = new UiText
        {
            Name = "Return",
            FontRole = UiFontRole.Mono,
            FontSize = TextSize,
            ColorRole = UiColorRole.Accent,
            Align = HorizontalAlignment.Center,
            ShrinkToFit = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _return.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The text is inset by half the bar's height, the radius of its rounded ends, so it stays
        // clear of the curves.
        _return.OffsetLeft = ReturnBarHeight / 2f;
        _return.OffsetRight = -(ReturnBarHeight / 2f);
        _returnBar.AddChild(_return);
    }

    private void AddScreen(string name, float top, float height)
    {
        var screen = new UiPanel
        {
            Name = name,
            Radius = 22,
            BorderRole = UiColorRole.FadedBorder,
            FillAlpha = 1f,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        Place(screen, Pad, top, WindowWidth - 2 * Pad, height);
        _window.AddChild(screen);

        var scanlines = new UiScanlines { Name = "Scanlines", Radius = 22, MouseFilter = MouseFilterEnum.Ignore };
        scanlines.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        screen.AddChild(scanlines);
    }

    private static void Place(Control control, float x, float y, float width, float height)
    {
        // Position and size are set directly, so the control keeps its default anchors.
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(width, height);
    }

    // ---- Content. ------------------------------------------------------

    public void SetHeader(string text) => _header.Text = text;
    public string HeaderText => _header.Text;

    /// The counters' labels; a label too long for its frame shrinks to fit (UiText.ShrinkToFit).
    public void SetCounterNames(string computerUse, string spikes, string repair, string parts)
    {
        _counterLabels[0].Text = computerUse;
        _counterLabels[1].Text = spikes;
        _counterLabels[2].Text = repair;
        _counterLabels[3].Text = parts;
    }

    public void SetCounters(ComputerCounters counters)
    {
        SetValue(0, counters.ComputerSkill);
        SetValue(1, counters.Spikes);
        SetValue(2, counters.RepairSkill);
        SetValue(3, counters.Parts);
    }

    private void SetValue(int index, int value)
    {
        // The invariant culture keeps digits plain in any locale, so 1234 is "1234" with no
        // grouping.
        string text = value.ToString(CultureInfo.InvariantCulture);
        // The text is only set when it differs, so counters that are set every frame do not
        // relayout.
        if (_counterValues[index].Text != text) _counterValues[index].Text = text;
    }

    /// The counter at <paramref name="index"/> as the player reads it, "LABEL=VALUE".
    public string CounterText(int index) => _counterLabels[index].Text + "=" + _counterValues[index].Text;

    public void SetMessage(string text) => _message.Text = text;
    public string MessageText => _message.Text;

    /// The return bar's label; an 'Enter' in it is drawn as the confirm key's glyph when one is available.
    public void SetReturnText(string text)
    {
        _returnRaw = text ?? "";
        UpdateReturn();
    }

    /// The prompt glyphs; the return label is redrawn whenever they change.
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            // The old glyphs are unhooked first so a replaced or cleared instance can no longer
            // redraw this view.
            if (_glyphs != null) _glyphs.Changed -= UpdateReturn;
            _glyphs = value;
            if (_glyphs != null) _glyphs.Changed += UpdateReturn;
            // The label is redrawn at once, so setting Glyphs to null falls back to the plain
            // text.
            UpdateReturn();
        }
    }

    /// The return label, with its first 'Enter' replaced by the inline glyph, or as given without one.
    private void UpdateReturn()
    {
        // The match ignores case, so 'enter' or 'ENTER' in quotes is replaced too; only the first
        // one is, and the quotes go with it.
        int index = _returnRaw.IndexOf("'Enter'", StringComparison.OrdinalIgnoreCase);
        // The glyph is only looked up when the label holds an 'Enter'; without a glyph the label
        // is shown unchanged, quotes and all.
        var glyph = index >= 0 ? _glyphs?.Texture(ReturnPrompt, 128) : null;
        if (index < 0 || glyph is null)
        {
            _return.InlineGlyph = null;
            _return.Text = _returnRaw;
            return;
        }
        _return.InlineGlyph = glyph;
        // U+FFFC is the object replacement character, marking where the inline glyph is drawn. For
        // "Press 'Enter' to return" index is 6 and the slice after it starts at 13.
        _return.Text = _returnRaw[..index] + "\uFFFC" +
                       _returnRaw[(index + "'Enter'".Length)..];
    }

    private static readonly Prompt ReturnPrompt = new("", PadButton.South, null, InputContexts.PCGUI, "RETURN");

    /// The game data the prompt glyphs are loaded from when the view enters the tree.
    public GameData? GlyphData { get; set; }

    public override void _EnterTree()
    {
        // Glyphs set from outside are kept; only an empty slot is filled from GlyphData.
        if (GlyphData is not null && _glyphs is null)
            Glyphs = new PromptGlyphs(GlyphData, InputMode.Instance);
    }

    public override void _ExitTree()
    {
        // The instance is held before clearing so it is unhooked from Changed before it is
        // disposed. Any glyphs are disposed here, including ones set from outside.
        var glyphs = _glyphs;
        Glyphs = null;
        glyphs?.Dispose();
    }

    public bool FeedShown => _feedFrame.Visible;

    /// Switches between the message-only frame with its return bar and the full window.
    public void SetFeed(bool feed)
    {
        // Calling again with the current mode does nothing, so visibility changed elsewhere is not
        // forced back.
        if (feed == _feedFrame.Visible) return;
        _feedFrame.Visible = feed;
        _returnBar.Visible = feed;
        _backdrop.Visible = !feed;
        _window.Visible = !feed;
    }

    public Rect2 WindowRect
    {
        get
        {
            var global = _window.GetGlobalRect();
            // Only the size is scaled by the UI factor, not the position.
            return new Rect2(global.Position, global.Size * _root.UiScaleFactor);
        }
    }

    /// The replies' rows, in screen pixels.
    public Rect2 ListRect
    {
        get
        {
            var global = _list.GetGlobalRect();
            return new Rect2(global.Position, global.Size * _root.UiScaleFactor);
        }
    }

    /// The return bar, in screen pixels.
    public Rect2 ReturnRect
    {
        get
        {
            var global = _returnBar.GetGlobalRect();
            return new Rect2(global.Position, global.Size * _root.UiScaleFactor);
        }
    }

    public int Selected => _selection.Selected;
    public int Count => _selection.Count;
    public bool Numbered => _numbered;

    /// The replies as the player reads them, numbers and all, 0-based. "" out of range.
    public string RowText(int index) => index >= 0 && index < _texts.Count ? _texts[index] : "";

    /// The hotkey of numbered row <paramref name="number"/>, 1-based.
    public int NumberKey(int number) => _selection.NumberKey(number);

    // ---- Replies. ------------------------------------------------------

    /// Shows at most 20 replies; a positive <paramref name="select"/> selects that row. Showing the same
    /// list again does nothing.
    public void Show(IReadOnlyList<ConversationReply> replies, int select = -1)
    {
        // Identity, not content, decides a repeat: the same list instance returns at once and
        // keeps the selection and scroll, while an equal but new list is rebuilt and reset.
        if (ReferenceEquals(replies, _shown)) return;
        _shown = replies;
        // Rows past the twentieth are never shown or pickable; the selection, row texts and list
        // rows all use this capped count, so 25 replies give 20 rows.
        int count = Math.Min(replies.Count, 20);
        _numbered = PelbeniaUi.ShowsReplyNumbers;
        _selection.Reset(count);
        // Only a positive index is passed on, so select 0 leaves the selection as Reset left it,
        // the same as the default -1.
        if (select > 0) _selection.Select(select);
        BuildRows();
        _list.ScrollToTop();
        _list.FocusedIndex = _selection.Selected;

        // Once laid out, select the row under the pointer, if these replies are still the ones shown.
        if (count > 0 && select < 0)
            Callable.From(() =>
            {
                // By the time this runs another list may be shown or the list freed, and selecting
                // from a stale layout would pick the wrong row.
                if (ReferenceEquals(_shown, replies) && IsInstanceValid(_list)) Point(_list.RowAtPointer());
            }).CallDeferred();
    }

    /// Clears the replies, their rows and the message.
    public void Forget()
    {
        _shown = null;
        _selection.Clear();
        _texts.Clear();
        _rows.Clear();
        // The list is given the now empty rows, so no stale row can be drawn or clicked.
        _list.SetRows(_rows);
        _message.Text = "";
    }

    /// Rebuilds the rows when the reply-number setting has changed.
    public void RefreshNumbers()
    {
        bool numbered = PelbeniaUi.ShowsReplyNumbers;
        if (numbered == _numbered) return;
        _numbered = numbered;
        // With no replies there are no rows to renumber; the new setting is still stored and the
        // next Show reads it again.
        if (_selection.Count > 0) BuildRows();
    }

    private void BuildRows()
    {
        // After Forget the count is 0, so the empty fallback is never indexed.
        var replies = _shown ?? [];

        _texts.Clear();
        _rows.Clear();
        for (int i = 0; i < _selection.Count; i++)
        {
            // The loop runs to the capped count, which never exceeds the replies shown.
            string text = ReplySelection.RowText(i, replies[i].Text, _numbered);
            _texts.Add(text);
            _rows.Add(new UiTextRowData(text, UiColorRole.Accent, ""));
        }
        _list.SetRows(_rows);
    }

    // ---- Reading. ------------------------------------------------------

    /// Moves the selection by <paramref name="delta"/>; false when there are no replies.
    public bool Move(int delta)
    {
        if (_selection.Count == 0) return false;
        // True is returned even when the selection did not move, so callers can tell "no replies"
        // apart from "at the end".
        if (_selection.Move(delta)) Changed();
        return true;
    }

    private void Point(int index)
    {
        // Hover and pointer movement would steal the selection from the pad, so pointing is
        // ignored while the pad is in use.
        if (InputMode.PadInUse) return; // the pad keeps the selection while it is in use

        // Sound and focus follow only a selection that actually changed, so resting the pointer on
        // the selected row stays silent.
        if (!_selection.Select(index)) return;
        Changed();
    }

    private void Changed()
    {
        GuiControlNode.PlaySound(1);
        _list.FocusedIndex = _selection.Selected;
    }
}
