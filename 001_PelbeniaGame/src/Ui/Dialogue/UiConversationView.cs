using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// <summary>
/// The Pelbenia look of a conversation: the spoken line and the replies. The classic layout puts both in the
/// dialogue bars its owner lays out; the modern one draws no bars and shows the line as a subtitle with the
/// replies on a panel above it. The view is unscaled: everything is placed and sized in screen pixels.
/// </summary>
public partial class UiConversationView : Control
{
    /// Around a row's text and between rows, in the frame's native units.
    private const float RowPadding = 4f;
    private const float RowGap = 2f;

    /// The modern subtitle's share of the screen's width, and its gap to the bottom edge in UI pixels.
    private const float ModernWidthShare = 0.7f;
    private const float ModernBottom = 60f;
    /// The modern reply panel's inset around its rows and its gap to the subtitle, in UI pixels.
    private const float ModernPad = 18f;
    /// The modern reply panel fades at this much alpha a second.
    private const float FadeRate = 6f;

    private readonly UiText _line;
    private readonly UiPanel _panel;
    private readonly UiTextList _list;
    private readonly ReplySelection _selection = new();
    // The rows the list draws: their text, for RowText, and the row data handed to the list.
    private readonly List<string> _texts = [];
    private readonly List<UiTextRowData> _rows = [];
    private IReadOnlyList<ConversationReply>? _shown;
    private bool _numbered;
    private float _panelAlpha;

    public event Action<int>? Picked;

    public UiConversationView()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _panel = new UiPanel { Name = "ReplyPanel", Radius = UiStyle.PanelRadius, FillAlpha = 0.85f, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_panel);

        _line = new UiText
        {
            Name = "Line",
            FontRole = UiFontRole.Conversation,
            ColorRole = UiColorRole.BodyText,
            Wrap = true,
            Align = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        AddChild(_line);

        _list = new UiTextList
        {
            Name = "Replies",
            RowBorders = false,
            HoverLight = false,
            Caps = false,
            FontRole = UiFontRole.Conversation,
            Align = HorizontalAlignment.Left,
            MinRowHeight = 0f,
            Visible = false,
        };
        AddChild(_list);
        _list.RowHovered += Point;
        _list.RowPointerMoved += Point;
        _list.RowClicked += index =>
        {
            // A click outside the current rows, including the -1 of no row, never raises Picked.
            if (index >= 0 && index < _selection.Count) Picked?.Invoke(index);
        };
    }

    // ---- What is shown. ------------------------------------------------

    public string LineText => _line.Text;
    /// Where the line was last placed: "message", "top" or "modern".
    public string LinePlace { get; private set; } = "message";
    public bool LineVisible => _line.Visible && _line.Text.Length > 0;
    /// True while the modern strip is the layout placed.
    public bool Modern { get; private set; }
    /// The line's text size in UI pixels, from the smaller-text setting.
    public int LineSize => PelbeniaUi.Options?.Pelbenia.SmallerConversationText == true
        ? UiStyle.SmallConversationSize : UiStyle.ConversationSize;
    public Rect2 LineRect => _line.GetGlobalRect();
    public bool ListVisible => _list.Visible;
    public Rect2 ListRect => _list.GetGlobalRect();
    /// More rows above or below the ones in view.
    public bool CueUp => _list.Visible && _list.CanScrollUp;
    public bool CueDown => _list.Visible && _list.CanScrollDown;

    public int Selected => _selection.Selected;
    public int Count => _selection.Count;
    public bool Numbered => _numbered;

    /// The replies as the player reads them, numbers and all, 0-based. "" out of range.
    public string RowText(int index) => index >= 0 && index < _texts.Count ? _texts[index] : "";

    /// The hotkey of numbered row <paramref name="number"/>, 1-based.
    public int NumberKey(int number) => _selection.NumberKey(number);

    public void SetLine(string text) => _line.Text = text;

    /// Shows the replies; <paramref name="select"/> selects that row when it is one. Showing the same list
    /// again does nothing.
    public void Show(IReadOnlyList<ConversationReply> replies, int select = -1)
    {
        // Identity decides a repeat, so the same list keeps its selection and scroll.
        if (ReferenceEquals(replies, _shown)) return;
        _shown = replies;
        _numbered = PelbeniaUi.ShowsReplyNumbers;
        _selection.Reset(replies.Count);
        if (select >= 0) _selection.Select(select);
        BuildRows();
        _list.ScrollToTop();
        _list.FocusedIndex = _selection.Selected;
    }

    /// Clears the line, the replies and their rows.
    public void Forget()
    {
        _shown = null;
        _selection.Clear();
        _texts.Clear();
        _rows.Clear();
        _list.SetRows(_rows);
        _line.Text = "";
    }

    /// Rebuilds the rows when the reply-number setting has changed.
    public void RefreshNumbers()
    {
        bool numbered = PelbeniaUi.ShowsReplyNumbers;
        if (numbered == _numbered) return;
        _numbered = numbered;
        if (_selection.Count > 0) BuildRows();
    }

    private void BuildRows()
    {
        var replies = _shown ?? [];
        _texts.Clear();
        _rows.Clear();
        for (int i = 0; i < _selection.Count; i++)
        {
            string text = ReplySelection.RowText(i, replies[i].Text, _numbered);
            _texts.Add(text);
            _rows.Add(new UiTextRowData(text, UiColorRole.Accent, ""));
        }
        _list.SetRows(_rows);
    }

