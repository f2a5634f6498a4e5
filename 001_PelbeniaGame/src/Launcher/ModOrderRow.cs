using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// A row in an ordered list of mods, that can be grabbed and dropped where it belongs.
///
/// The two lists the launcher shows — Pelbenia's mods and those of the game and its own
/// tools — are each the order those systems build. Being able to see the order is
/// being able to find out why a fix sits above the thing it fixes, and being
/// able to change it is what a player testing a load change needs.
///
/// Not a Button: holding one down to drag would
/// depress it for as long as the hold lasted.
/// </summary>
public partial class ModOrderRow : PanelContainer
{
    private readonly System.Action<string, int> _move;
    private readonly Label _name;
    private readonly StyleBoxFlat _resting;
    private readonly StyleBoxFlat _held;
    private readonly int _firstNumber;
    private bool _dragging;
    private readonly string _id = "";
    private readonly string _title = "";

    // Godot rebuilds a control it deserialises through the exported parameterless
    // constructor, and there it only needs to exist — the fields of a row that is
    // never rendered cannot be read as anything.
    public ModOrderRow()
    {
        _id = "";
        _title = "";
        _move = null!;
        _name = null!;
        _resting = null!;
        _held = null!;
    }

    public ModOrderRow(int index, string title, bool workshop = false)
        : this(index, 0, title, "", null, workshop)
    {
    }

    /// <param name="move">Called with the mod's folder and the index it was dropped
    /// at, within the list it belonged to. Null for a fixed mod: a row that can only
    /// ever answer with -1 has no business taking a press.</param>
    /// <param name="workshop">Steam delivered it rather than the player. Marked,
    /// because where it sits is the one thing here Pelbenia does to it.</param>
    public ModOrderRow(int index, int firstNumber, string title, string id, System.Action<string, int>? move, bool workshop = false)
    {
        _id = id;
        _title = title;
        _move = move!;
        _firstNumber = firstNumber;
        _resting = LauncherTheme.Box(move == null ? LauncherTheme.Surface : LauncherTheme.SurfaceRaised, LauncherTheme.Border);
        _held = LauncherTheme.Box(LauncherTheme.SurfaceHover, LauncherTheme.Accent);
        AddThemeStyleboxOverride("panel", _resting);

        // Children ignore the mouse so presses anywhere on the row reach this row's _GuiInput
        // instead of being taken by a label or the handle.
        var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 10);
        AddChild(line);

        if (move != null)
        {
            MouseDefaultCursorShape = CursorShape.Drag;
            line.AddChild(new DragHandle());
        }
        else
        {
            // A fixed mod carries no handle, so the indent the handle's cell makes
            // is given back rather than left asking where the order lives.
            MouseFilter = MouseFilterEnum.Ignore;
            line.AddChild(new Control { CustomMinimumSize = new Vector2(10, 0), MouseFilter = MouseFilterEnum.Ignore });
        }

        _name = LauncherTheme.Label("", 14, move == null ? LauncherTheme.Muted : LauncherTheme.Text);
        _name.MouseFilter = MouseFilterEnum.Ignore;
        _name.ClipText = true;
        _name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(_name);

        if (workshop)
        {
            line.AddChild(new WorkshopBadge { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(18, 18) });
        }

        Number(index);
    }

    private void Number(int index)
    {
        // _name is null only on a row built through the parameterless constructor.
        if (_name != null)
        {
            // Shown number is one-based and offset by the rows above this list; with firstNumber 3
            // and index 0 the label reads "4".
            _name.Text = $"{_firstNumber + index + 1}  {_title}";
        }
    }

    /// <summary>
    /// Only movable rows count, so fixed rows never shift the slot or drop index a movable row
    /// reports.
    /// </summary>
    private List<ModOrderRow> Rows() =>
        GetParent().GetChildren().OfType<ModOrderRow>().Where(r => r._move != null).ToList();

    public override void _GuiInput(InputEvent input)
    {
        if (_move == null)
        {
            return;
        }

        if (input is InputEventMouseButton button)
        {
            // Other buttons are not accepted, so they pass on to the parent.
            if (button.ButtonIndex != MouseButton.Left)
            {
                return;
            }

            if (button.Pressed)
            {
                _dragging = true;
                AddThemeStyleboxOverride("panel", _held);
            }
            else if (_dragging)
            {
                _dragging = false;
                AddThemeStyleboxOverride("panel", _resting);
                // The index reported is the position among movable rows only, not among all
                // children of the parent.
                _move?.Invoke(_id, Rows().IndexOf(this));
            }

            // Press and release are both accepted so the parent does not also react to the drag.
            AcceptEvent();
        }
        else if (input is InputEventMouseMotion && _dragging)
        {
            Follow();
            AcceptEvent();
        }
    }

    private void Follow()
    {
        var rows = Rows();
        float pointer = GetParent<Control>().GetLocalMousePosition().Y;
        // This row is skipped so its own midpoint never counts against the pointer; a pointer past
        // the midpoints of two other rows gives slot 2.
        int slot = rows.Count(r => r != this && r.Position.Y + r.Size.Y / 2f < pointer);
        if (slot == rows.IndexOf(this))
        {
            return;
        }

        // The target child index is counted from the first movable row, which relies on the
        // movable rows sitting together in the parent.
        GetParent().MoveChild(this, rows[0].GetIndex() + slot);
        var renumbered = Rows();
        // A single move shifts every row between the old and new slot, so the whole list is
        // renumbered.
        for (int i = 0; i < renumbered.Count; i++)
        {
            renumbered[i].Number(i);
        }
    }
}
