using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The campaign status-summary dialog. Gameplay queues summaries in the world's status summary,
/// and the window flushes the queue. A flush without rows, or with the option off, only plays the
/// sounds, the alignment-shift visual and the icons. Otherwise the window opens, either as the
/// structured Pelbenia dialog or as the original layout. Opening pauses the game when it was
/// running, and closing releases that pause again.
/// </summary>
public partial class StatusSummaryWindow : Node, IModalPrompt, IModalPadPrompt
{
    private const float PelbeniaRowHeight = 72f;
    private const float PelbeniaRowGap = 0f;
    private const float PelbeniaMinWidth = 580f;
    private const float PelbeniaMaxWidth = 918f;
    private const int PelbeniaMaxRows = 8;

    /// <summary>Closes the window right after it opens.</summary>
    public bool AutoClose { get; set; }
    public bool IsOpen => (_view?.Visible ?? false) || _pelbeniaShown;

    /// <summary>True while something else holds the flush back.</summary>
    public Func<bool> Blocked { get; set; } = () => false;
    /// <summary>True while a tutorial is showing; it takes key input before the summary.</summary>
    public Func<bool> TutorialShowing { get; set; } = () => false;
    /// <summary>Whether summaries with rows open the window.</summary>
    public Func<bool> OptionOn { get; set; } = () => true;
    /// <summary>Shows one received icon.</summary>
    public Action<int> ShowIcon { get; set; } = _ => { };

    private GameWorld _world;
    private GuiResources _gui;
    private GuiView _view;
    private bool _tookPause;
    private bool _warped;
    private readonly StatusSummaryTimer _timer = new();

    // Pelbenia's structured replacement for the dialog (see EnsurePelbenia). When it is laid out, the
    // original layout stays hidden. The flush, the queues and the close path are shared, so a
    // single click closes through either presentation.
    private readonly UiNav _nav = new();
    private CanvasLayer _layer;
    private UiRoot _pelbeniaRoot;
    private UiDialogBox _box;
    private UiItemList _pelbeniaList;
    private Prompts.PromptGlyphs _glyphs;
    private readonly List<UiItemRowData> _pelbeniaRows = new();
    private readonly List<int> _pelbeniaIndices = new();
    private bool _pelbeniaShown;
    // The width a row needs beyond its measured text: the label's left edge, the icon and the
    // padding after it.
    private static readonly float PelbeniaTextInsets =
        UiTable.LabelLeft(PelbeniaRowHeight, true, 22f) + 22f + 24f;

    /// <summary>
    /// The row icon each summary row shows: row 0 journal, 1 credits, 2 and 3 experience,
    /// 4..6 light/dark side, 7 and 8 item added and removed, 9 and 10 influence gained and lost,
    /// 11 and 12 max force points added and removed.
    /// </summary>
    private static readonly string[] RowIcons =
    [
        "journaladded", "credits", "xp", "xp",
        "lightdark", "lightdark", "lightdark",
        "itemadded", "itemremoved",
        "influence-gained", "influence-lost",
        "max-fp", "max-fp-decrease"
    ];

    /// <summary>The tint each summary row carries.</summary>
    private static UiColorRole RowTint(StatusSummaryRow row) => row.Index switch
    {
        0 or 1 => UiColorRole.NoticeGreen,
        4 => UiColorRole.DarkSide,
        5 => UiColorRole.LightSide,
        6 => row.NetShiftIsLight ? UiColorRole.LightSide : UiColorRole.DarkSide,
        _ => UiColorRole.Accent
    };

    /// <summary>
    /// The open Pelbenia dialog, when the structured presentation laid it out.
    /// Internal: test entry points lift its tree like the standard panels.
    /// </summary>
    internal UiDialogBox PelbeniaBox => _pelbeniaShown ? _box : null;