    // ---- Layout. -------------------------------------------------------

    /// The UI scale a view of <paramref name="width"/> by <paramref name="height"/> has at the 100 % setting.
    private static float ScaleAt100(int width, int height) => UiScale.Factor(width, height, 100);

    /// One row's pitch, in screen pixels, for text of <paramref name="px"/> and a frame of scale <paramref name="k"/>.
    private float RowPitch(int px, float k)
    {
        var font = UiStyle.Font(UiFontRole.Conversation, px);
        // The list's rows are one font line plus 12 pixels tall.
        return MathF.Ceiling(font.GetHeight(px) + 12f) + MathF.Round(RowGap * k);
    }

    private static int Px(int size, float scale) => Math.Max(1, (int)MathF.Round(size * scale));

    /// The row pitch of a view that size at the 100 % UI scale: what the bars are sized for.
    public float RowPitchAt100(int width, int height) => RowPitch(Px(LineSize, ScaleAt100(width, height)), 1f);

    /// The height the shown rows take at frame scale <paramref name="scale"/>, at most <paramref name="most"/>.
    public float ListHeight(float scale, float most)
    {
        var vp = GetViewport();
        float ui = vp is null ? 1f : PelbeniaUi.Scale(vp);
        return MathF.Max(0f, MathF.Min(most, _selection.Count * RowPitch(Px(LineSize, ui), scale)));
    }

    /// The classic layout: the line in the message band or on the top line, the rows in
    /// <paramref name="rows"/>; both show only once the bars are in.
    public void Place(ScreenRect? message, ScreenRect? topLine, ScreenRect rows, float scale, bool arrived, bool choosing)
    {
        Modern = false;
        _panel.Visible = false;
        float ui = PelbeniaUi.Scale(GetViewport());
        int px = Px(LineSize, ui);
        _line.FontSize = px;
        _line.OutlineWidth = 0f;
        if (message is { } m)
        {
            SetRect(_line, m);
            _line.VAlign = VerticalAlignment.Top;
            LinePlace = "message";
        }
        else if (topLine is { } t)
        {
            SetRect(_line, t);
            _line.VAlign = VerticalAlignment.Bottom;
            LinePlace = "top";
        }
        _line.Visible = arrived;
        SetList(px, scale);
        SetRect(_list, rows);
        _list.Visible = choosing;
    }

    /// The modern layout: the line as a subtitle near the bottom edge, the rows on a panel above it
    /// that fades in while <paramref name="choosing"/>.
    public void PlaceModern(bool arrived, bool choosing, double delta)
    {
        Modern = true;
        LinePlace = "modern";
        var size = Size;
        float ui = PelbeniaUi.Scale(GetViewport());
        int px = Px(LineSize, ui);
        float width = MathF.Floor(size.X * ModernWidthShare);
        float x = MathF.Floor((size.X - width) / 2f);
        var font = UiStyle.Font(UiFontRole.Conversation, px);
        float lineHeight = MathF.Max(font.GetHeight(px), UiText.WrappedHeight(font, _line.Text, width, px));
        float lineTop = size.Y - ModernBottom * ui - lineHeight;
        _line.FontSize = px;
        _line.OutlineWidth = 2f;
        _line.VAlign = VerticalAlignment.Bottom;
        _line.Position = new Vector2(x, lineTop);
        _line.Size = new Vector2(width, lineHeight);
        _line.Visible = arrived;

        float pad = ModernPad * ui;
        SetList(px, ui);
        float listHeight = MathF.Min(_selection.Count * RowPitch(px, ui), lineTop / 2f);
        float panelTop = lineTop - pad - listHeight - 2f * pad;
        _panel.Position = new Vector2(x, panelTop);
        _panel.Size = new Vector2(width, listHeight + 2f * pad);
        _list.Position = new Vector2(x + pad, panelTop + pad);
        _list.Size = new Vector2(width - 2f * pad, listHeight);
        // A layout with no time passed (a resize) jumps straight to the end of the fade.
        float target = choosing ? 1f : 0f;
        _panelAlpha = delta > 0 ? Mathf.MoveToward(_panelAlpha, target, (float)delta * FadeRate) : target;
        _panel.Visible = _list.Visible = _panelAlpha > 0f;
        _panel.Modulate = _list.Modulate = new Color(1f, 1f, 1f, _panelAlpha);
    }

    private void SetList(int px, float k)
    {
        _list.FontSize = px;
        _list.TextPadding = MathF.Round(RowPadding * k);
        _list.Gap = MathF.Round(RowGap * k);
        _list.Modulate = Colors.White;
    }

    private static void SetRect(Control control, ScreenRect r)
    {
        control.Position = new Vector2(r.X, r.Y);
        control.Size = new Vector2(r.Width, r.Height);
    }

    // ---- Reading. ------------------------------------------------------

    /// Moves the selection by <paramref name="delta"/>; false when there are no replies.
    public bool Move(int delta)
    {
        if (_selection.Count == 0) return false;
        if (_selection.Move(delta)) Changed();
        return true;
    }

    private void Point(int index)
    {
        // The pad keeps the selection while it is in use.
        if (InputMode.PadInUse) return;
        if (!_selection.Select(index)) return;
        Changed();
    }

    private void Changed()
    {
        GuiControlNode.PlaySound(1);
        _list.FocusedIndex = _selection.Selected;
    }
}
