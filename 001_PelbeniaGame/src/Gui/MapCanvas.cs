using System;
using Godot;

using Pelbenia.Core.World;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Gui;

// The map screen's map: the world map, its exploration fog, the party markers and the map notes, with notes
// picked by the mouse.
public partial class MapCanvas : GuiBlendedControl {

    private GameWorld? _world;
    private GuiResources? _gui;
    private MapNoteList? _notes;
    // The frame whose position, size and scale the canvas follows; without one the canvas fits the map into its
    // own rectangle.
    private GuiControlNode? _frame;
    private Texture2D? _picture;
    private Texture2D? _dot, _target, _circle, _arrow;
    private GameObject? _hovered;
    private GameObject? _drawnSelected;
    private GameObject? _drawnHovered;

    protected override GuiResources BlendResources => _gui!;

    public event Action? NoteSelected;

    // The colours of the note, selected, hovered, party and leader marks.
    public readonly record struct MarkColors(Color Note, Color Selected, Color Hovered, Color Party, Color Leader = default) {
        public static readonly MarkColors Original = new(MapDrawing.GuiBlue, MapDrawing.Yellow, MapDrawing.Yellow, MapDrawing.Orange);
    }

    // The colour of the drawn fog art; null draws the plain fog dots instead.
    public Color? DrawnFogColor {
        get => _drawnFogColor;
        set {
            // An unchanged colour returns early, so setting the same value again does not redraw.
            if (_drawnFogColor == value) {
                return;
            }
            _drawnFogColor = value;
            if (value is not null) {
                // The fog art is made once on first use and kept when the colour is set back to
                // null.
                _drawnFogArt ??= new DrawnFog();
            }
            QueueRedraw();
        }
    }

    // Whether the marks are drawn by a layer above the canvas instead of by the canvas itself.
    public bool DrawnMarks {
        get => _drawnMarks;
        set {
            _drawnMarks = value;
            // The layer is made only once; later changes just show or hide it.
            if (value && _marksLayer is null) {
                _marksLayer = new(this) { Name = "Marks", MouseFilter = MouseFilterEnum.Ignore };
                // The layer covers the whole canvas.
                _marksLayer.SetAnchorsPreset(LayoutPreset.FullRect);
                AddChild(_marksLayer);
            }
            if (_marksLayer is not null) {
                _marksLayer.Visible = value;
            }
            QueueRedraw();
        }
    }

    // The mark colours.
    public MarkColors Colors {
        get => _colors;
        set {
            _colors = value;
            QueueRedraw();
        }
    }

    // The scale of the marks when the canvas fits the map itself; with a frame the frame's scale is used.
    public float MarkerZoom {
        get => _markerZoom;
        set {
            _markerZoom = value;
            QueueRedraw();
        }
    }

    public void Initialize(GameWorld world, GuiResources gui, MapNoteList notes, GuiControlNode? frame = null) {
        (_world, _gui, _notes, _frame) = (world, gui, notes, frame);
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        _dot = gui.Texture("blackdot");
        _target = gui.Texture("whitetarget");
        _circle = gui.Texture("lbl_mapcircle");
        _arrow = gui.Texture("mm_barrow");
    }

    // Takes up the current map, or the static picture while the map is disabled, and redraws.
    public void Reset() {
        // The disabled state is only read here, so a change to MapDisabled shows after the next
        // Reset.
        _disabled = _world!.MapScreen.MapDisabled;
        _picture = _disabled
            ? _gui!.Texture("lbl_static")
            : _gui!.Texture(_world.Map?.Info.Texture ?? "lbl_mapm28aa") ?? _gui.Texture("lbl_mapm28aa");
        _hovered = null;
        // Reset sets the drawn fog version to -1, so the next _Process queues a redraw.
        _drawnFog = -1;
        QueueRedraw();
    }

    // Follows the frame, or scales the map to cover the canvas and centres it.
    private void Layout() {
        if (_frame is not null) {
            // With a frame the canvas itself is moved and sized to the frame in _Process, so the
            // map starts at the canvas origin and marks use the frame's scale.
            _scale = _markScale = _frame.Scale;
            _origin = Vector2.Zero;
            return;
        }
        // The map height is always taken as 256 pixels, matching the 512 by 256 picture rectangle
        // drawn in _Draw.
        var extent = _world!.Map is { } area ? new Vector2(area.Width, 256) : MapArea;
        // Max rather than Min covers the canvas, so the overflowing side is cut off by
        // ClipContents. For example, a 880 by 256 canvas with a 440 by 256 extent gives scale 2
        // and origin (0, -128).
        _scale = Mathf.Max(Size.X / extent.X, Size.Y / extent.Y);
        // Floor keeps the map on whole pixels, so the picture and the fog dots do not blur.
        _origin = ((Size - extent * _scale) / 2f).Floor();
        _markScale = _markerZoom;
    }