    /// <summary>
    /// Builds the summary dialog: one row per received text, with the item-added row listing the
    /// received names. The dialog is sized to the widest text between the minimum and maximum
    /// widths and shows at most eight rows before it scrolls. Returns the window size as "WxH",
    /// or null when the dialog can't be built.
    /// </summary>
    private string ShowPelbenia(List<StatusSummaryRow> rows, List<string> texts)
    {
        UiDialogBox box = EnsurePelbenia();
        if (box is null || _pelbeniaRoot is null || _pelbeniaList is null)
            return null;

        // The icon texture follows the row's icon side at the current UI scale.
        float pelbeniaScale = GetViewport() is { } pelbeniaViewport ? PelbeniaUi.Scale(pelbeniaViewport) : 1f;
        // The icon side is never below 16 pixels, whatever the UI scale.
        int iconSide = Math.Max(16,
            (int)MathF.Round(UiTable.IconSide(PelbeniaRowHeight) * pelbeniaScale));
        _pelbeniaRows.Clear();
        _pelbeniaIndices.Clear();
        float width = PelbeniaMinWidth;
        float stack = 0f;
        for (int i = 0; i < rows.Count; i++)
        {
            string rowText = texts[i];
            // A row with no description control in the original layout has a null text and is left
            // out. That is why _pelbeniaIndices keeps each kept row's real index apart from its
            // position.
            if (rowText is null) continue;
            int index = rows[i].Index;
            // Only the first line of a row text goes into the row.
            string line = rowText.Split('\n')[0];
            // Only row 7, the item-added row, carries the received names, and only when at least
            // one name was received.
            IReadOnlyList<string> names = index == 7 && rows[i].Names is { Count: > 0 } received ? received : null;
            UiItemRowData data = new(UiArt.Get("icons", RowIcons[index], iconSide),
                line, "", default, 1, "", null, null,
                UiColorRole.None, RowTint(rows[i]), names, false);
            _pelbeniaRows.Add(data);
            _pelbeniaIndices.Add(index);
            width = MathF.Max(width, UiFonts.Width(UiFonts.Title, line, 26, true) + PelbeniaTextInsets);
            if (names != null)
                foreach (string name in names)
                    width = MathF.Max(width, UiFonts.Width(UiFonts.Title, name, 21, true) + PelbeniaTextInsets);
            // The gap is added only between rows, never before the first one. With a zero gap the
            // stack is just the sum of the row heights, including the extra height of item rows
            // that list names.
            stack += (stack > 0f ? PelbeniaRowGap : 0f) + UiItemList.HeightOf(data, PelbeniaRowHeight);
        }
        // The width is rounded up before it is clamped, so it stays between 580 and 918. A 600.3
        // measure becomes 601, and a 1000 measure becomes 918.
        width = MathF.Min(MathF.Ceiling(width), PelbeniaMaxWidth);

        _pelbeniaList.SetRows(_pelbeniaRows);
        _pelbeniaList.FocusedIndex = -1;
        // Despite its name, this holds the row count. A dialog with no rows is opened without the
        // list.
        int buttonHeight = _pelbeniaRows.Count;
        // The height stops at eight rows of 72, which is 576. Taller content scrolls inside the
        // list instead of growing the dialog.
        Vector2 size = new(width, MathF.Min(stack, PelbeniaMaxRows * PelbeniaRowHeight));
        // The button takes the original layout's OK label when it has one, and falls back to the
        // game string otherwise.
        string button = _view?.Find("BTN_OK")?.Text is { Length: > 0 } label ? label
            : _gui.String(CommonStrRefs.Ok);
        var buttons = new List<UiDialogBox.ButtonSpec>
        {
            new(button, new(button, PadButton.South, null, InputContexts.PCGUI, "RETURN"))
        };
        _pelbeniaRoot.Visible = true;
        // Top of the root's draw order so a click reaches the buttons before the scene behind.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        box.Open(null, "", null, buttons, -1, buttonHeight > 0 ? _pelbeniaList : null, size);
        _pelbeniaShown = true;
        _nav.Reset();
        Vector2 windowSize = box.Window?.Size ?? Vector2.Zero;
        return $"{windowSize.X:0}x{windowSize.Y:0}";
    }

