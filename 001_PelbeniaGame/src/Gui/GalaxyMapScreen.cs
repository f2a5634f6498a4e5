/*
 * Shows a galaxy map over a CanvasLayer in one of two forms, chosen at each Open. One form is
 * built from the "galaxymap" GUI layout, with its own planet buttons and 3D previews. The other is
 * Pelbenia's UiGalaxyMapScreen, with a list, chart markers and prompts. Both forms share the
 * world's GalaxyMapScreenState, which holds the planets, the selection and the shown planet.
 * Clicks, keys, pad navigation and prompts all go through PlanetClicked, Step, Travel and Cancel,
 * which update that state and then refresh the form on screen through Select and ShowPlanet.
 * Initialize must run before Open; Open pauses the world and registers with the prompt services,
 * and Close undoes both and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Gui.Pazaak;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.CharGen;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Game.World;

namespace Pelbenia.Game.Gui;

/// <summary>The galaxy map with its sixteen planets: a list and markers to pick
/// from, the galaxy and the selected planet in 3D, and its description.</summary>
public partial class GalaxyMapScreen : Node, IModalPrompt, IModalPadPrompt
{
    /// <summary>
    /// String reference for the title on Pelbenia's path; an empty lookup falls back to "Galaxy
    /// Map".
    /// </summary>
    public const int TitleStrRef = 33571;

    /// <summary>
    /// Indices into _hints. They must match the order in which OpenPelbenia adds the two prompts,
    /// because HintPressed compares the pressed index against them.
    /// </summary>
    private const int TravelHint = 0;
    private const int CancelHint = 1;

    /// <summary>
    /// Centre of the planet's mesh bounds in the model root's local space. FitPlanet sets it, and
    /// FramePlanet turns it back into world space every frame.
    /// </summary>
    private Vector3 _planetCentre;

    /// <summary>The CanvasLayer both of the screen's roots are added to.</summary>
    private CanvasLayer? _layer;

    /// <summary>Pelbenia's galaxy map, with its list, markers, description and prompts.</summary>
    private Pelbenia.Game.Ui.Components.UiRoot? _pelbeniaRoot;
    private Pelbenia.Game.Ui.Menu.UiGalaxyMapScreen? _pelbeniaView;
    private Pelbenia.Game.Gui.Prompts.PromptGlyphs? _glyphs;
    private Pelbenia.Game.Ui.CharGen.UiFramedView? _pelbeniaGalaxy;
    private Pelbenia.Game.Ui.CharGen.UiFramedView? _pelbeniaPlanet;
    private StaticModel? _pelbeniaPlanetModel;
    /// <summary>
    /// Each planet row's marker position as a fraction of the chart rectangle, filled by
    /// MarkerPositions. A row whose button the layout lacks keeps Vector2.Zero.
    /// </summary>
    private readonly Vector2[] _markerAt = new Vector2[Planets];
    private bool _pelbeniaShown;
    /// <summary>
    /// Distance from the planet centre at which the camera settles. It stays 1 until FitPlanet
    /// first measures a model.
    /// </summary>
    private float _planetEnd = 1f;
    private readonly UiNav _nav = new();
    /// <summary>
    /// Maps list index to planet row. After ShowPelbeniaFirst it holds only pickable rows, so list
    /// row i is planet _rows[i].
    /// </summary>
    private readonly List<int> _rows = new(Planets);
    private readonly List<UiItemRowData> _rowData = new(Planets);
    private readonly List<UiGalaxyMarker> _markers = new(Planets);
    private readonly List<Prompt> _hints = new(2);
    /// <summary>The two hints' captions — the layout's BTN_ACCEPT and BTN_BACK;
    /// "Travel" and "Cancel" otherwise.</summary>
    private string _travelLabel = "Travel", _cancelLabel = "Cancel";

    public BarkBubble? Bark { get; set; }

    public event Action? Closed;

    private const int GuiOpen = 4;
    private const int GuiClose = 5;

    /// <summary>The backdrop painted behind the whole screen.</summary>
    public const string Backdrop = "800x600map";

    private const string GalaxyModel = "galaxy";
    private const string PlanetView = "3D_PlanetModel";
    private const string GalaxyView = "3D_PlanetDisplay";
    private const int Planets = 16;

    /// <summary>Whether the layout loaded, so the map can be opened.</summary>
    internal bool AnswersRequests { get; private set; }

    private Pelbenia.Core.World.GameWorld? _world;
    private GuiResources? _gui;
    private GameData? _data;
    private GuiView? _view;
    private Control? _root, _frame, _panel;
    private TextureRect? _backdrop;
    private readonly GuiControlNode?[] _buttons = new GuiControlNode?[Planets];
    private CharacterPreview? _galaxyView, _planetView;
    private AreaLoader? _loader;
    private StaticModel? _galaxy;
    private bool _open, _tookPause;

    /// <summary>
    /// Reads through _world with the null-forgiving operator, so nothing that touches State may run
    /// before Initialize.
    /// </summary>
    private GalaxyMapScreenState State => _world!.GalaxyMapScreen;

    // --- Pelbenia's own path ------------------------------------------------

    private UiGalaxyMapScreen? EnsurePelbenia()
    {
        // Built once and cached; later opens reuse the same view and root.
        if (_pelbeniaView != null)
            return _pelbeniaView;
        // Without the layer from Initialize nothing can be built, and Open then uses the layout
        // form.
        if (_layer == null)
            return null;

        _glyphs = new PromptGlyphs(_gui!.Data, Pelbenia.Game.Gui.Prompts.InputMode.Instance);
        _pelbeniaRoot = new UiRoot { Name = "GalaxyMapPelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        var view = UiGalaxyMapScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(view);
        _pelbeniaRoot.FitTo(20f, [view.GetNode<Control>("Window")]);
        view.Glyphs = _glyphs;
        // An empty or missing string for TitleStrRef gives the English fallback title.
        view.SetTitle(_gui.String(TitleStrRef) is { Length: > 0 } t ? t : "Galaxy Map");
        // Captions come from the layout view built in Initialize, so a layout that lacks these
        // tags keeps the fallback words.
        _travelLabel = Label("BTN_ACCEPT", _travelLabel);
        _cancelLabel = Label("BTN_BACK", _cancelLabel);
        MarkerPositions();
        // The unsigned cast rejects negative and too-large indices in one comparison; -1 becomes
        // 4294967295 and fails the test.
        view.List.RowPressed += index =>
        {
            if ((uint)index < (uint)_rows.Count)
                PlanetPressed(_rows[index]);
        };
        view.List.RowHovered += index =>
            view.Markers.Hovered = (uint)index < (uint)_rows.Count ? _rows[index] : -1;
        view.List.MouseExited += () => view.Markers.Hovered = -1;
        // Markers report planet rows directly, so they need no mapping through _rows.
        view.Markers.MarkerPressed += PlanetPressed;
        view.Prompts.PromptPressed += HintPressed;
        view.Prompts.PromptHovered += _ => GuiControlNode.PlaySound(1);
        return _pelbeniaView = view;

        // The caption the layout gives a button, or the fallback.
        string Label(string tag, string fallback)
        {
            string? text = _view?.Find(tag)?.Text;
            return text is { Length: > 0 } ? text : fallback;
        }
    }

    /// <summary>Where each planet's marker sits on the chart, from the layout's
    /// placement of the planet's button.</summary>
    private void MarkerPositions()
    {
        // Uses the "galaxymap" layout and falls back to "galaxymap_p", the same order Initialize
        // uses.
        var gui = _gui!.Layout("galaxymap") ?? _gui.Layout("galaxymap_p");
        Pelbenia.Core.Formats.Gui.GuiRect chart;
        // The chart needs a positive width and height because both are divisors below; otherwise
        // no marker position is set.
        if (gui?.Find(GalaxyView)?.Extent is not { Width: > 0, Height: > 0 } found)
            return;
        chart = found;
        foreach (var planet in State.Planets)
            if (planet.GuiTag is { } tag && gui.Find(tag)?.Extent is { } mark)
                _markerAt[planet.Row] = new Vector2(
                    ((mark.Left + mark.Width / 2f) - chart.Left) / chart.Width,
                    ((mark.Top + mark.Height / 2f) - chart.Top) / chart.Height);
    }

    private void OpenPelbenia()
    {
        if (_pelbeniaRoot == null || _pelbeniaView == null)
            return;
        // The model loader is created lazily and shared with the layout form's EnsureScenes.
        _loader ??= AreaLoader.ModelsOnly(_data!);
        _nav.Reset();
        // A huge negative scroll puts the description back at its top on every open.
        _pelbeniaView.Description.ScrollBy(-1_000_000f);
        _pelbeniaView.Markers.Hovered = -1;
        _pelbeniaRoot.Visible = true;
        // Moving the root to the last child draws it above the layer's other children.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        // The galaxy and planet views are created on every open and freed again by ClosePelbenia
        // through FreePelbeniaViews.
        _pelbeniaGalaxy = UiGalaxyMapScreen.AddView(_pelbeniaView.ChartHost, 0f);
        var galaxy = _loader.BuildModel(GalaxyModel);
        _pelbeniaGalaxy.Preview.ShowScene(galaxy, "camerahook");
        galaxy?.Play("default", true);
        _pelbeniaPlanet = UiGalaxyMapScreen.AddView(_pelbeniaView.PreviewHost, 36f);
        _hints.Clear();
        // Travel is added first and Cancel second; TravelHint and CancelHint depend on this order.
        _hints.Add(new Prompt(_travelLabel, PadButton.South, null, InputContexts.PCGUI, "RETURN"));
        _hints.Add(new Prompt(_cancelLabel, PadButton.East, null, InputContexts.PCGUI, "ESC"));
        _pelbeniaView.SetPrompts(_hints);
        // Registers with ModalPrompts so accept, cancel and pad input reach the IModalPrompt
        // members below; ClosePelbenia and FreePelbenia pair it with ModalPrompts.Closed.
        ModalPrompts.Opened(this);
    }

    /// <summary>Fills the list and the markers with the shown planets; the
    /// description stays empty until a planet is selected.</summary>
    private void ShowPelbeniaFirst()
    {
        if (_pelbeniaView is not { } view)
            return;
        // Fills _rows with the rows of every shown planet, pickable or not, before the list is
        // built.
        State.ShownRows(_rows);
        _rowData.Clear();
        _markers.Clear();
        foreach (int row in _rows)
        {
            var planet = State.Planets[row];
            var icon = planet.Icon is { } name ? _gui!.Texture(name) : null;
            string planetName = PlanetName(planet);
            bool pickable = State.Pickable(row);
            // Planets that can't be picked still get a greyed marker on the chart but no list row.
            if (pickable)
                _rowData.Add(new UiItemRowData(icon, planetName, Count: 1));
            _markers.Add(new UiGalaxyMarker(row, _markerAt[row], icon, planetName, pickable));
        }
        // Only the pickable planets have rows in the list.
        _rows.RemoveAll(row => !State.Pickable(row));
        view.List.SetRows(_rowData);
        view.Markers.SetMarkers(_markers);
        RenderPelbeniaSelection();
        // Open has already run ShowPlanet for the selected planet, which filled the description,
        // so it is cleared only when nothing is selected.
        if (State.Selected < 0)
        {
            view.Description.Title = "";
            view.Description.Text = "";
        }
    }

    /// <summary>
    /// A zero string reference yields an empty name without a lookup.
    /// </summary>
    private string PlanetName(GalaxyMapPlanet planet) =>
        planet.NameStrRef == 0 ? "" : _gui!.String(planet.NameStrRef);

    private void RenderPelbeniaSelection()
    {
        if (_pelbeniaView is not { } view)
            return;
        // IndexOf returns -1 when the selected planet has no list row, because it is unpickable or
        // nothing is selected.
        view.List.FocusedIndex = _rows.IndexOf(State.Selected);
        view.Markers.Selected = State.Selected;
    }

    private void ShowPelbeniaPlanet(GalaxyMapPlanet planet)
    {
        if (_pelbeniaView is not { } view)
            return;
        view.Description.Title = PlanetName(planet);
        view.Description.Text = planet.DescriptionStrRef == 0
            ? "" : _gui!.String(planet.DescriptionStrRef);
        if (_pelbeniaPlanet == null)
            return;
        // A new model is built each time a planet is shown and replaces the previous one in the
        // preview.
        _pelbeniaPlanetModel = planet.Model is { } model ? _loader?.BuildModel(model) : null;
        _pelbeniaPlanet.Preview.ShowScene(_pelbeniaPlanetModel, "camerahook");
        if (_pelbeniaPlanetModel is not { } shown)
            return;
        shown.Play("zoomin");
        shown.Play("rotate", true, true);
        // FitPlanet sets the field of view and _planetEnd, and FramePlanet then places the camera
        // at once instead of waiting for the next _Process.
        FitPlanet(shown);
        FramePlanet();
    }

    /// <summary>Sets the planet camera's field of view so that the planet's
    /// bounding sphere, seen from where the zoom-in leaves the camera, fills
    /// the frame.</summary>
    private void FitPlanet(StaticModel model)
    {
        if (_pelbeniaPlanet?.Preview is not { } preview)
            return;
        // The inverse of the root's global transform brings each mesh's bounds into root-local
        // space, so the centre stays valid as the root moves or rotates.
        var toAssets = model.Root.GlobalTransform.AffineInverse();
        Aabb? box = null;
        foreach (Node node in model.Root.FindChildren("*", nameof(MeshInstance3D)))
        {
            if (node is MeshInstance3D own && own.Mesh != null)
            {
                var b = toAssets * own.GlobalTransform * own.GetAabb();
                box = box is { } a ? a.Merge(b) : b;
            }
        }
        if (box is not { } bounds)
            return;
        _planetCentre = bounds.GetCenter();
        // The radius is half of the box's longest side.
        float radius = Mathf.Max(bounds.Size.X, Mathf.Max(bounds.Size.Y, bounds.Size.Z)) / 2f;
        var start = Vector3.Zero;
        if (model.Model.FindNode("camerahook") is { } hook)
        {
            // The camera starts at the hook's rest position, converted by GameSpace.V.
            start = GameSpace.V(hook.Position);
            // The camera ends where the first zoom-in animation leaves its hook.
            foreach (var animation in model.Model.Animations)
                if (animation.Name.Equals("zoomin", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var node in animation.Root.DescendantsAndSelf())
                        if (node.Name.Equals("camerahook", StringComparison.OrdinalIgnoreCase) &&
                            node.GetController(MdlControllerType.Position) is { RowCount: > 0 } path)
                            start += GameSpace.V(path.RowVector3(path.RowCount - 1));
                    break;
                }
        }
        // The distance is kept at least 1.05 radii, so the square root below stays positive.
        _planetEnd = Mathf.Max(start.DistanceTo(_planetCentre), radius * 1.05f);
        // This is the tangent of the half-angle that a sphere of this radius subtends from this
        // distance.
        float tangent = radius / Mathf.Sqrt(_planetEnd * _planetEnd - radius * radius);
        // The field of view is widened by PlanetFill so the sphere takes 98% of the frame. For
        // radius 1 at distance 2, the tangent is 1/sqrt(3) ≈ 0.577, and 0.577 / 0.98 ≈ 0.589 gives
        // 2 × atan(0.589) ≈ 61 degrees.
        preview.Camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(tangent / PlanetFill));
    }

    /// <summary>The share of the frame the sphere fills.</summary>
    private const float PlanetFill = 0.98f;

    /// <summary>
    /// Exponent that compresses how far the camera may drift beyond _planetEnd; see FramePlanet.
    /// </summary>
    private const float PlanetZoomPower = 0.3f;

    private void FramePlanet()
    {
        // Bails out when there is no preview, when the model root has been freed, or when the
        // camera's parent is not in the tree yet.
        if (_pelbeniaPlanet?.Preview is not { } preview ||
            _pelbeniaPlanetModel is not { Root: { } root } || !GodotObject.IsInstanceValid(root) ||
            preview.Camera.GetParent() is not Node3D holder || !holder.IsInsideTree())
            return;
        var centre = root.GlobalTransform * _planetCentre;
        var direction = holder.GlobalPosition - centre;
        float distance = direction.Length();
        if (distance < 0.0001f)
            return;
        // Beyond _planetEnd the distance grows only by the 0.3 power. For _planetEnd 2 and
        // distance 18, the ratio 9 becomes 9^0.3 ≈ 1.93, giving 3.87. Closer than _planetEnd, the
        // distance is kept as it is.
        float target = distance > _planetEnd ? _planetEnd * Mathf.Pow(distance / _planetEnd, PlanetZoomPower) : distance;
        var up = holder.GlobalBasis.Y;
        var position = centre + direction / distance * target;
        // When the holder's up axis nearly matches the viewing direction, LookAt would have no
        // usable basis, so world up is used.
        if (Mathf.Abs(up.Normalized().Dot(direction / distance)) > 0.99f)
            up = Vector3.Up;
        // The camera sits on the line from the planet centre toward its animated holder, at the
        // compressed distance, and faces the centre.
        preview.Camera.LookAtFromPosition(position, centre, up);
    }

    private void PlanetPressed(int row)
    {
        // Marker and list input is ignored unless Pelbenia's form is the one open.
        if (!PelbeniaShown)
            return;
        GuiControlNode.PlaySound(0);
        PlanetClicked(row);
    }

    private void HintPressed(int index)
    {
        if (!PelbeniaShown)
            return;
        GuiControlNode.PlaySound(0);
        if (index == TravelHint)
            Travel(false);
        else if (index == CancelHint)
            Cancel(false);
    }

    private void ClosePelbenia()
    {
        // This guard makes ModalPrompts.Closed run once per open.
        if (!_pelbeniaShown)
            return;
        _pelbeniaShown = false;
        if (_pelbeniaRoot != null)
            _pelbeniaRoot.Visible = false;
        FreePelbeniaViews();
        _nav.Reset();
        ModalPrompts.Closed(this);
    }

    /// <summary>Frees the galaxy and planet views; the next open builds them anew.</summary>
    private void FreePelbeniaViews()
    {
        foreach (var view in new[] { _pelbeniaGalaxy, _pelbeniaPlanet })
            if (view != null && GodotObject.IsInstanceValid(view))
            {
                // Removing the view from its parent before QueueFree takes it out of the tree at
                // once, rather than at the end of the frame.
                view.GetParent()?.RemoveChild(view);
                view.QueueFree();
            }
        _pelbeniaGalaxy = _pelbeniaPlanet = null;
        _pelbeniaPlanetModel = null;
    }

    private void FreePelbenia()
    {
        // Runs unconditionally from _ExitTree, whether or not the map is open.
        ModalPrompts.Closed(this);
        FreePelbeniaViews();
        if (_pelbeniaRoot != null && GodotObject.IsInstanceValid(_pelbeniaRoot))
            _pelbeniaRoot.QueueFree();
        _pelbeniaRoot = null;
        _pelbeniaView = null;
        _glyphs?.Dispose();
        _glyphs = null;
        _pelbeniaShown = false;
    }

    /// <summary>
    /// ModalPrompts checks this; the accept and cancel calls pass fromKey true, so they play the
    /// select sound.
    /// </summary>
    bool IModalPrompt.PromptOpen => PelbeniaShown;
    void IModalPrompt.PromptAccept() => Travel(true);
    void IModalPrompt.PromptCancel() => Cancel(true);

    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        if (!PelbeniaShown)
            return false;
        // Feed turns a pad event into a navigation command; the method returns true while the map
        // is shown, which claims the event even when no command results.
        if (_nav.Feed(e) is { } command and not UiNavCommand.None)
            Nav(command);
        return true;
    }

    private void ProcessPelbenia(double delta)
    {
        if (!PelbeniaShown)
            return;
        // The camera is reframed every frame, so it follows the hook's animation while keeping the
        // compressed distance.
        FramePlanet();
        // In pad mode, any mouse hover is cleared each frame so that only the selection is
        // highlighted.
        if (_glyphs?.Mode == InputModeKind.Pad &&
            _pelbeniaView?.Markers is { Hovered: >= 0 } markers)
            markers.Hovered = -1;
        // Tick produces the commands that repeat while a direction is held.
        if (_nav.Tick(delta) is { } command and not UiNavCommand.None)
            Nav(command);
        if (_nav.Scroll != 0f)
            _pelbeniaView?.Description.ScrollBy(_nav.Scroll * (float)delta * 900f);
    }

    private void Nav(UiNavCommand command)
    {
        switch (command)
        {
            // Up and Left step back through the planets, and Down and Right step forward; other
            // commands do nothing.
            case UiNavCommand.Up or UiNavCommand.Left:
                Step(-1);
                break;
            case UiNavCommand.Down or UiNavCommand.Right:
                Step(1);
                break;
            case UiNavCommand.Accept:
                Travel(true);
                break;
            case UiNavCommand.Back:
                Cancel(true);
                break;
        }
    }

    // --- Harness ----------------------------------------------------------

    internal Vector2? PelbeniaPoint(string target)
    {
        if (!PelbeniaShown || _pelbeniaView is not { } view)
            return null;
        // The target has the form "kind:index", for example "row:2"; the result is that element's
        // centre in canvas coordinates, or null.
        string[] parts = target.Split(':', StringSplitOptions.None);
        if (parts.Length != 2 || !int.TryParse(parts[1], out int index) || index < 0)
            return null;
        switch (parts[0].ToLowerInvariant())
        {
            case "planet":
                // For "planet" the index is a planet row, looked up among the markers.
                if (view.Markers.Find(index) is { } marker)
                    return view.Markers.GetGlobalTransformWithCanvas() * view.Markers.Centre(marker);
                break;
            case "row":
                if (index < view.List.Count)
                {
                    var r = UiGalaxyMapScreen.WindowRect(view.List.Row(index));
                    return r.Position + r.Size / 2f;
                }
                break;
            case "hint":
                var entry = view.Prompts.EntryRect(index);
                // A zero-width entry rectangle means no such hint, so nothing is returned.
                if (entry.Size.X > 0f)
                    return view.Prompts.GetGlobalTransformWithCanvas() * (entry.Position + entry.Size / 2f);
                break;
        }
        return null;
    }

    private string PlanetCamera()
    {
        // Returns an empty string when there is no planet model or when the camera is not in the
        // tree.
        if (_pelbeniaPlanet?.Preview is not { } preview || _pelbeniaPlanetModel is not { } model ||
            !preview.Camera.IsInsideTree())
            return "";
        var position = preview.Camera.GlobalPosition;
        float distance = position.DistanceTo(model.Root.GlobalPosition);
        return FormattableString.Invariant(
            $"planetcam={distance:0.00} fov={preview.Camera.Fov:0.0} zoom={(model.PlayingTime is { } t ? FormattableString.Invariant($"{t:0.00}") : "done")} ");
    }

    internal string DescribePelbenia()
    {
        if (!_open)
            return "galaxymap: shown=0";
        if (!PelbeniaShown || _pelbeniaView is not { } view)
            return "galaxymap: shown=0 (the original's galaxy map is up)";
        string text = view.Description.Text.Replace('\n', ' ');
        // The description is flattened to one line and cut to 40 characters, so the status line
        // stays short.
        if (text.Length > 40)
            text = text.Substring(0, 40);
        var sb = new System.Text.StringBuilder();
        sb.Append($"galaxymap: shown=1 title=\"{view.Title}\" selected={State.Selected} shownplanet={State.Shown} " +
            $"rows={string.Join(",", _rows)} listfocus={view.List.FocusedIndex} hovered={view.Markers.Hovered} " +
            $"model={(_pelbeniaPlanetModel == null ? "none" : State.Planets[Math.Max(0, State.Shown)].Model)} " +
            $"galaxy={(_pelbeniaGalaxy?.Preview.Scene == null ? "none" : GalaxyModel)} input={_glyphs?.Mode} " +
            $"prompts=\"{view.PromptsText}\" " +
            $"window={UiGalaxyMapScreen.Rect(UiGalaxyMapScreen.WindowRect(view.GetNode<Control>("Window")))} " +
            $"chart={UiGalaxyMapScreen.Rect(UiGalaxyMapScreen.WindowRect(view.ChartHost))} " +
            $"preview={UiGalaxyMapScreen.Rect(UiGalaxyMapScreen.WindowRect(view.PreviewHost))} " +
            $"{PlanetCamera()}" +
            $"desctitle=\"{view.Description.Title}\" description=\"{text}\"");
        var xform = view.Markers.GetGlobalTransformWithCanvas();
        for (int i = 0; i < view.Markers.Markers.Count; i++)
        {
            var marker = view.Markers.Markers[i];
            var centre = xform * view.Markers.Centre(marker);
            // A marker's state is selected first, then hovered, then rest when pickable, or greyed
            // otherwise.
            string state = marker.Row == view.Markers.Selected ? "selected" :
                marker.Row == view.Markers.Hovered ? "hovered" : marker.Pickable ? "rest" : "greyed";
            sb.Append(FormattableString.Invariant(
                $"\nplanet.{marker.Row}=\"{marker.Name}\" {state} pickable={(marker.Pickable ? 1 : 0)} centre={centre.X:0},{centre.Y:0}"));
        }
        return sb.ToString();
    }

    /// <summary>Whether something else on screen refuses the map.</summary>
    public Func<bool> Refused { get; set; } = () => false;

    /// <summary>Whether our map, and not the original's, is what is on screen.</summary>
    public bool PelbeniaShown => _pelbeniaShown && _open;

    public bool IsOpen => _open;

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, GameData data)
    {
        _world = world;
        _gui = gui;
        _data = data;
        _layer = ui;
        // Falls back to the "galaxymap_p" layout. With neither layout present, AnswersRequests
        // stays false and Open refuses.
        _view = GuiView.Create(gui, "galaxymap") ?? GuiView.Create(gui, "galaxymap_p");
        if (_view == null)
            return;
        // The root starts hidden and disabled, so the layout form does no processing until Open
        // enables it.
        _root = new Control { Name = "GalaxyMap", Visible = false, MouseFilter = Control.MouseFilterEnum.Stop,
            ProcessMode = ProcessModeEnum.Disabled };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Black fill behind the composition covers whatever the scaled frame leaves uncovered.
        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(black);
        _frame = new Control { Name = "Composition", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.AddChild(_frame);
        _backdrop = new TextureRect { MouseFilter = Control.MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale };
        _backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _frame.AddChild(_backdrop);
        _panel = new Control { Name = "Panel", MouseFilter = Control.MouseFilterEnum.Ignore };
        _frame.AddChild(_panel);
        _view.TextScaleBase = 1f;
        _panel.AddChild(_view);
        ui.AddChild(_root);
        // The frame and panel are placed again on every resize of the root.
        _root.Resized += Layout;
        Layout();
        BindPlanets();
        // Layout buttons are not focusable, and clicks pass fromKey false, so no extra sound is
        // played here.
        if (_view.Find("BTN_ACCEPT") is { } accept) { accept.Focusable = false; accept.Clicked += _ => Travel(false); }
        if (_view.Find("BTN_BACK") is { } back) { back.Focusable = false; back.Clicked += _ => Cancel(false); }
        AnswersRequests = true;
    }

    private void BindPlanets()
    {
        foreach (var planet in State.Planets)
        {
            if (planet.GuiTag is not { } tag)
                continue;
            if (_view?.Find(tag) is not { } button)
                continue;
            // The row is copied into a local, and each click handler captures it for its own
            // planet.
            int row = planet.Row;
            button.Focusable = false;
            // Each planet button shows the planet's icon, hovered or not.
            if (planet.Icon is { } icon)
                button.FillOverride = button.HilightFillOverride = icon;
            button.Clicked += _ => PlanetClicked(row);
            // _buttons is indexed by planet row and has 16 slots, so a row outside 0..15 would
            // throw here.
            _buttons[row] = button;
        }
    }

    /// <summary>Places the composition frame and the panel for the current size.</summary>
    private void Layout()
    {
        if (_root == null || _frame == null || _panel == null)
            return;
        // Reuses PazaakScreen's composition math, so both screens scale and centre the same way.
        var (origin, scale) = PazaakScreen.Composition(_root.Size);
        var size = PazaakScreen.CompositionSize * scale;
        _frame.Position = origin;
        _frame.Size = size;
        var panel = PazaakScreen.PanelRect(_root.Size);
        // The panel is a child of the frame, so its position is taken relative to the frame's
        // origin.
        _panel.Position = panel.Position - origin;
        _panel.Size = panel.Size;
    }

    public override void _ExitTree()
    {
        OpenPrompts.Closed(this);
        FreePelbenia();
        _root?.QueueFree();
        _root = null;
        _galaxy = null;
        _loader = null;
    }

    /// <summary>Opens the map on the given planet.</summary>
    public void Open(int planet)
    {
        // Refused when there is no layout, when the map is already open, during a conversation
        // that has not ended or a dialog, or when Refused returns true.
        if (_view == null || _root == null || _open || _world!.Conversation is { Ended: false } || _world.DialogState || Refused())
        {
            ConsoleLog.Print($"galaxymap: ShowGalaxyMap({planet}) refused (conversation, menu or screen up)");
            return;
        }

        _open = true;
        // Records whether the world was running before this open; Close uses it to decide whether
        // to lift the Script pause as well.
        _tookPause = !_world!.IsPaused;
        _world.Pause(PauseSource.GalaxyMap, GameWorld.PausedStrRef);
        Bark?.Clear();
        // Pelbenia's form is used when its UI setting selects this screen and its view can be
        // built; otherwise the layout form is shown.
        _pelbeniaShown = Pelbenia.Game.Ui.PelbeniaUi.Uses(UiScreen.GalaxyMap) && EnsurePelbenia() != null;
        if (_pelbeniaShown)
            OpenPelbenia();
        else
        {
            EnsureScenes();
            if (_backdrop!.Texture == null)
                _backdrop.Texture = _gui!.Texture(Backdrop);
            _root.ProcessMode = ProcessModeEnum.Inherit;
            _root.Visible = true;
            _root.GetParent()?.MoveChild(_root, -1);
        }

        // State.Open returns the selected row, which is negative when nothing is selected.
        int selected = State.Open(planet);
        // The layout buttons are updated on both paths, so they are correct if a later open uses
        // the layout form.
        for (int i = 0; i < Planets; i++)
            if (_buttons[i] is { } button)
            {
                button.Visible = State.HasMarker(i);
                button.ForceHilight = i == selected;
            }
        ShowPlanet(selected);
        if (_pelbeniaShown)
            ShowPelbeniaFirst();
        GuiControlNode.PlaySound(GuiOpen);
        ConsoleLog.Print($"galaxymap: opened for {planet}, selected {selected}, shown {Describe()}");
        // Registers a dismiss action with OpenPrompts; it returns "not open" when the map has
        // closed, and null after cancelling.
        OpenPrompts.Opened(this, "galaxymap", selected >= 0 ? _gui!.String(State.Planets[selected].NameStrRef) : "no planet", "dismiss galaxymap", _ =>
        {
            if (!_open)
                return "not open";
            Cancel(true);
            return null;
        });
    }

    /// <summary>The shown planets, in order.</summary>
    private string Describe()
    {
        var rows = new List<int>();
        for (int i = 0; i < Planets; i++)
            if (_world!.Party.PlanetShown(i))
                rows.Add(i);
        return rows.Count == 0 ? "none" : string.Join(",", rows);
    }

    public void Close()
    {
        if (!_open)
            return;
        _open = false;
        // _open is cleared before anything else, so Travel, Cancel and a second Close called
        // during teardown return early.
        State.Close();
        foreach (var button in _buttons)
            if (button != null)
                button.ForceHilight = false;
        if (_root != null)
        {
            _root.Visible = false;
            _root.ProcessMode = ProcessModeEnum.Disabled;
        }
        ClosePelbenia();
        OpenPrompts.Closed(this);
        _world!.Unpause(PauseSource.GalaxyMap);
        // When the world was already paused at open, the Script pause is lifted as well.
        if (!_tookPause)
            _world.Unpause(PauseSource.Script);
        GuiControlNode.PlaySound(GuiClose);
        ConsoleLog.Print("galaxymap: closed");
        Closed?.Invoke();
    }

    /// <summary>Travels to the selected planet.</summary>
    private void Travel(bool fromKey)
    {
        if (!_open)
            return;
        if (fromKey)
            GuiControlNode.PlaySound(0);
        ConsoleLog.Print($"galaxymap: travel to {_world!.Party.GalaxyMapSelected}");
        // Travel runs before Close, while the state still holds the selection.
        _world.TravelGalaxyMap();
        Close();
    }

    private void Cancel(bool fromKey)
    {
        if (!_open)
            return;
        if (fromKey)
            GuiControlNode.PlaySound(0);
        Close();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses count; held-key echoes are ignored. This handler works on both
        // forms because it checks only _open.
        if (!_open || @event is not InputEventKey { Pressed: true } key || key.Echo)
            return;
        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                Travel(fromKey: true);
                break;
            case Key.Left or Key.Up:
                Step(-1);
                break;
            case Key.Right or Key.Down:
                Step(1);
                break;
            case Key.Escape:
                Cancel(fromKey: true);
                break;
            default:
                // Unhandled keys return here, so only the keys above are marked as handled.
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Moves the selection along the visible planets, with the button
    /// click sound.</summary>
    private void Step(int step)
    {
        GuiControlNode.PlaySound(1);
        int old = State.Selected;
        // State.Step reports whether the selection moved; Select gets the old row so it can
        // unhighlight that button.
        if (State.Step(step))
            Select(old);
    }

    private void PlanetClicked(int row)
    {
        if (!_open)
            return;
        int old = State.Selected;
        // Clicking the planet that is already selected does nothing.
        if (row == old)
            return;
        if (State.Click(row))
            Select(old);
        ConsoleLog.Print($"galaxymap: clicked {row}, selected {State.Selected}");
    }

    /// <summary>The buttons' highlight follows the selection, and so do the
    /// shown planet, its name and its description.</summary>
    private void Select(int old)
    {
        int @new = State.Selected;
        // The unsigned cast skips -1, so no button is unhighlighted when nothing was selected.
        if ((uint)old < Planets && _buttons[old] is { } previous)
            previous.ForceHilight = false;
        if ((uint)@new < Planets && _buttons[@new] is { } current)
            current.ForceHilight = true;
        ShowPlanet(@new);
        if (_pelbeniaShown)
            RenderPelbeniaSelection();
    }

    private void ShowPlanet(int row)
    {
        // When the state declines to show the row, the previous planet stays on display.
        if (!State.ShowPlanet(row))
            return;
        var planet = State.Planets[row];
        // On Pelbenia's path the description and 3D view are updated there instead of in the
        // layout labels.
        if (_pelbeniaShown)
        {
            ShowPelbeniaPlanet(planet);
            return;
        }
        SetText("LBL_PLANETNAME", planet.NameStrRef == 0 ? "" : _gui!.String(planet.NameStrRef));
        SetText("LBL_DESC", planet.DescriptionStrRef == 0 ? "" : _gui!.String(planet.DescriptionStrRef));
        // Without a planet preview frame, the layout form only updates its texts.
        if (_planetView == null)
            return;
        var planetModel = planet.Model is { } model ? _loader?.BuildModel(model) : null;
        _planetView.ShowScene(planetModel, "camerahook");
        if (planetModel is not { } shown)
            return;
        shown.Play("zoomin");
        shown.Play("rotate", true, true);
    }

    private void EnsureScenes()
    {
        // _galaxyView being set marks the scenes as built. A layout lacking the galaxy frame
        // leaves it null, so building is tried again on the next open.
        if (_view == null || _galaxyView != null)
            return;
        _loader ??= AreaLoader.ModelsOnly(_data!);
        if (_view.Find(GalaxyView) is { } galaxy)
        {
            _galaxyView = AddPreview(galaxy);
            _galaxy = _loader.BuildModel(GalaxyModel);
            _galaxyView.ShowScene(_galaxy, "camerahook");
            _galaxy?.Play("default", true);
        }
        if (_view.Find(PlanetView) is { } planet)
            _planetView = AddPreview(planet);
    }

    private static CharacterPreview AddPreview(GuiControlNode frame)
    {
        var view = new CharacterPreview { Name = "View3D" };
        frame.AddChild(view);
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return view;
    }

    public override void _Process(double delta)
    {
        if (!_open)
            return;
        // Material UV scrolling advances only while the map is open, on either form.
        _loader?.Materials.AdvanceUvScroll(delta);
        ProcessPelbenia(delta);
    }

    private void SetText(string tag, string text)
    {
        var label = _view?.Find(tag);
        // A tag the layout lacks is ignored.
        if (label != null)
            label.Text = text;
    }
}
