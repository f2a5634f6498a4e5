using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Godot;
using Key = Godot.Key;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A screen's pad cursor: direction keys move it over the GUI's own geometry, the action button activates
/// the focused control.
/// </summary>
public sealed class OriginalPadInput
{
    /// <summary>The entry focus that names a dialogue's first focusable control.</summary>
    public const string FirstControl = "*first*";

    /// <summary>How fast a trigger scrolls the dialogue's own description list, in rows per second while held.</summary>
    public const float ScrollRowsPerSecond = 12f;

    /// <summary>
    /// Turns gamepad input into navigation commands; Tick repeats held directions and reports the
    /// trigger scroll.
    /// </summary>
    private readonly UiNav _nav = new();
    /// <summary>
    /// Can outlive its node, so readers go through Focused, which checks the instance is still
    /// valid.
    /// </summary>
    private GuiControlNode? _focus;
    private GuiView? _targetsView;
    /// <summary>
    /// -1 never equals a control count, so the first Targets call always builds the lists.
    /// </summary>
    private int _targetsCount = -1;
    /// <summary>
    /// Kept index-parallel with _targets: index i in a GuiFocusLinks result means _nodes[i].
    /// </summary>
    private readonly List<GuiControlNode> _nodes = new();
    private readonly List<GuiFocusTarget> _targets = new();
    /// <summary>
    /// Built once so the walk's enable test allocates no closure per call; it reads _nodes at call
    /// time.
    /// </summary>
    private readonly Func<int, bool> _enabled;
    /// <summary>
    /// Fractional rows carried between frames, so a slow frame rate still scrolls at the set rate.
    /// </summary>
    private float _scrollRows;
    /// <summary>
    /// The dialogue last entered; a different reference, null included, starts a new entry.
    /// </summary>
    private GuiView? _enteredView;

    public OriginalPadInput() => _enabled = i => CanFocus(_nodes[i]);

    /// <summary>
    /// Whether the pad is sending the screen a direction key, so a screen can tell the pad's key from a
    /// keyboard one.
    /// </summary>
    public static bool Dispatching { get; private set; }

    /// <summary>
    /// Shared, pre-built presses sent to the host, so no key event is allocated per command.
    /// </summary>
    private static readonly InputEventKey UpKey = Press(Key.Up);
    private static readonly InputEventKey DownKey = Press(Key.Down);
    private static readonly InputEventKey LeftKey = Press(Key.Left);
    private static readonly InputEventKey RightKey = Press(Key.Right);
    private static readonly InputEventKey ReturnKey = Press(Key.Enter);
    private static readonly InputEventKey EscapeKey = Press(Key.Escape);

    private static InputEventKey Press(Key key) => new() { Keycode = key, PhysicalKeycode = key, Pressed = true };

    /// <summary>The control under the cursor, or null.</summary>
    public GuiControlNode? Focused
        => _focus is { } node && GodotObject.IsInstanceValid(node) ? node : null;

    /// <summary>The control under the cursor while it can still be focused on <paramref name="view"/>, or null.</summary>
    public GuiControlNode? FocusIn(GuiView? view)
    {
        // A stale, hidden, hinted or foreign focus reads as none rather than being dropped here.
        if (Focused is not { } node || !CanFocus(node) || !InView(node, view))
        {
            return null;
        }

        return node;
    }

    /// <summary>Route a pad key.</summary>
    public bool Feed(InputEvent e, IOriginalPadHost host)
    {
        UiNavCommand command = _nav.Feed(e);
        if (command != UiNavCommand.None)
        {
            Run(command, host);
        }
        // Always true, so the pad consumes every event it is fed, even ones that make no command.
        return true;
    }

    /// <summary>Per frame: refresh the hints, drop a lost focus, run held keys, scroll at the trigger rate.</summary>
    public void Tick(double delta, IOriginalPadHost host)
    {
        UpdateHints(host);
        // Runs before Enter, so a focus lost this frame can be replaced by the entry focus in the
        // same tick.
        if (_focus != null && (!InputMode.PadInUse || Focused is not { } node || !CanFocus(node) || !InView(node, host.PadView)))
        {
            Drop();
        }
        // Runs before the held-key command, so a repeat acts on the fresh entry focus.
        Enter(host);
        UiNavCommand command = _nav.Tick(delta);
        if (command != UiNavCommand.None)
        {
            Run(command, host);
        }

        if (_nav.Scroll == 0)
        {
            // Releasing the trigger discards leftover fractions, so the next press starts from
            // zero.
            _scrollRows = 0;
            return;
        }

        // Example: 12 rows per second at 60 frames per second and full trigger adds 0.2 a frame,
        // so one row scrolls every fifth frame.
        _scrollRows += _nav.Scroll * ScrollRowsPerSecond * (float)delta;
        // Truncates toward zero, so a negative scroll also waits for a whole row.
        int rows = (int)_scrollRows;
        if (rows == 0)
        {
            return;
        }

        // Keeps only the fraction, with its sign, for the next frame.
        _scrollRows -= rows;
        host.PadScrollList?.ScrollBy(rows);
    }