    /// <summary>The structured dialog, built on first use under the GUI root layer.</summary>
    private UiDialogBox EnsurePelbenia()
    {
        if (_box is not null) return _box;
        // Without the layer from Initialize there is nowhere to attach the dialog. The caller then
        // falls back to the original layout.
        if (_layer is null) return null;
        _glyphs = new Prompts.PromptGlyphs(_gui.Data, Prompts.InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = Name + "Pelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        UiDialogBox box = UiDialogBox.Create();
        box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(box);
        box.Glyphs = _glyphs;
        box.ButtonPressed += (_, _) => Close(playSound: true);
        box.ButtonHovered += _ => GuiControlNode.PlaySound(1);
        _pelbeniaList = new UiItemList
        {
            Name = "Rows",
            RowHeight = PelbeniaRowHeight,
            Gap = PelbeniaRowGap,
            Interactive = false,
            ScrollGlyphs = _glyphs
        };
        return _box = box;
    }

    /// <summary>Tears the Pelbenia dialog down without playing the confirm sound.</summary>
    private void HidePelbenia()
    {
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot is not null)
            _pelbeniaRoot.Visible = false;
        _nav.Reset();
    }

    /// <summary>Frees the structured presentation (and the row list node when no box owns it).</summary>
    private void FreePelbenia()
    {
        if (_pelbeniaRoot is not null && GodotObject.IsInstanceValid(_pelbeniaRoot))
            _pelbeniaRoot.QueueFree();
        // Frees the row list directly only while it has no parent. Once the list is attached it is
        // freed along with the tree it sits in, and freeing it twice would be wrong.
        if (_pelbeniaList is not null && GodotObject.IsInstanceValid(_pelbeniaList) &&
            _pelbeniaList.GetParent() is null)
            _pelbeniaList.QueueFree();
        // Clears the references even when the nodes were already invalid, so EnsurePelbenia builds a
        // fresh dialog next time.
        _pelbeniaRoot = null;
        _box = null;
        _pelbeniaList = null;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    /// <summary>Scrolls the open summary's row list with the scrolled direction.</summary>
    private void ScrollPelbenia(float seconds)
    {
        if (!_pelbeniaShown || _nav.Scroll == 0f) return;
        // Scrolls only when the rows overflow the dialog. The speed is 900 units per second at
        // full stick.
        if (_pelbeniaList is { Overflows: true })
            _pelbeniaList.ScrollBy(_nav.Scroll * 900f * seconds);
    }

    /// <summary>
    /// The pad commands for the structured dialog: accept or cancel closes the way a click does.
    /// Every other pad input is swallowed while the dialog is shown.
    /// </summary>
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        // Returns false so pad input goes on to other handlers when the structured dialog is not
        // shown. Once it is shown, every pad event is consumed.
        if (!_pelbeniaShown || _box is null) return false;
        UiNavCommand command = _nav.Feed(e);
        if (command is UiNavCommand.Accept or UiNavCommand.Back)
            Close(playSound: true);
        return true;
    }