    // Redraws only when something drawn has changed, and follows the frame's movement.
    public override void _Process(double delta) {
        if (!IsVisibleInTree()) {
            return;
        }
        var moved = false;
        if (_frame is not null) {
            if (Position != _frame.Position || Size != _frame.Size) {
                (Position, Size) = (_frame.Position, _frame.Size);
                moved = true;
            }
            moved |= _scale != _frame.Scale;
        }
        var area = ShownMap;
        // The draw caches hold -1 after Reset and while no map is shown, so a version that differs
        // from the last drawn one, or a map reappearing, queues a redraw here.
        moved |= _drawnSelected != _notes!.Selected || _drawnHovered != _hovered ||
            area is not null && (area.Version != _drawnFog || area.MarkerVersion != _drawnMarkers) ||
            _world!.PartyMembers.Count != _drawnParty || AreaMap.MapScreenFogDrawn != _drawnFogShown;
        // Whether each note was shown when last checked, so that a note shown or hidden redraws the canvas.
        var notes = _notes.Notes;
        // A change in the number of notes starts the shown flags afresh, all false, and always
        // redraws once.
        if (_drawnShown.Length != notes.Count) {
            _drawnShown = new bool[notes.Count];
            moved = true;
        }
        for (var i = 0; i < notes.Count; i++) {
            var shown = _notes!.IsShown(notes[i]);
            moved |= shown != _drawnShown[i];
            _drawnShown[i] = shown;
        }
        if (moved) {
            QueueRedraw();
        }
    }

    public override void _Draw() {
        // Layout runs on every draw so that a resize or a new frame scale is picked up before
        // anything is placed.
        Layout();
        var area = ShownMap;
        // The values recorded here are what _Process compares against, so they must be taken from
        // the same map that is drawn.
        _drawnFog = area?.Version ?? -1;
        _drawnMarkers = area?.MarkerVersion ?? -1;
        _drawnSelected = _notes!.Selected;
        _drawnHovered = _hovered;
        _drawnParty = _world!.PartyMembers.Count;

        DrawSetTransform(_origin, 0f, new(_scale, _scale));
        if (_picture is not null) {
            DrawTextureRect(_picture, new(0, 0, 512, 256), false);
        }
        if (area is null) {
            return;
        }

        // The fog: the drawn fog art in its colour, or else the plain fog dots.
        _drawnFogShown = AreaMap.MapScreenFogDrawn;
        if (_drawnFogShown && _drawnFogColor is { } fogColor && _drawnFogArt is not null) {
            _drawnFogArt.Draw(this, area, Vector2.Zero, fogColor);
        } else if (_drawnFogShown && _dot is not null) {
            MapDrawing.DrawFog(this, area, _dot, Vector2.Zero);
        }

        // The marks are placed in canvas coordinates through Local, which already applies origin
        // and scale, so the map transform is reset first.
        DrawSetTransform(Vector2.Zero);
        // The marks are drawn unscaled above the map, or by the marks layer while it is on.
        var markScale = _markScale;
        if (_drawnMarks) {
            // The canvas returns here without drawing its own marks, so the layer, which draws
            // through DrawMarksOn, is the only place they show.
            _marksLayer?.QueueRedraw();
            return;
        }
        if (_target is not null) {
            foreach (var note in _notes.Notes) {
                if (note != _notes.Selected && _notes.IsShown(note) && area.TryToPixel(note.Position, out var px, out var py)) {
                    DrawTextureRect(_target, Square(Local(px, py), 14 * markScale), false, note == _hovered ? _colors.Hovered : _colors.Note);
                }
            }
            // The selected note is drawn last and larger, so it lies above the other notes.
            if (_notes.Selected is { } selected && _notes.IsShown(selected) && area.TryToPixel(selected.Position, out var x, out var y)) {
                DrawTextureRect(_target, Square(Local(x, y), 20 * markScale), false, _colors.Selected);
            }
        }
        // At most three party members get markers, so Markers is only read at indices 0 to 2.
        var partyShown = Math.Min(_world.PartyMembers.Count, 3);
        if (_circle is not null) {
            // Marker 0 is the leader's, drawn as the arrow below; the other members get a circle.
            for (var i = 1; i < partyShown; i++) {
                var mark = area.Markers[i];
                if (!mark.Unset) {
                    DrawTextureRect(_circle, Square(Local(mark.X, mark.Y), 16 * markScale), false, _colors.Party);
                }
            }
        }
        if (_arrow is not null && !area.Markers[0].Unset) {
            var mark = area.Markers[0];
            // The position is divided by markScale because Turned scales it back by markScale
            // along with the arrow, leaving the arrow centred on the leader.
            DrawSetTransformMatrix(MapDrawing.Turned(Local(mark.X, mark.Y) / markScale, mark.Heading, markScale));
            // The 32 by 32 rectangle is centred on the origin, so the arrow turns about its
            // middle.
            DrawTextureRect(_arrow, new(-16, -16, 32, 32), false);
        }
    }

