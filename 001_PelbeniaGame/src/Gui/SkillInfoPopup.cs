/*
 * Shows a modal popup that lists up to ten abilities under a caption, in one of two presentations:
 * a dialog-box shell built lazily on the canvas layer, or a view loaded in Initialize. Show uses
 * the shell when PelbeniaUi.Uses(Screen) holds and the shell can be built, falls back to the view
 * otherwise, and runs the callback at once when neither exists. Both paths register with
 * ModalPrompts and OpenPrompts and take pad input through PromptPad. OK, back, Escape/Enter and
 * Dismiss all end in Finish, which hides both presentations, unregisters and runs the stored
 * callback once. Initialize must run first, since both presentations need its resources and layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The skill-info popup: a caption over a plain scroll list of abilities (icon + name).
/// It holds modal input until OK or back is pressed.</summary>
public partial class SkillInfoPopup : Node, IModalPrompt, IModalPadPrompt, IOriginalPadHost
{
    /// <summary>Maximum entries the popup shows.</summary>
    public const int MaxRows = 10;

    public const string NoIcon = "inone";

    /// <summary>
    /// Shell layout in pixels; the body height is derived from these and PelbeniaRowsShown, so
    /// changing them changes how many rows fit before the list scrolls.
    /// </summary>
    private const float PelbeniaWidth = 560f, PelbeniaRowHeight = 64f, PelbeniaRowGap = 0f;
    private const int PelbeniaRowsShown = 6;
    private const float ScrollSpeed = 900f;

    private GuiResources _gui;
    /// <summary>
    /// Scroll distance per second is this multiplied by the nav's scroll value, and then by the
    /// frame delta in _Process.
    /// </summary>
    private CanvasLayer _layer;
    private UiRoot _pelbeniaRoot;
    private UiDialogBox _box;
    private UiItemList _pelbeniaList;
    /// <summary>
    /// Kept after SetRows so DescribePelbenia can report the entry names.
    /// </summary>
    private readonly List<UiItemRowData> _pelbeniaRows = [];
    private readonly UiNav _nav = new();
    private Prompts.PromptGlyphs _glyphs;
    /// <summary>
    /// True from a successful ShowPelbenia until HidePelbenia; it gates _Process, PromptPad and
    /// IsOpen.
    /// </summary>
    private bool _pelbeniaShown;

    private GuiView _view;
    private GuiControlNode _message;
    private GuiListBox _list;
    /// <summary>
    /// Cleared before it is invoked in Finish, so each Show runs its callback at most once.
    /// </summary>
    private Action _done;
    private readonly OriginalPadInput _originalPad = new();

    /// <summary>The screen whose opt-in decides between the Pelbenia shell and the original view.</summary>
    public UiScreen Screen { get; set; } = UiScreen.MessageBox;

    /// <summary>The live shell — null while the popup is not shown through it.</summary>
    internal UiDialogBox PelbeniaBox => _pelbeniaShown ? _box : null;

    /// <summary>
    /// Returns false when the shell cannot be built, and Show then falls back to the view. Body
    /// height example: 3 entries give shown=3 and 3*64+2*0=192; 10 entries clamp to 6 and give 384,
    /// with the rest reached by scrolling; 0 entries give height 0 and no list.
    /// </summary>
    private bool ShowPelbenia(string message, IReadOnlyList<(Texture2D Icon, string Name)> entries) {
        var box = EnsurePelbenia();
        if (box is null || _pelbeniaRoot is null || _pelbeniaList is null || _gui is null) return false;
        // The view is hidden so that only one presentation is visible at a time.
        if (_view is not null) _view.Visible = false;

        _pelbeniaRows.Clear();
        foreach (var (icon, name) in entries) _pelbeniaRows.Add(new UiItemRowData(icon, name));
        _pelbeniaList.SetRows(_pelbeniaRows);
        _pelbeniaList.FocusedIndex = -1; // a read-only listing — no focused row.
        int shown = Math.Clamp(entries.Count, 1, PelbeniaRowsShown);
        var bodySize = new Vector2(PelbeniaWidth, entries.Count == 0 ? 0f : shown * PelbeniaRowHeight + (shown - 1) * PelbeniaRowGap);
        // Reuses the view's OK caption when it has text, else the common OK string.
        string label = _view?.Find("BTN_OK")?.Text is { Length: > 0 } text ? text : _gui.String(CommonStrRefs.Ok);
        var buttons = new List<UiDialogBox.ButtonSpec> {
            new(label, new Prompt(label, PadButton.South, null, InputContexts.PCGUI, "RETURN", null), false, null)
        };
        _pelbeniaRoot.Visible = true;
        // Moving the root to the last child draws it above its siblings on the layer.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        box.Open(null, message, null, buttons, -1, entries.Count > 0 ? _pelbeniaList : null, bodySize, false, false, null);
        _pelbeniaShown = true;
        // The reset drops any scroll or press left over from an earlier showing.
        _nav.Reset();
        SetProcess(true);
        return true;
    }

    /// <summary>
    /// Builds the shell once and then returns the cached box; returns null until Initialize has
    /// supplied resources and a layer.
    /// </summary>
    private UiDialogBox EnsurePelbenia() {
        if (_box != null) return _box;
        if (_gui == null || _layer == null) return null;
        // Always keeps the popup processing and scrolling while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _glyphs = new Prompts.PromptGlyphs(_gui.Data, Prompts.InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = (string)Name + "Pelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        var box = UiDialogBox.Create();
        box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(box);
        box.Glyphs = _glyphs;
        // Any button press closes the popup; the click sound plays only when the press came from a
        // click.
        box.ButtonPressed += (_, clicked) => {
            if (clicked) GuiControlNode.PlaySound(0);
            Finish();
        };
        box.ButtonHovered += _ => GuiControlNode.PlaySound(1);
        // Not parented here, so FreePelbenia frees it on its own when it has no parent.
        _pelbeniaList = new UiItemList {
            Name = "Entries", RowHeight = PelbeniaRowHeight, Gap = PelbeniaRowGap, Interactive = false, ScrollGlyphs = _glyphs
        };
        return _box = box;
    }

    /// <summary>
    /// Returns early when the shell is not shown, so repeated calls from Finish are harmless.
    /// </summary>
    private void HidePelbenia() {
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = false;
        _nav.Reset();
        SetProcess(false);
    }

    /// <summary>
    /// Nulls every shell field after freeing, so a later EnsurePelbenia would build a new shell.
    /// </summary>
    private void FreePelbenia() {
        if (_pelbeniaRoot != null && IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
        if (_pelbeniaList != null && IsInstanceValid(_pelbeniaList) && _pelbeniaList.GetParent() == null) _pelbeniaList.QueueFree();
        _pelbeniaRoot = null;
        _box = null;
        _pelbeniaList = null;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    /// <summary>A one-line state summary of the shell: shown flag, body text, entry names and scroll state.</summary>
    internal string DescribePelbenia() {
        // Used as a text snapshot of the shell; it reports shown=0 whenever the view, not the
        // shell, is up.
        if (!_pelbeniaShown || _box == null) return "list popup: shown=0";
        var names = new StringBuilder();
        foreach (var row in _pelbeniaRows) names.Append(names.Length > 0 ? ", " : "").Append(row.Name);
        return $"list popup: shown=1 text=\"{_box.Body?.Text}\" entries={_pelbeniaRows.Count} [{names}] {_pelbeniaList?.ScrollState}";
    }

    public override void _Ready() => SetProcess(false);

    /// <summary>
    /// For the view, delta is divided by the time scale so pad timing follows real time, and Max
    /// avoids dividing by zero. For the shell, the list scrolls when it overflows and is attached,
    /// otherwise the dialog body scrolls. Processing turns itself off once nothing is shown.
    /// </summary>
    public override void _Process(double delta) {
        if (OriginalShown) { _originalPad.Tick(delta / Math.Max(Engine.TimeScale, 1e-6), this); return; }
        _originalPad.Reset();
        if (!_pelbeniaShown || _box == null) { SetProcess(false); return; }
        if (_nav.Scroll == 0f) return;
        float px = _nav.Scroll * ScrollSpeed * (float)delta;
        if (_pelbeniaList is { Overflows: true } && _pelbeniaList.GetParent() != null) _pelbeniaList.ScrollBy(px);
        else _box.ScrollBody(px);
    }

    bool IModalPadPrompt.PromptPad(InputEvent e) {
        if (!IsOpen) return false;
        // Outside the shell, processing is switched on so the original pad handler keeps ticking.
        if (!_pelbeniaShown || _box == null) { SetProcess(true); return _originalPad.Feed(e, this); }
        var command = _nav.Feed(e);
        if (command is UiNavCommand.Back or UiNavCommand.Accept) Finish();
        return true; // modal: nothing under the popup sees the input.
    }

    // ---- The original view, when not shown through the Pelbenia shell ----
    //
    // Escape or Enter on the keyboard dismisses it.
    private bool OriginalShown => _view?.Visible == true && !_pelbeniaShown;
    GuiView IOriginalPadHost.PadView => OriginalShown ? _view : null;
    GuiListBox IOriginalPadHost.PadScrollList => OriginalShown ? _list : null;
    bool IOriginalPadHost.PadKey(InputEventKey key) {
        // Only Escape and Enter dismiss; any other key returns false.
        if (key.Keycode is not (Key.Escape or Key.Enter)) return false;
        Finish();
        return true;
    }
    bool IOriginalPadHost.PadCommand(UiNavCommand command) =>
        command is UiNavCommand.Accept or UiNavCommand.Back or UiNavCommand.Start;
    /// <summary>
    /// Back and Accept are hinted on the view's OK button.
    /// </summary>
    string IOriginalPadHost.PadHint(UiNavCommand command) => command is UiNavCommand.Back or UiNavCommand.Accept ? "BTN_OK" : null;

    // Modal input routing: while a popup is visible, node input goes to it.
    public bool IsOpen => _view?.Visible == true || _pelbeniaShown;

    /// <summary>
    /// When the view is missing, _message and _list stay null and Show either uses the shell or
    /// just invokes the callback.
    /// </summary>
    public void Initialize(GuiResources gui, CanvasLayer ui) {
        _gui = gui;
        _layer = ui;
        _view = GuiView.Create(gui, "skillinfo");
        if (_view == null) return;
        _view.Visible = false;
        _view.MouseFilter = Control.MouseFilterEnum.Stop;
        ui.AddChild(_view);
        _message = _view.Find("LBL_MESSAGE");
        if (_view.Find("LB_SKILLS") is GuiListBox list) {
            _list = list;
            list.RowFactory = () => new AbilityItemRow();
            list.FixedRowHeight = 42;
        }
        if (_view.Find("BTN_OK") is GuiControlNode ok)
            ok.Clicked += _ => Finish();
    }

    /// <summary>
    /// Unregisters in case the node leaves the tree while open; the pending callback is not run
    /// here.
    /// </summary>
    public override void _ExitTree() {
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        _view?.QueueFree();
        FreePelbenia();
    }

    /// <summary>Shows a caption over the given abilities, holding modal input until OK or B;
    /// then runs <paramref name="done"/>.</summary>
    public void Show(string message, IEnumerable<(Texture2D Icon, string Name)> entries,
        Action done = null) {
        if (PelbeniaUi.Uses(Screen)) {
            // Entries are cut to MaxRows before the shell sees them.
            if (ShowPelbenia(message, entries.Take(MaxRows).ToList())) {
                _done = done;
                ModalPrompts.Opened(this);
                OpenPrompts.Opened(this, "skill-info", message, "dismiss skill-info", _ =>
                    Dismiss() ? null : "not open");
                return;
            }
            // No gui context (test host): nothing to show on — the basic listing contract stays.
        }
        // Nothing can be shown, so the callback runs now and the caller is not left waiting.
        if (_view == null) {
            done?.Invoke();
            return;
        }
        _done = done;
        if (_message != null) _message.Text = message;
        _list?.SetRows(entries.Take(MaxRows).Select(e => new GuiRow(e.Name, e.Icon)).ToList());
        // Moving the view to the last child keeps it drawn above the HUD.
        _view.GetParent()?.MoveChild(_view, -1); // interface pages draw above the HUD
        _view.Visible = true;
        _originalPad.Reset();
        // Hints are refreshed after the view becomes visible, since the host reports PadView only
        // while OriginalShown holds.
        OriginalPadHints.For(_view).Update(this);
        ProcessMode = ProcessModeEnum.Always; // pad polling continues while the scene tree pauses
        SetProcess(true);
        ModalPrompts.Opened(this);
        OpenPrompts.Opened(this, "skill-info", message, "dismiss skill-info", _ =>
            Dismiss() ? null : "not open");
    }

    /// <summary>The scenario's <c>ESCAPE</c> for the skill-info popup; false when it was not open.</summary>
    public bool Dismiss() {
        if (!IsOpen) return false;
        Finish();
        return true;
    }

    bool IModalPrompt.PromptOpen => IsOpen;
    void IModalPrompt.PromptAccept() => Finish();
    void IModalPrompt.PromptCancel() => Finish();

    /// <summary>
    /// Hides and unregisters before running the callback, and clears _done first, so a callback
    /// that calls Show again keeps its new callback.
    /// </summary>
    private void Finish() {
        if (_view != null) _view.Visible = false;
        HidePelbenia();
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
        var done = _done;
        _done = null;
        done?.Invoke();
    }
}