    /// <summary>Dump fragment: the open structured dialog's window size and its rows, in received order.</summary>
    internal string DescribePelbenia()
    {
        if (PelbeniaBox is not { } box) return "dialog: shown=0";
        StringBuilder sb = new();
        for (int i = 0; i < _pelbeniaRows.Count; i++)
        {
            sb.Append(i > 0 ? " | " : "")
                .Append(_pelbeniaIndices[i]).Append(':').Append(RowIcons[_pelbeniaIndices[i]])
                .Append(':').Append(_pelbeniaRows[i].Name);
            if (_pelbeniaRows[i].Lines is { } lines)
                sb.Append(" [").Append(string.Join(", ", lines)).Append(']');
        }
        return $"{box.Describe()} summary: rows={_pelbeniaRows.Count} [{sb}]";
    }

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui)
    {
        _world = world; _gui = gui; _layer = ui;
        // Tries each layout name in turn and keeps the first one that loads.
        foreach (string name in StatusSummaryStrings.LayoutNames)
            if ((_view = GuiView.Create(gui, name)) is not null)
                break;
        // Without any layout, _view stays null, so _Process always flushes and the window never
        // opens.
        if (_view is null)
        {
            GD.PushWarning("status summary: no statussummary layout: every batch is flushed without the window");
            return;
        }
        _view.Visible = false;
        _view.MouseFilter = Control.MouseFilterEnum.Stop;
        ui.AddChild(_view);
        // A click on the OK button closes without the confirm sound, which the button itself
        // presumably plays.
        if (_view.Find("BTN_OK") is { } ok)
            ok.Clicked += _ => Close(playSound: false);
    }

    public override void _ExitTree()
    {
        // Unregisters the prompt in case the node leaves the tree while the summary is still open.
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        _view?.QueueFree();
        FreePelbenia();
    }

    /// <summary>
    /// The frame loop: scrolls the open dialog, and once the timer lets a pending batch through,
    /// opens the window when the batch has rows and the option is on, else flushes it.
    /// </summary>
    public override void _Process(double delta)
    {
        // Divides by the engine time scale so scrolling and the flush timer run on real time. A
        // time scale of 0.5 turns a 16 ms frame into 32 ms, and the floor of 1e-6 keeps a zero
        // scale from dividing by zero.
        float seconds = (float)(delta / Math.Max(Engine.TimeScale, 1e-6));
        ScrollPelbenia(seconds);
        // A batch only counts as flushable while nothing is open and nothing blocks it, so the
        // timer never lets a second batch through on top of an open summary.
        bool flushable = _world.StatusSummary.Pending && !IsOpen && !Blocked();
        if (!_timer.Update(flushable, seconds))
            return;
        // Opens only when the batch has rows, the option is on and a layout exists. Otherwise the
        // batch is still flushed for its sounds, visual and icons.
        if (_world.StatusSummary.RowPending && OptionOn() && _view is not null)
            Open();
        else
            Flush();
    }

    /// <summary>
    /// Flushes a batch without the window: runs the alignment movie script and the level-up
    /// check, plays the queued sounds, fires the alignment-shift visual and shows each icon.
    /// </summary>
    private void Flush()
    {
        // Runs the same alignment movie script and level-up check that Close runs, so a batch that
        // is only flushed has the same effects as one that is shown and closed.
        _world.RunAlignMovieScript();
        _world.CheckLevelUpDialog();
        (var sounds, var icons, int visual) = _world.StatusSummary.TakeFlush();
        foreach (int sound in sounds) GuiControlNode.PlaySound(sound);
        _world.PlayAlignmentShiftVisual(visual);
        foreach (int icon in icons) ShowIcon(icon);
        ConsoleLog.Print(
            $"status summary: flushed (sounds {string.Join(",", sounds)}; icons {string.Join(",", icons)}" +
            $"{(visual != 0 ? $"; visual {visual}" : "")})");
    }

    /// <summary>
    /// Opens the window: pauses the game when it was running, takes the summary, plays its
    /// sounds and visual, sets the custom token, and presents the received rows. The journal row
    /// shows the journal tutorial.
    /// </summary>
    private void Open()
    {
        GuiView view = _view!;
        // Records whether this window took the pause. Close then unpauses only a pause it took
        // itself, and leaves a pause held by something else alone.
        _tookPause = !_world.IsPaused;
        if (_tookPause) _world.Pause(PauseSource.StatusSummary, GameWorld.PausedStrRef);
        StatusSummaryContent content = _world.StatusSummary.TakeSummary(
            _gui.String, _world.Data.Install.Game, _world.SubstituteTokens);
        foreach (int sound in content.Sounds) GuiControlNode.PlaySound(sound);
        _world.PlayAlignmentShiftVisual(content.Visual);
        if (content.Visual != 0)
            ConsoleLog.Print($"status summary: sounds {string.Join(",", content.Sounds)}; visual {content.Visual}");
        if (content.CustomToken0 is { } token)
            _world.Campaign.CustomTokens[0] = token;
        // Each row's own text wins over the layout's default description. The texts list stays
        // index-aligned with content.Rows, with null where the layout has no description control.
        var texts = new List<string>(content.Rows.Count);
        foreach (StatusSummaryRow row in content.Rows)
            texts.Add(view.Find(StatusSummaryStrings.RowTags[row.Index] + "_DESC") is { } desc
                ? row.Text ?? desc.Text
                : null);
        string size;
        // Falls back to the original layout when the structured dialog is not used or cannot be
        // built.
        if (PelbeniaUi.Uses(UiScreen.StatusSummary) && ShowPelbenia(content.Rows, texts) is { } pelbeniaSize)
        {
            // The structured presentation displaces the original layout.
            view.Visible = false;
            size = pelbeniaSize;
        }
        else
        {
            size = LayOriginal(view, content.Rows, texts);
        }
        ModalPrompts.Opened(this);
        foreach (int icon in content.Icons) ShowIcon(icon);
        ConsoleLog.Print(
            $"status summary: opened (rows {string.Join(",", content.Rows.Select(r => r.Index))}; {string.Join(" | ", texts.Select(t => t ?? ""))}; {size})");
        OpenPrompts.Opened(this, "summary",
            string.Join(" | ", texts.Select(t => t ?? "")), "dismiss summary",
            _ => Dismiss() ? null : "not open");
        _warped = false;
        // The pointer is taken over only for the original layout. The structured dialog handles
        // its own input.
        if (!_pelbeniaShown)
        {
            GuiControlNode prior = GuiPointer.PushModal(view);
            // The pointer is not warped while a pad is in use.
            if (!Prompts.InputMode.PadInUse && view.Find("BTN_OK") is { } ok)
            {
                // The first press dismisses the dialog, so park the pointer on its button.
                GuiPointer.Save(GetViewport(), prior);
                GuiPointer.WarpOnto(GetViewport(), ok, false);
                _warped = true;
                ConsoleLog.Print("status summary: pointer warped onto BTN_OK");
            }
        }
        if (content.JournalRow) _world.ShowTutorial(14);
        // Deferred so the close runs after the open finishes, rather than in the middle of Open.
        if (AutoClose) Callable.From(() => AutoDismiss()).CallDeferred();
    }

    /// <summary>
    /// The original layout: shows only the rows the batch received, writes their texts, places
    /// them one below another, moves the confirm button below them and centres the panel on the
    /// 640x480 screen. Returns the panel size as "WxH".
    /// </summary>
    private string LayOriginal(GuiView view, List<StatusSummaryRow> rows, List<string> texts)
    {
        // Every row tag is visited so controls left over from a previous batch are hidden too.
        var shown = new HashSet<int>(rows.Select(r => r.Index));
        for (int i = 0; i < StatusSummaryStrings.RowTags.Length; i++)
        {
            var tag = StatusSummaryStrings.RowTags[i];
            if (view.Find(tag) is { } icon)
                icon.Visible = shown.Contains(i);
            if (view.Find(tag + "_DESC") is { } desc)
                desc.Visible = shown.Contains(i);
        }
        foreach (StatusSummaryRow r in rows)
            if (r.Text is { } text && view.Find(StatusSummaryStrings.RowTags[r.Index] + "_DESC") is { } desc)
                desc.Text = text;
        GuiControlNode measure = view.Find("LBL_JOURNAL_DESC") ?? view.Find("LBL_CREDITS_DESC");
        Func<string, int, int> lineCount = (text, width) =>
            measure?.LineCount(text, width * measure.TextScaleBase) ?? 1;
        bool tsl = _world.Data.Install.Game == GameKind.TSL;
        GuiControlNode ok = view.Find("BTN_OK");
        // Only TSL takes the button size from its definition. The other game uses 100 by 22.
        GuiRect? okExtent = tsl ? ok?.Definition.Extent : null;
        int okWidth = okExtent?.Width ?? 100, okHeight = okExtent?.Height ?? 22;
        StatusSummaryLayout.Result lay;
        if (tsl)
        {
            var warningRows = new List<bool>(rows.Count);
            foreach (StatusSummaryRow row in rows) warningRows.Add(row.Index == 7);
            // Converts the glyph line height back to layout units, falling back to 16 when no
            // label is available.
            int lineHeight = measure is null ? 16 : (int)(measure.GlyphLineHeight / measure.TextScaleBase);
            lay = StatusSummaryLayout.LayTsl(texts, warningRows, lineCount, lineHeight, okWidth, okHeight);
        }
        else
        {
            lay = StatusSummaryLayout.Lay(texts, lineCount);
        }

        for (int i = 0; i < rows.Count; i++)
        {
            StatusSummaryRow r = rows[i];
            StatusSummaryLayout.RowPlacement p = lay.Rows[i];
            string tag = StatusSummaryStrings.RowTags[r.Index];

            if (view.Find(tag) is { } icon)
            {
                GuiRect f = icon.Definition.Extent;
                view.Move(icon, new GuiRect(tsl ? f.Left : 10, p.Y, f.Width, f.Height));
            }
            if (view.Find(tag + "_DESC") is { } desc)
            {
                GuiRect f = desc.Definition.Extent;
                view.Move(desc, tsl
                    ? new GuiRect(f.Left, p.Y - 1, p.TextWidth, p.TextHeight)
                    : new GuiRect(52, p.Y - 1, p.TextWidth, f.Height));
            }
        }
        if (ok is not null)
            view.Move(ok, new GuiRect(lay.ButtonX, lay.ButtonY, okWidth, okHeight));
        // Centres the panel on the 640x480 layout screen. A 400x300 panel lands at (120, 90).
        view.PanelExtent = new GuiRect((640 - lay.Width) / 2, (480 - lay.Height) / 2, lay.Width, lay.Height);
        // Last in draw order so the window draws over the scene behind it.
        view.GetParent()?.MoveChild(view, -1);
        view.Visible = true;
        return $"{lay.Width}x{lay.Height}";
    }

    /// <summary>Closes the summary without the confirm sound (the auto-close path).</summary>
    public bool AutoDismiss()
    {
        if (!IsOpen) return false;
        ConsoleLog.Print("autodismiss: summary");
        Close(playSound: false);
        return true;
    }

    /// <summary>Closes the summary like a confirm press: the confirm sound, then the close handler.</summary>
    public bool Dismiss()
    {
        if (!IsOpen) return false;
        Close(playSound: true);
        return true;
    }

    private void Close(bool playSound)
    {
        // Guards against closing twice, because the button, the pad, the prompts and AutoDismiss
        // can all reach Close.
        if (!IsOpen) return;
        if (_view is not null)
            _view.Visible = false;
        HidePelbenia();
        ModalPrompts.Closed(this);
        // The received names are cleared on close, so the next batch's item row lists only its own
        // items.
        _world.StatusSummary.ClearReceivedNames();
        if (playSound) GuiControlNode.PlaySound(0);
        _world.RunAlignMovieScript();
        _world.CheckLevelUpDialog();
        // The pause is released only after the movie script and level-up check have run.
        if (_tookPause) _world.Unpause(PauseSource.StatusSummary);
        _tookPause = false;
        if (_warped)
            GuiPointer.Restore(GetViewport());
        _warped = false;
        ConsoleLog.Print("status summary: closed");
        OpenPrompts.Closed(this);
    }
    bool IModalPrompt.PromptOpen => IsOpen;
    void IModalPrompt.PromptAccept() => Close(playSound: true);
    void IModalPrompt.PromptCancel() => Close(playSound: true);

    /// <summary>While the summary is open and no tutorial shows, key input is swallowed, except the console keys.</summary>
    public override void _Input(InputEvent @event)
    {
        if (!IsOpen || TutorialShowing() || @event is not InputEventKey key) return;
        // The console keys are let through so the console can still be opened while the summary is
        // showing.
        if (key.Keycode is Key.Quoteleft or Key.Asciitilde) return;
        GetViewport().SetInputAsHandled();
    }
}