    /// <summary>Refresh the hint bar drawn over the host's hint view.</summary>
    public static void UpdateHints(IOriginalPadHost host)
    {
        if (host.PadHintView is { } view)
        {
            OriginalPadHints.For(view).Update(host);
        }
    }

    /// <summary>A new dialogue's cursor starts from nothing.</summary>
    public void Reset()
    {
        _nav.Reset();
        // Drop runs before _enteredView is cleared, so the next Tick treats the current view as
        // new and can enter it.
        Drop();
        _enteredView = null;
    }

    /// <summary>
    /// A dialogue newly on screen while the pad is in use puts an empty cursor on the host's entry focus; a
    /// dialogue already entered keeps its cursor.
    /// </summary>
    private void Enter(IOriginalPadHost host)
    {
        GuiView? view = host.PadView;
        if (ReferenceEquals(view, _enteredView))
        {
            return;
        }

        // Recorded before the checks below, so a dialogue entered while the pad is idle or already
        // focused is never re-entered later.
        _enteredView = view;
        if (view == null || !InputMode.PadInUse || Focused != null || host.PadEntryFocus(view) is not { } entry)
        {
            return;
        }

        Targets(view);
        int first = -1;
        if (entry == FirstControl)
        {
            first = GuiFocusLinks.First(_targets, _enabled);
        }
        else
        {
            // The first focusable control whose tag matches wins; the tag compare ignores case.
            for (int i = 0; i < _nodes.Count && first < 0; i++)
            {
                if (string.Equals(_nodes[i].Definition.Tag, entry, StringComparison.OrdinalIgnoreCase) && CanFocus(_nodes[i]))
                {
                    first = i;
                }
            }
        }

        if (first >= 0)
        {
            // Silent, so landing on the entry control makes no hover sound.
            Focus(_nodes[first], true);
        }
    }

    /// <summary>Act on a command.</summary>
    public void Run(UiNavCommand command, IOriginalPadHost host)
    {
        // The host sees every command first, directions included, and may take it over completely.
        if (host.PadCommand(command))
        {
            return;
        }

        switch (command)
        {
            case UiNavCommand.Up or UiNavCommand.Down or UiNavCommand.Left or UiNavCommand.Right:
                Direction(command, host);
                break;
            case UiNavCommand.Accept:
                if (Focused is { } node && CanFocus(node) && InView(node, host.PadView))
                {
                    node.Click();
                }
                else
                {
                    // With no usable focus, Accept is passed on as Enter so the screen's own
                    // default action still runs.
                    host.PadKey(ReturnKey);
                }
                break;
            case UiNavCommand.Back:
            // Back and Start both reach the screen as Escape.
            case UiNavCommand.Start:
                host.PadKey(EscapeKey);
                break;
        }
    }

    private void Direction(UiNavCommand command, IOriginalPadHost host)
    {
        // Left and right step a focused slider instead of moving the cursor; up and down still
        // move off it.
        if (command is UiNavCommand.Left or UiNavCommand.Right
            && Focused is { Definition.Type: GuiControlType.Slider } slider && CanFocus(slider))
        {
            slider.StepSlider(command == UiNavCommand.Left ? -1 : 1);
            return;
        }

        InputEventKey key = command switch
        {
            UiNavCommand.Up => UpKey,
            UiNavCommand.Down => DownKey,
            UiNavCommand.Left => LeftKey,
            _ => RightKey,
        };

        // The screen answers the direction key first; the cursor moves only when it does not.
        Dispatching = true;
        bool handled;
        try
        {
            handled = host.PadKey(key);
        }
        finally
        {
            Dispatching = false;
        }

        if (handled)
        {
            // The screen used the key for its own selection, so the cursor lets go rather than
            // show a second highlight.
            Drop();
            return;
        }

        if (host.PadView is { } view && Pelbenia.Game.Ui.UiNav.Direction(command) is { } direction)
        {
            Move(view, direction);
        }
    }

    private void Move(GuiView view, FocusDirection direction)
    {
        Targets(view);
        // An empty cursor, or one whose control is no longer a target, starts at the first enabled
        // target.
        int from = Focused is { } node ? _nodes.IndexOf(node) : -1;
        int to = from < 0 ? GuiFocusLinks.First(_targets, _enabled) : GuiFocusLinks.Next(_targets, from, direction, _enabled);
        // A walk that finds nothing, or returns to the same control, leaves the focus as it is.
        if (to >= 0 && to != from)
        {
            Focus(_nodes[to]);
        }
    }

