using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>The dialog shell: title, optional icon, body text or hosted content, and one or two
/// rows of clickable prompt bars for its buttons. Instantiate it from <see cref="ScenePath"/>.</summary>
[Tool, GlobalClass]
public partial class UiDialogBox : Control, IUiProbeParts
{
    /// <summary>
    /// Create loads this scene, so the node paths read in _Ready must exist in it.
    /// </summary>
    public const string ScenePath = "res://Ui/Components/DialogBox.tscn";

    public const float IconSize = 72f;

    /// <summary>The window's corner radius.</summary>
    public const float CornerRadius = 30f;

    public (Control, Rect2)? ProbePart(string kind, int index)
    {
        if (kind != "action") return null;
        // Only the rows shown by the last Open are searched. Hidden bars past _rows may keep stale
        // slot lists, and those must not answer a probe.
        for (var row = 0; row < _rows; row++)
        {
            var entry = _rowActions[row].IndexOf(index);
            // The index is a button slot, not a position in the bar. The entry found within the
            // row gives the rectangle.
            if (entry >= 0) return (_bars[row],
                _bars[row].EntryRect(entry));
        }
        return null;
    }

    /// <summary>
    /// Probe indices cover every button slot, 0 to ButtonCount-1.
    /// </summary>
    public string ProbeParts => UiProbeParts.Range("action", _specs.Count);

    /// <summary>Size the box to hosted content instead of leaving its width to the layout.</summary>
    public bool FitContent { get; set; }

    // The title as drawn, read by Describe.
    private string _title = "";
    // The title a query reports when the opener gives one of its own.
    private string? _queryTitle;

    public UiPanel? Window { get; private set; }
    public UiImage? Icon { get; private set; }
    public UiText? Title { get; private set; }
    public UiDescriptionPanel? Body { get; private set; }
    /// <summary>The node hosted content is placed under.</summary>
    public Control? Content { get; private set; }

    /// <summary>The number of buttons the last <see cref="Open"/> was given; an index always
    /// means the slot Open was given.</summary>
    public int ButtonCount => _specs.Count;
    public int CancelIndex => _cancel;

    /// <summary>
    /// An out-of-range index yields an empty label rather than throwing.
    /// </summary>
    public string ButtonLabel(int index)
        => index < 0 || index >= _specs.Count ? "" : _specs[index].Label.ToUpperInvariant();

    /// <summary>A button's name in a query of this box — its query label when one was given,
    /// else <see cref="ButtonLabel"/>.</summary>
    private string QueryLabel(int index)
    {
        var query = _specs[index].QueryLabel;
        return (query is null ? ButtonLabel(index) : query.ToUpperInvariant());
    }

    /// <summary>The number of hint rows the last <see cref="Open"/> showed.</summary>
    public int HintRows => _rows;

    private readonly List<ButtonSpec> _specs = [];
    private int _cancel = -1;
    private int _rows;
    private Control? _buttonArea;
    private Control? _hosted;
    private Vector2 _hostedSize;
    private BoxIcon? _icon;

    private readonly List<UiPromptBar> _bars = [];
    private readonly List<List<int>> _rowActions = [];

    public static UiDialogBox Create() => GD.Load<PackedScene>(ScenePath).Instantiate<UiDialogBox>();

    /// <summary>Invoked when a button is pressed: its index, and whether it was clicked rather
    /// than chosen through <see cref="Nav"/>.</summary>
    public event Action<int, bool>? ButtonPressed;
    /// <summary>Invoked when the cursor rests on an enabled button.</summary>
    public event Action<int>? ButtonHovered;

