/*
 * Shows a modal dialog that lists short text choices and passes the picked row's index to a
 * caller's callback. Open builds the dialog and its row list the first time (and again if the
 * dialog node has been freed), fills the rows, sizes the content to at most eight rows, and
 * registers the box with ModalPrompts and OpenPrompts; Close undoes those registrations and raises
 * Closed. Dialog buttons, row hover and click, pad events decoded by UiNav, and Up/Down keys all
 * lead into Move, Step, Accept and Cancel. When the look supplies a Covered condition, a per-frame
 * hook gives up the modal registration while the condition holds, takes it back when it clears,
 * and input is ignored in between.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu
{
    /// <summary>
    /// A modal OK|CANCEL dialog around a UiTextList of short choices. Up/Down walk the list,
    /// accept picks the highlighted row, cancel closes, and the gamepad drives it through UiNav.
    /// </summary>
    sealed class UiChoiceListBox : IModalPrompt, IModalPadPrompt, IModalTextPrompt
    {
        /// <summary>
        /// Raised last in Close, after the prompt registries have been told.
        /// </summary>
        public event System.Action Closed;

        /// <summary>
        /// Used both as each row's minimum height and to size the content area.
        /// </summary>
        const float RowHeight = 56f;
        const int MaxRows = 8;

        /// <summary>
        /// Turns pad events into navigation commands; it is reset on open and on uncovering so
        /// stale presses do not carry over.
        /// </summary>
        readonly UiNav _nav = new();
        readonly GuiResources gui;
        readonly string kind, name;

        UiDialogBox _box;
        Control _content;
        UiTextList _list;
        int _count;
        Action<int> _accept;
        ChoiceListLook _look = ChoiceListLook.Default;
        /// <summary>
        /// The scene tree whose ProcessFrame calls Sync; it is null while closed or when the look
        /// has no Covered condition.
        /// </summary>
        SceneTree _watching;
        /// <summary>
        /// The covered state Sync last acted on, so it reacts only when the state changes.
        /// </summary>
        bool _open, _wasCovered;

        public UiChoiceListBox(GuiResources gui, string kind, string name = "ChoiceListBox")
        {
            this.gui = gui;
            this.kind = kind;
            this.name = name;
        }

        public void Open(UiRoot root, PromptGlyphs glyphs, string title,
            IReadOnlyList<string> choices, int current, Action<int> accept,
            ChoiceListLook look = null)
        {
            // Reuses the existing dialog while its node is still valid, otherwise builds a new one
            // under this root.
            Ensure(root);
            root.MoveChild(_box, -1);   // the prompt draws in front of its siblings
            _count = choices.Count;
            _accept = accept;
            _look = look ?? ChoiceListLook.Default;
            var rows = new List<UiTextRowData>(choices.Count);
            foreach (var c in choices)
                rows.Add(new UiTextRowData(c, UiColorRole.BodyText, ""));
            _list.SetRows(rows);
            _list.Align = _look.CenterRows ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // A current of -1 leaves nothing selected, but focus still starts on the first row.
            _list.SelectedIndex = current;
            // The height grows with the choice count but is capped: 3 choices give 3*56=168, 12
            // give 8*56=448, and 0 give one empty row of 56.
            var height = Math.Min(Math.Max(1, choices.Count), MaxRows) * RowHeight;
            _list.FocusedIndex = current >= 0 ? current : 0;
            _box.Glyphs = glyphs;
            var accept_ = _look.AcceptLabel ?? gui.String(CommonStrRefs.Select);
            var cancel = _look.CancelLabel ?? gui.String(CommonStrRefs.Cancel);
            // Button order matters: the ButtonPressed handler treats index 0 as accept and any
            // other index as cancel, and cancelIndex 1 matches that.
            _box.Open(title, _look.Note ?? "", null,
                [
                    new UiDialogBox.ButtonSpec(accept_, new Pelbenia.Core.Input.Prompt(
                        accept_, Pelbenia.Core.Input.PadButton.South, null,
                        Pelbenia.Core.Game.InputContexts.Dialog, "RETURN")),
                    new UiDialogBox.ButtonSpec(cancel, new Pelbenia.Core.Input.Prompt(
                        cancel, Pelbenia.Core.Input.PadButton.East, null,
                        Pelbenia.Core.Game.InputContexts.Dialog, "ESC")),
                ],
                cancelIndex: 1, content: _content, contentSize: new Vector2(_look.Width, height));
            _open = true;
            _wasCovered = false;
            _nav.Reset();
            // The per-frame Sync hook is only needed when something can cover the box.
            Watch(_look.Covered != null ? _box.GetTree() : null);
            ModalPrompts.Opened(this);
            // An external dismiss with a yes argument accepts the focused row; any other argument
            // cancels.
            OpenPrompts.Opened(this, kind, title, $"dismiss {kind} ok|cancel", arg =>
            {
                if (OpenPrompts.Yes(arg)) Accept(); else Cancel();
                return null;
            });
        }

        void Ensure(UiRoot root)
        {
            if (_box != null && GodotObject.IsInstanceValid(_box)) return;
            _box = UiDialogBox.Create();
            _box.Name = name;
            _box.FitContent = true;
            _box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            root.AddChild(_box);
            if (_box.Window != null) _box.Window.BorderOnTop = true;
            // Presses that arrive while the box is covered are dropped.
            _box.ButtonPressed += (index, _) =>
            {
                if (Covered) return;
                if (index == 0) Accept(); else Cancel();
            };
            _box.ButtonHovered += _ => { if (!Covered) GuiControlNode.PlaySound(1); };
            // The rows live in the dialog's content well.
            _content = new Control { Name = "Content", MouseFilter = Control.MouseFilterEnum.Pass };
            _list = new UiTextList
            {
                Name = "Rows",
                Table = true,
                TableLook = UiTableLook.Pane,
                OpenSides = UiPaneSides.Top | UiPaneSides.Bottom,
                Caps = false,
                MinRowHeight = RowHeight
            };
            _list.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Negative left and positive right offsets make the list 36 units wider than the
            // content area on each side.
            _list.OffsetLeft = -36f;
            _list.OffsetRight = 36f;
            _content.AddChild(_list);
            _list.RowHovered += Move;
            _list.RowClicked += row =>
            {
                if (Covered) return;
                // Focus moves to the clicked row first, because Accept reads FocusedIndex.
                if (_list.FocusedIndex != row) _list.FocusedIndex = row;
                Accept();
            };
        }

        void Move(int row)
        {
            // Does nothing, including playing no sound, for the row already focused, for rows
            // outside the list, or while covered.
            if (_list is null || Covered || row == _list.FocusedIndex || row < 0 || row >= _count) return;
            GuiControlNode.PlaySound(1);
            _list.FocusedIndex = row;
        }

        void Step(int direction)
        {
            if (_list is null || _count <= 0) return;
            // Wraps in both directions; C# % keeps the sign, so adding _count again is needed:
            // focus 0, direction -1, count 5 gives (-1+5)%5=4.
            Move(((_list.FocusedIndex + direction) % _count + _count) % _count);
        }

        void Accept()
        {
            if (!_open || Covered) return;
            // The index and callback are taken before Close runs, since Close clears _accept.
            var index = _list?.FocusedIndex ?? -1;
            var accept = _accept;
            GuiControlNode.PlaySound(0);
            if (!_look.StayOpen) Close();
            // The callback runs after the box is closed unless StayOpen is set, and it is skipped
            // when no valid row is focused.
            if (index >= 0 && index < _count) accept?.Invoke(index);
            if (_open) Sync();   // the handler may have covered the box
        }

        void Cancel()
        {
            if (!_open || Covered) return;
            GuiControlNode.PlaySound(0);
            Close();
        }

        public void Close()
        {
            // Safe to call repeatedly; only the first call after Open unregisters and raises
            // Closed.
            if (!_open) return;
            _open = false;
            _accept = null;
            Watch(null);
            if (_box is not null && GodotObject.IsInstanceValid(_box))
                _box.Visible = false;
            ModalPrompts.Closed(this);
            OpenPrompts.Closed(this);
            Closed?.Invoke();
        }

        /// <summary>
        /// Reports the focused row, the selected row and the row count, e.g. open:2/0/5.
        /// </summary>
        public string Describe() => !_open || _list is null
            ? "closed"
            : $"open:{_list.FocusedIndex}/{_list.SelectedIndex}/{_count}";

        public bool IsOpen => _open;

        /// <summary>The highlighted entry, or -1 when closed.</summary>
        public int FocusedIndex => _open ? (_list?.FocusedIndex ?? -1) : -1;

        /// <summary>The list's scroll offset (reference pixels).</summary>
        public float ScrollOffset => _list?.ScrollOffset ?? 0f;

        /// <summary>Scrolls the list by the given amount (reference pixels).</summary>
        public void Scroll(float referencePixels)
        {
            if (_open && !Covered) _list?.ScrollBy(referencePixels);
        }

        /// <summary>
        /// False whenever the box is closed or the look has no condition.
        /// </summary>
        bool Covered => _open && (_look.Covered?.Invoke() ?? false);

        void Watch(SceneTree tree)
        {
            // Unsubscribes from the old tree only if it still exists, then subscribes to the new
            // one, or to none when given null.
            if (_watching == tree) return;
            if (_watching is not null && GodotObject.IsInstanceValid(_watching))
                _watching.ProcessFrame -= Sync;
            _watching = tree;
            if (tree is not null) tree.ProcessFrame += Sync;
        }

        void Sync()
        {
            if (!_open) return;
            var covered = Covered;
            if (covered == _wasCovered) return;
            _wasCovered = covered;
            // Being covered releases the modal slot so other prompts can take input; uncovering
            // claims it again.
            if (covered) ModalPrompts.Closed(this);
            else
            {
                _nav.Reset();   // drop presses held while covered
                ModalPrompts.Opened(this);
            }
        }

        /// <summary>
        /// The input layer sees the prompt as open only when it is uncovered and its dialog node is
        /// valid and visible.
        /// </summary>
        bool IModalPrompt.PromptOpen => _open && !Covered && _box is not null
            && GodotObject.IsInstanceValid(_box) && _box.IsVisibleInTree();

        void IModalPrompt.PromptAccept() => Accept();

        void IModalPrompt.PromptCancel() => Cancel();

        bool IModalPadPrompt.PromptPad(InputEvent e)
        {
            switch (_nav.Feed(e))
            {
                case UiNavCommand.Up: Step(-1); break;
                case UiNavCommand.Down: Step(1); break;
                case UiNavCommand.Accept: Accept(); break;
                case UiNavCommand.Back: Cancel(); break;
            }
            // Every pad event is consumed, even ones that map to no command.
            return true;
        }

        bool IModalTextPrompt.PromptKey(InputEventKey key)
        {
            // Only Up and Down do anything; accept and cancel keys reach the box through the
            // dialog buttons' key prompts.
            if (key.Keycode is Key.Up or Key.Down)
                Step(key.Keycode == Key.Up ? -1 : 1);
            return true;   // the list is the keyboard: navigate and swallow, never reach the game
        }
    }

    /// <summary>
    /// How a caller sets up the choice list box: an optional note above the rows, the
    /// accept/cancel labels, whether picking leaves the box open, a condition that covers it,
    /// the panel's width in reference units and the row alignment.
    /// </summary>
    sealed record ChoiceListLook
    {
        /// <summary>
        /// Shared instance used when Open is called without a look.
        /// </summary>
        public static readonly ChoiceListLook Default = new();

        /// <summary>The line above the rows; null shows none.</summary>
        public string Note { get; init; }

        /// <summary>Overrides for the accept and cancel labels.</summary>
        public string AcceptLabel { get; init; }
        public string CancelLabel { get; init; }

        /// <summary>Picking leaves the box open.</summary>
        public bool StayOpen { get; init; }

        /// <summary>While true the box ignores input and releases the modal prompt.</summary>
        public Func<bool> Covered { get; init; }

        /// <summary>
        /// Sets the content width passed to the dialog, 560 by default.
        /// </summary>
        public float Width { get; init; } = 560f;

        /// <summary>Centres the rows instead of left-aligning them.</summary>
        public bool CenterRows { get; init; }
    }
}