    // Draws the note marks, the party dots and the leader's dart onto another canvas item.
    internal void DrawMarksOn(CanvasItem item) {
        if (ShownMap is not { } area) {
            return;
        }
        var markScale = _markScale;
        // The outline width grows with the marks, 1.5 pixels at scale 1 and 3 at scale 2.
        var outline = 1.5f * markScale;
        foreach (var note in _notes!.Notes) {
            if (note != _notes.Selected && _notes.IsShown(note) && area.TryToPixel(note.Position, out var px, out var py)) {
                MapDrawing.DrawNoteMark(item, Local(px, py), 6 * markScale, note == _hovered ? _colors.Hovered : _colors.Note, MarkOutline, outline);
            }
        }
        if (_notes.Selected is { } selected && _notes.IsShown(selected) && area.TryToPixel(selected.Position, out var x, out var y)) {
            MapDrawing.DrawNoteMark(item, Local(x, y), 8.5f * markScale, _colors.Selected, MarkOutline, outline);
        }
        var partyShown = Math.Min(_world!.PartyMembers.Count, 3);
        for (var i = 1; i < partyShown; i++) {
            var mark = area.Markers[i];
            if (!mark.Unset) {
                MapDrawing.DrawDot(item, Local(mark.X, mark.Y), 5 * markScale, _colors.Party, MarkOutline, outline);
            }
        }
        if (!area.Markers[0].Unset) {
            var mark = area.Markers[0];
            UiDart.DrawCentred(item, Local(mark.X, mark.Y), MapDrawing.HeadingDirection(mark.Heading), 15 * markScale, _colors.Leader, MarkOutline, outline);
        }
    }

    // A map pixel in the canvas's own coordinates.
    private Vector2 Local(float x, float y) => _origin + new Vector2(x, y) * _scale;

    private static Rect2 Square(Vector2 centre, float side) => new(centre - new Vector2(side, side) / 2, new(side, side));

    // The current map, or null while the map is disabled.
    private AreaMap? ShownMap => _disabled ? null : _world!.Map;

    // The note under a local position, the selected note first, or null.
    private GameObject? NoteAt(Vector2 p) {
        var area = ShownMap;
        if (area is null) {
            return null;
        }
        // Layout is run again because input can arrive before the next draw, after the frame or
        // size has changed.
        Layout();
        var markScale = _markScale;
        // The selected note is tested first with its larger 20 pixel square, so it wins where it
        // overlaps other notes, just as it is drawn above them.
        if (_notes!.Selected is { } selected && _notes.IsShown(selected) && area.TryToPixel(selected.Position, out var x, out var y) &&
            Square(Local(x, y), 20 * markScale).HasPoint(p)) {
            return selected;
        }
        // The first shown note that matches is returned, so where notes overlap the earliest in
        // the list is picked.
        foreach (var note in _notes.Notes) {
            if (note != _notes.Selected && _notes.IsShown(note) && area.TryToPixel(note.Position, out var px, out var py) &&
                Square(Local(px, py), 14 * markScale).HasPoint(p)) {
                return note;
            }
        }
        return null;
    }

    public override void _GuiInput(InputEvent @event) {
        if (@event is InputEventMouseMotion motion) {
            _hovered = NoteAt(motion.Position);
        } else if (@event is InputEventMouseButton { Pressed: false } button && button.ButtonIndex == MouseButtons.Primary &&
            NoteAt(button.Position) is { } note) {
            GuiControlNode.PlaySound(0);
            _notes!.Select(note);
            NoteSelected?.Invoke();
            AcceptEvent();
        }
    }

    // Leaving the canvas clears the hovered note; a canvas without a frame redraws when resized.
    public override void _Notification(int what) {
        base._Notification(what);
        // The hovered note is cleared without a redraw here; _Process sees the change and redraws.
        if (what == NotificationMouseExit && _hovered is not null) {
            _hovered = null;
        } else if (what == NotificationResized && _frame is null) {
            QueueRedraw();
        }
    }

    private Color? _drawnFogColor;
    private DrawnFog? _drawnFogArt;
    private int _drawnFog = -1;
    private int _drawnMarkers = -1;
    private int _drawnParty = -1;
    private bool[] _drawnShown = [];
    private bool _drawnFogShown = true;
    private MarkColors _colors = MarkColors.Original;
    private float _markerZoom = 1f;
    public static readonly Vector2 MapArea = new(440, 256);
    private static readonly Color MarkOutline = new(0, 0, 0, 0.9f);
    private bool _drawnMarks;
    private MarksLayer? _marksLayer;
    private float _scale, _markScale;
    private Vector2 _origin;
    private bool _disabled;
}