    /// <summary>
    /// The control a direction leads to from <paramref name="from"/> on <paramref name="view"/>, by the same
    /// walk the cursor takes.
    /// </summary>
    public GuiControlNode? Neighbour(GuiView view, GuiControlNode from, FocusDirection direction)
    {
        Targets(view);
        // A control that is not a cursor target has no neighbour.
        int index = _nodes.IndexOf(from);
        if (index < 0)
        {
            return null;
        }

        int to = GuiFocusLinks.Next(_targets, index, direction, _enabled);
        return to < 0 ? null : _nodes[to];
    }

    private void Targets(GuiView view)
    {
        // The cache is rebuilt only when the view changes or its control count changes; other
        // layout changes keep the old geometry.
        if (ReferenceEquals(view, _targetsView) && view.Controls.Count == _targetsCount)
        {
            return;
        }
        _targetsView = view;
        _targetsCount = view.Controls.Count;

        _nodes.Clear();
        _targets.Clear();
        foreach (GuiControlNode node in view.Controls)
        {
            // Only buttons, cycles and sliders are cursor targets; a push button with no hilight and no text
            // is not.
            var list = node as GuiListBox;
            GuiControlType type = node.Definition.Type;
            bool button = type is GuiControlType.Button or GuiControlType.CheckBox or GuiControlType.Slider;
            // List boxes are skipped even if their type is a button type. A push button still
            // counts if it has hilight textures, text, or a string reference.
            if (list != null
                || !button
                || (node.Definition.Type == GuiControlType.Button
                    && node.Definition.Hilight is not { HasTextures: true }
                    && string.IsNullOrEmpty(node.Definition.Text?.Text)
                    && node.Definition.Text?.StrRef is null or -1))
            {
                continue;
            }

            _nodes.Add(node);
            FocusRect geometry = new(node.Position.X, node.Position.Y, node.Size.X, node.Size.Y);
            // Geometry is the node's position in its parent, so all targets must share that
            // parent's space.
            _targets.Add(new GuiFocusTarget(node.Definition.Id, geometry, node.Definition.MoveTo));
        }
    }

    private void Focus(GuiControlNode node, bool silent = false)
    {
        Drop();
        _focus = node;
        // Drop has already cleared the old control's hover, so only one control shows the pad
        // hover.
        node.PointerArrived(silent);
    }

    private void Drop()
    {
        // Unhovers only while the control still shows hover; a freed control is left alone.
        if (Focused is { Hovered: true } node)
        {
            node.PointerLeft();
        }

        _focus = null;
    }

    /// <summary>
    /// A control that carries a pad hint is not a cursor target; its command reaches it through the
    /// hint.
    /// </summary>
    private static bool CanFocus(GuiControlNode node) => node.Selectable && !node.PadHinted && node.IsVisibleInTree();

    /// <summary>
    /// A control belongs to a view only as its grandchild.
    /// </summary>
    private static bool InView(GuiControlNode node, GuiView? view) => view != null && node.GetParent()?.GetParent() == view;

    /// <summary>A one-line description of the pad focus for the proof hook, naming controls by their layout tag.</summary>
    public static string Describe(string host, GuiView? view, GuiControlNode? focus, GuiControlNode? selected)
        => Describe(host, view, focus, Tag(selected));

    /// <summary>The same, with the selected control given by its tag.</summary>
    public static string Describe(string host, GuiView? view, GuiControlNode? focus, string? selected = null)
        => $"padfocus: host={host} gui={view?.GuiName ?? "-"} focus={Tag(focus)} selected={(string.IsNullOrEmpty(selected) ? "-" : selected)}";

    /// <summary>
    /// Any of a null node, a freed node, or an empty tag prints as "-".
    /// </summary>
    private static string Tag(GuiControlNode? node)
        => node is { } ? GodotObject.IsInstanceValid(node) ? node.Definition.Tag is { Length: > 0 } tag ? tag : "-" : "-" : "-";

    /// <summary>The dialogue's own visible description list, or null where it has none.</summary>
    public static GuiListBox? DescriptionList(GuiView view)
    {
        foreach (GuiControlNode node in view.Controls)
        {
            // Only the first visible list tagged LB_DESC* or LB_DETAILS, matched without case,
            // counts.
            if (node is GuiListBox list && list.IsVisibleInTree()
                && (node.Definition.Tag.StartsWith("LB_DESC", StringComparison.OrdinalIgnoreCase)
                    || node.Definition.Tag.Equals("LB_DETAILS", StringComparison.OrdinalIgnoreCase)))
            {
                return list;
            }
        }

        return null;
    }
}