    public override void _Ready()
    {
        Window = GetNodeOrNull<UiPanel>("Window");
        Icon = GetNodeOrNull<UiImage>("Window/Icon");
        Title = GetNodeOrNull<UiText>("Window/Title");
        Body = GetNodeOrNull<UiDescriptionPanel>("Window/Body");
        Content = GetNodeOrNull<Control>("Window/Content");
        _buttonArea = GetNodeOrNull<Control>("Window/Buttons");
        if (Engine.IsEditorHint())
            return;
        // Stop keeps clicks on the box from reaching controls beneath it. The editor preview is
        // left with its default filter.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _EnterTree()
    {
        // Subscribing on enter and unsubscribing on exit keeps the viewport from holding a handler
        // of a box outside the tree.
        if (!Engine.IsEditorHint())
            GetViewport().SizeChanged += OnViewportResized;
    }

    public override void _ExitTree()
    {
        // Detach from the glyph source before leaving the tree: the source can outlive this box,
        // and a dialog that has left must not keep invalidating its bars.
        Glyphs = null;
        if (!Engine.IsEditorHint())
            GetViewport().SizeChanged -= OnViewportResized;
    }

    /// <summary>
    /// The layout is deferred, so it runs after the resize has been applied rather than inside the
    /// signal. A hidden box skips it and is laid out on its next Open.
    /// </summary>
    private void OnViewportResized() => Callable.From(LayIfVisible).CallDeferred();

    private void LayIfVisible()
    {
        if (Visible)
            Lay();
    }

    private PromptGlyphs? _glyphs;
    private Action? _glyphsChanged;

    /// <summary>Every prompt bar's glyph source, also handed to the body text. The visible bars
    /// are laid out again when the source changes. Unsubscribed on exit.</summary>
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            // Unsubscribing from the old source before replacing it keeps a box from being
            // notified by two sources at once.
            if (_glyphs is not null && _glyphsChanged is not null)
                _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // The same delegate instance is kept for the box's lifetime, so the -= above removes
            // exactly what an earlier += added.
            _glyphsChanged ??= OnGlyphsChanged;
            if (_glyphs is not null)
                _glyphs.Changed += _glyphsChanged;
            foreach (var bar in _bars)
                bar.Glyphs = value;
            if (Body is not null)
                Body.Glyphs = value;
        }
    }

    private void OnGlyphsChanged()
    {
        // A hidden box skips this work. Open lays it out anew anyway.
        if (!Visible)
            return;
        // The images may be a different size, so the bars' minimum widths follow.
        foreach (var bar in _bars)
            bar.UpdateMinimumSize();
        Lay();
    }

    /// <summary>Shows the box with its title, text, icon, buttons and optional hosted content.
    /// <paramref name="oneHintRow"/> puts every button in a single hint row.</summary>
    public void Open(string title, string text, BoxIcon? icon,
        IReadOnlyList<ButtonSpec> buttons, int cancelIndex = -1,
        Control? content = null, Vector2 contentSize = default, bool centreText = false,
        bool oneHintRow = false, string? queryTitle = null)
    {
        // An empty query title counts as none, so Describe falls back to the drawn title.
        _queryTitle = string.IsNullOrEmpty(queryTitle) ? null : queryTitle.ToUpperInvariant();
        _centreText = centreText;
        _oneHintRow = oneHintRow;
        // The title is drawn uppercase.
        if (Title is not null) Title.Text = _title = string.IsNullOrEmpty(title) ? "" : title.ToUpperInvariant();
        if (Body is not null) Body.Text = text ?? "";
        _icon = icon;
        if (Icon is not null && icon is { } spec) Icon.TintRole = spec.Tint;
        SetContent(content, contentSize);

        _specs.Clear();
        _specs.AddRange(buttons);
        // A cancel index outside the button list becomes -1, so Back falls back to slot 0 and
        // Describe reports cancel=-1.
        _cancel = cancelIndex >= 0 && cancelIndex < _specs.Count ? cancelIndex : -1;
        SetHints();

        Visible = true;
        Lay();
    }

    private bool _oneHintRow;

    private void SetHints()
    {
        if (_oneHintRow)
        {
            // In single-row mode every slot goes into bar 0 in slot order, including the pad
            // action buttons.
            _rows = 0;
            ShowRow(Enumerable.Range(0, _specs.Count).ToList());
            for (var row = _rows; row < _bars.Count; row++)
                _bars[row].Visible = false;
            return;
        }
        // The buttons on the two action pads go in the last row; every other button goes in a
        // row above them.
        var ok = Find(PadButton.South);
        var else_ = Find(PadButton.East);
        var others = new List<int>();
        for (var i = 0; i < _specs.Count; i++)
            if (i != ok && i != else_)
                others.Add(i);
        var actions = new List<int>(2);
        // The accept button comes before the back button in the action row, whatever their order
        // among the slots.
        if (ok >= 0)
            actions.Add(ok);
        if (else_ >= 0)
            actions.Add(else_);

        _rows = 0;
        // An empty row is never created, so _rows is 0, 1 or 2 in this mode.
        if (others.Count > 0)
            ShowRow(others);
        if (actions.Count > 0)
            ShowRow(actions);
        // Bars left over from an earlier, larger set of rows hide.
        for (var row = _rows; row < _bars.Count; row++)
            _bars[row].Visible = false;
    }

    private void ShowRow(List<int> actions)
    {
        var row = _rows++;
        // Bars are created lazily and reused across opens. A new one is only added when the row
        // count first exceeds the bars made so far.
        if (row == _bars.Count)
        {
            var bar = new UiPromptBar
            {
                Name = $"Hints{row}", Vertical = false, Glyphs = _glyphs,
                Clickable = true, MouseButtons = true,
            };
            // The handler captures this call's row, not the bar, and reads _rowActions at event
            // time. A reused bar therefore maps its entry to whatever button slots the latest
            // SetHints put in that row.
            bar.PromptPressed += entry => Press(_rowActions[row][entry], true);
            bar.PromptHovered += entry =>
            {
                var key = _rowActions[row][entry];
                // Hovering a disabled button raises no event, matching Press, which ignores
                // disabled slots.
                if (!_specs[key].Disabled)
                    ButtonHovered?.Invoke(key);
            };
            _buttonArea?.AddChild(bar);
            _bars.Add(bar);
            _rowActions.Add([]);
        }
        _rowActions[row].Clear();
        _rowActions[row].AddRange(actions);

        var prompts = new List<Prompt>(actions.Count);
        foreach (var k in actions)
        {
            var spec = _specs[k];
            // A button without a prompt of its own shows its label alone; the bar draws labels
            // uppercase.
            prompts.Add((spec.Prompt ?? new Prompt(spec.Label)) with
            {
                Label = spec.Label.ToUpperInvariant(),
                Disabled = spec.Disabled,
            });
        }

        _bars[row].SetPrompts(prompts);
        _bars[row].Visible = true;
    }

    /// <summary>Answers a button's slot — a navigation key or a click — unless it is out of
    /// range or disabled.</summary>
    private void Press(int index, bool clicked)
    {
        // Clicks and navigation both pass through here, so out-of-range and disabled slots never
        // reach ButtonPressed.
        if (index >= 0 && index < _specs.Count && !_specs[index].Disabled)
            ButtonPressed?.Invoke(index, clicked);
    }

    private int Find(PadButton pad)
    {
        for (var i = 0; i < _specs.Count; i++)
            if (_specs[i].Prompt?.Pad == pad)
                return i;
        return -1;
    }

    private void SetContent(Control? content, Vector2 size)
    {
        // Detach an old host that this box still holds before taking the new one.
        if (_hosted != null && _hosted != content && GodotObject.IsInstanceValid(_hosted) &&
            _hosted.GetParent() == Content)
            Content!.RemoveChild(_hosted);
        _hosted = content;
        // Without content, the size is reset to zero, so a stale content size cannot affect the
        // layout.
        _hostedSize = content is null ? Vector2.Zero : size;
        if (content != null && Content != null && content.GetParent() != Content)
        {
            // New content is taken from any parent it has, so it is never added while parented
            // elsewhere.
            content.GetParent()?.RemoveChild(content);
            Content.AddChild(content, false, Node.InternalMode.Disabled);
        }
    }

    /// <summary>Scrolls the body text by the given amount.</summary>
    public void ScrollBody(float referencePixels)
        => Body?.ScrollBy(referencePixels);

    /// <summary>Button navigation: a command presses the button whose prompt carries the
    /// matching pad; a command with no such button is not handled. Accept falls back to the
    /// first button other than the cancel one, Back to the cancel button or the first.</summary>
    public bool Nav(UiNavCommand command)
    {
        if (!Visible || _specs.Count == 0)
            return false;
        int index;
        switch (command)
        {
            case UiNavCommand.Accept:
                index = Find(PadButton.South);
                // The loop stops at the first slot that is not the cancel one, because index stops
                // being negative. With three buttons and cancel 0, Accept presses slot 1. With one
                // button that is also the cancel, index stays -1 and Accept is not handled.
                for (var i = 0; i < _specs.Count && index < 0; i++)
                    if (i != _cancel) index = i;
                break;
            case UiNavCommand.Back:
                // With no cancel button, Back presses slot 0 even when it carries no Back pad.
                index = _cancel >= 0 ? _cancel : 0;
                break;
            case UiNavCommand.Secondary:
                index = Find(PadButton.West);
                break;
            case UiNavCommand.Tertiary:
                index = Find(PadButton.North);
                break;
            case UiNavCommand.Start:
                index = Find(PadButton.Start);
                break;
            default:
                return false;
        }
        if (index < 0)
            return false;
        Press(index, false);
        return true;
    }

    /// <summary>Breaks a title into lines, filling each line as far as the width holds.</summary>
    private static string BreakTitle(string title, float width, int size)
    {
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<List<string>> { new() };
        foreach (var word in words)
        {
            var line = lines[^1];
            // The first word on a line is always placed, even when it alone is wider than the
            // width. A new line is only started when the line already holds a word.
            if (line.Count > 0 &&
                UiFonts.Width(UiFonts.Title, string.Join(' ', line) + " " + word, size) > width)
                lines.Add(line = []);
            line.Add(word);
        }
        // Keep a single word from standing alone on the last line: pull words down from the
        // line before while they still fit.
        if (lines.Count > 1)
        {
            var last = lines[^1];
            var previous = lines[^2];
            // The line before must keep at least two words, so pulling words down cannot leave a
            // lone word there instead. For example, "A B C" over "D" becomes "A B" over "C D" if
            // that fits.
            while (last.Count < 2 && previous.Count > 2 &&
                   UiFonts.Width(UiFonts.Title,
                       previous[^1] + " " + string.Join(' ', last), size) <= width)
            {
                last.Insert(0, previous[^1]);
                previous.RemoveAt(previous.Count - 1);
            }
        }
        return string.Join('\n', lines.ConvertAll(l => string.Join(' ', l)));
    }

    /// <summary>Sizes the window to its icon, title, text, hosted content and hint rows
    /// (<see cref="DialogBoxLayout.Lay"/>), centres it on the box and places every part.</summary>
    private void Lay()
    {
        if (Window is null) return;
        var titleSize = Title?.FontSize ?? UiStyle.TitleSize;
        var inner = DialogBoxLayout.BaseWidth - DialogBoxLayout.Padding * 2;
        if (Title is not null) Title.Text = BreakTitle(_title, inner, titleSize);
        var titleLines = _title.Length == 0 ? 0 : Title?.Text.Split('\n').Length ?? 0;
        var titleHeight = (int)MathF.Ceiling(titleLines * UiFonts.Title.GetHeight(titleSize));
        var text = Body?.Text ?? "";
        var line = UiDescriptionPanel.LineHeight;
        float buttonWidth = 0, buttonHeight = 0;
        for (var row = 0; row < _rows; row++)
        {
            var size = _bars[row].GetCombinedMinimumSize();
            buttonWidth = MathF.Max(buttonWidth, size.X);
            buttonHeight = MathF.Max(buttonHeight, size.Y);
        }
        var parts = new DialogBoxLayout.Parts(
            _icon is null ? 0 : (int)IconSize, titleHeight, (int)MathF.Ceiling(line), text.Length > 0,
            (int)MathF.Ceiling(_hostedSize.X), (int)MathF.Ceiling(_hostedSize.Y),
            _rows, (int)MathF.Ceiling(buttonHeight), (int)MathF.Ceiling(buttonWidth),
            FitContent && _hosted is not null ? (int)MathF.Ceiling(_hostedSize.X) + DialogBoxLayout.Padding * 2 : 0,
            _rows > 0);
        // The text's line count at a width, from the body's own measure.
        var result = DialogBoxLayout.Lay(parts, width => (int)MathF.Ceiling(UiDescriptionPanel.MeasureText(text, width) / line));

        Window.Size = new Vector2(result.Width, result.Height);
        Window.Position = ((Size - Window.Size) / 2f).Round();
        if (Icon is not null && _icon is { } icon)
            Icon.Texture = icon.Art ?? UiArt.Get(icon.Folder, icon.Name, (int)IconSize);
        Place(Icon, result.Icon, _icon is not null);
        Place(Title, result.Title, titleLines > 0);
        if (Body is not null) Body.TextAlign = _centreText ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        Place(Body, result.Text, text.Length > 0);
        Place(Content, result.Content, _hosted is not null);
        if (_hosted is not null) _hosted.Size = new Vector2(result.Content.Width, result.Content.Height);
        if (_buttonArea is not null && result.Buttons.Length > 0)
        {
            var first = result.Buttons[0];
            var last = result.Buttons[^1];
            Place(_buttonArea, new DialogBoxLayout.Box(first.X, first.Y, first.Width, last.Y + last.Height - first.Y), true);
            // Each row's bar sits in its button box, relative to the button area.
            for (var row = 0; row < _rows; row++)
            {
                var box = result.Buttons[row];
                Place(_bars[row], new DialogBoxLayout.Box(0, box.Y - first.Y, box.Width, box.Height), true);
            }
        }
        else if (_buttonArea is not null) _buttonArea.Visible = false;
    }

    private static void Place(Control? control, DialogBoxLayout.Box box, bool shown)
    {
        if (control is null) return;
        control.Visible = shown;
        control.Position = new Vector2(box.X, box.Y);
        control.Size = new Vector2(box.Width, box.Height);
    }

    /// <summary>The dialog's state as one line: its title, icon, buttons, cancel index, size,
    /// hosted content, text alignment and hint rows in display order.</summary>
    public string Describe()
    {
        // A hidden box reports only shown=0. The other fields describe the last Open and are left
        // out.
        if (!Visible)
            return "dialog: shown=0";
        var words = new string[_specs.Count];
        for (var i = 0; i < _specs.Count; i++)
            words[i] = QueryLabel(i);
        // The hints in display order, disabled ones marked.
        var hints = new string[_rows];
        // Rows are listed top to bottom, joined by ";", with each row's slots in their shown
        // order.
        for (var row = 0; row < _rows; row++)
            hints[row] = string.Join("|", _rowActions[row]
                .Select(i => QueryLabel(i) + (_specs[i].Disabled ? "(dim)" : "")));
        var size = Window?.Size ?? Vector2.Zero;
        return
            $"dialog: shown=1 title=\"{_queryTitle ?? _title}\" icon={_icon?.Label ?? "none"} " +
            $"buttons={string.Join("|", words)} " +
            $"cancel={_cancel} size={size.X:0}x{size.Y:0} " +
            $"content={(_hosted is not null ? 1 : 0)} " +
            $"align={(Body is { TextAlign: HorizontalAlignment.Center } ? "centre" : "left")} " +
            $"hintrows={string.Join(";", hints)}";
    }

    private bool _centreText;

    public readonly record struct ButtonSpec(string Label, Prompt? Prompt, bool Disabled = false, string? QueryLabel = null)
    {
        public string Label { get; init; } = Label;

        public Prompt? Prompt { get; init; } = Prompt;

        public bool Disabled { get; init; } = Disabled;

        /// <summary>The button's name in a query, else <see cref="ButtonLabel"/> is used. The hint
        /// bars always show <see cref="Label"/>.</summary>
        public string? QueryLabel { get; init; } = QueryLabel;
    }

    /// <summary>The box's icon: the folder and name its art resolves from, its tint and,
    /// optionally, art already loaded.</summary>
    public readonly record struct BoxIcon(string Folder, string Name, UiColorRole Tint)
    {
        public Texture2D? Art { get; init; }

        /// <summary>A per-game art icon, drawn untinted.</summary>
        public static BoxIcon Game(string resRef, Texture2D? art) => new("game", resRef, UiColorRole.None) { Art = art };

        /// <summary>A tab icon, tinted with the accent colour.</summary>
        public static BoxIcon Tab(string name) => new("tabs", name, UiColorRole.Accent);

        /// <summary>The generic light/dark icon, tinted for the given side.</summary>
        public static BoxIcon Side(bool light) => new("icons", "lightdark", light ? UiColorRole.LightSide : UiColorRole.DarkSide);

        /// <summary>The icon's name as reported: a tab's name, the side for a side icon, else its name.</summary>
        public string Label => Folder == "tabs" ? Name : Tint == UiColorRole.LightSide ? "lightside" : Tint == UiColorRole.DarkSide ? "darkside" : Name;
    }
}
