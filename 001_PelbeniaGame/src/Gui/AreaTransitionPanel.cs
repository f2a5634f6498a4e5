using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Game.Gui
{
    /// <summary>Area transition panel, shown bottom-centre while the leader faces a visible exit.</summary>
    public partial class AreaTransitionPanel : Node
    {
        /// <summary>
        /// Top screen row of an open bark for the original gui, or null where none is up.
        /// </summary>
        public Func<int?> BarkBottom { get; set; } = static () => null;
        // Screen rect of an open bark, null where none is up. The panel steps below it when they overlap.
        public Func<Rect2?> BarkRect { get; set; } = static () => null;
        // Extra offset added to the panel's top row. Zero keeps the default layout.
        public Func<float> TopRowBump { get; set; } = static () => 0f;

        private GameWorld _world;
        private LoadedArea _area;
        private Func<Camera3D> _camera;
        private Func<bool> _normalView;
        private GuiView _view;
        private GuiControlNode _text;
        private GuiControlNode _textBackground;
        private GuiControlNode _icon;
        private GameObject _exit;
        private Func<GameObject, System.Numerics.Vector3, bool> _visible;
        private readonly Dictionary<GameObject, (System.Numerics.Vector3 From, System.Numerics.Vector3 Hit, long Version, bool Clear)> _sight = new();
        private System.Numerics.Vector3 _from;
        private float _head;
        private long _doors;
        // Null until first coloured, so a fresh view paints.
        private bool? _gathered = null;
        private Interactable _leaderInteractable;
        // Null when no bark is up.
        private int? _barkBottom;

        // The reworked panel, drawn on its own art instead of the original gui.
        private Ui.UiTransitView _pelbeniaView = null;
        private bool _pelbenia;
        private bool _shown;
        private string _preview;
        public GameObject Shown => _shown ? _exit : null;

        public void Initialize(GameWorld world, LoadedArea area, GuiResources resources,
            CanvasLayer ui, Func<Camera3D> camera, Func<bool> normalView)
        {
            _world = world;
            _area = area;
            _camera = camera;
            _normalView = normalView;
            // The method group is stored once so FindExit does not allocate a new delegate every
            // frame.
            _visible = Visible;
            // Falls back to "areatrans_p" when the set has no "areatransition" gui.
            _view = GuiView.Create(resources, "areatransition") ?? GuiView.Create(resources, "areatrans_p");
            if (_view == null) return;             // no area transition gui in this set: nothing to draw
            _view.ScreenPixels = true;             // bottom-centre on the screen
            _view.CentreHorizontally = true;
            _view.Visible = false;
            ui.AddChild(_view);
            _text = _view.Find("LBL_DESCRIPTION");
            _textBackground = _view.Find("LBL_TEXTBG");
            _icon = _view.Find("LBL_ICON");
            // The panel never takes the cursor, so clicks pass through.
            foreach (var control in _view.Controls)
            {
                control.Clickable = false;
                control.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
            }
            _pelbeniaView = GD.Load<PackedScene>("res://Ui/Hud/TransitView.tscn").Instantiate<Ui.UiTransitView>();
            _pelbeniaView.Name = "PelbeniaTransit";
            _pelbeniaView.Visible = false;
            ui.AddChild(_pelbeniaView);
        }

        // Moves both panels below the fade so the fade draws over them.
        public void PlaceUnder(CanvasItem fade)
        {
            var parent = fade.GetParent();
            if (parent == null) return;
            // A panel is only moved when it shares the fade's parent and is drawn after it. Taking
            // the fade's index puts the panel before the fade.
            foreach (var siblingOfPanel in new Node[] { _view, _pelbeniaView })
                if (siblingOfPanel != null && siblingOfPanel.GetParent() == parent
                    && siblingOfPanel.GetIndex() > fade.GetIndex())
                    parent.MoveChild(siblingOfPanel, fade.GetIndex());
        }

        public override void _ExitTree()
        {
            _view?.QueueFree();
            _pelbeniaView?.QueueFree();
        }

        // Shows the exit the leader faces; while a transition is pending the panel keeps its last exit.
        public override void _Process(double delta)
        {
            using var profiler = Pelbenia.Core.Diagnostics.Profiler.Scope("AreaTransitionPanel");
            if (_view == null) return;
            GameObject exit = _normalView() ? FindExit() : null;
            bool pending = _world.TransitionPending;
            // Shown when a preview text is set, or when an exit is found and either no transition
            // is pending or the panel already showed an exit before the pending began. A pending
            // transition never brings up a hidden panel.
            bool shown = _preview != null || ((exit != null && (!pending || (_shown && _exit != null))));
            // Losing sight of every exit drops the remembered one, so the next found exit is taken
            // even if a transition is pending.
            if (exit == null) _exit = null;
            if (!shown) { SetShown(false); return; }
            // A pending transition keeps the exit it started with.
            if (exit != null && exit != _exit && !pending) _exit = exit;
            string text = _preview ?? GameWorld.TransitionPanelText(_exit);
            bool gathered = _world.IsPartyGathered();
            // The reworked panel is used when its interface covers this screen, the original gui otherwise.
            _pelbenia = _pelbeniaView != null && Ui.PelbeniaUi.Uses(Pelbenia.Core.Ui.UiScreen.AreaTransition);
            if (_pelbenia) ShowPelbenia(text, gathered, BarkRect());
            else ShowOriginal(text, gathered, BarkBottom());
            SetShown(true);
        }

        // Exactly one of the two panels is visible while shown.
        private void SetShown(bool shown)
        {
            _shown = shown;
            // Both are false when hidden, and exactly one is true when shown, chosen by the
            // interface picked in the last _Process.
            bool originalShown = shown && !_pelbenia, pelbeniaShown = shown && _pelbenia;
            if (_view != null && _view.Visible != originalShown) _view.Visible = originalShown;
            if (_pelbeniaView != null && _pelbeniaView.Visible != pelbeniaShown) _pelbeniaView.Visible = pelbeniaShown;
        }

        // Original gui bottom-centre, placed at the bark's bottom while one is open.
        private void ShowOriginal(string text, bool gathered, int? bark)
        {
            if (_text != null && _text.Text != text) _text.Text = text; // QueueRedraw only on change
            Colour(gathered);
            // The position is only rewritten when the bark edge changes. Null puts the panel back
            // in its default bottom-centre place.
            if (bark != _barkBottom)
            {
                _barkBottom = bark;
                _view.PanelPosition = bark is int top
                    ? new Vector2I(_view.Layout.Root.Extent.Left, top)
                    : null;
            }
        }

        // Reworked panel, stepped below an open bark it would overlap.
        private void ShowPelbenia(string text, bool gathered, Rect2? bark)
        {
            var view = _pelbeniaView;
            view.SetText(text);
            view.SetGathered(gathered);
            // 180 is the default top row; TopRowBump shifts it, and a bark can only push it
            // further down, never up.
            float top = 180f + TopRowBump();
            float scale = view.UiScaleFactor;
            // The 8-unit margin is grown in pixels by scale, so a bark within 8 scaled units of
            // the banner also counts as overlapping.
            if (bark is Rect2 area && scale > 0f
                && view.BannerRectAt(top).Intersects(area.Grow(8f * scale)))
                // Rests just under the bark's bottom edge.
                top = Mathf.Max(top, Mathf.Ceil(area.End.Y / scale) + 8f);
            view.Place(top);
        }

        /// <summary>
        /// A non-null text overrides the exit text and keeps the panel up even with no exit. Null
        /// ends the preview.
        /// </summary>
        public void Preview(string text) => _preview = text;

        // One-line state summary: shown, view, exit, text and rects.
        public string Describe()
        {
            static string R(Rect2 r) => FormattableString.Invariant($"{r.Position.X:0},{r.Position.Y:0},{r.Size.X:0},{r.Size.Y:0}");
            var sb = new System.Text.StringBuilder();
            sb.Append("transit: shown=").Append(_shown ? 1 : 0)
              .Append(" interface=").Append(Pelbenia.Game.Ui.PelbeniaUi.Interface)
              .Append(" preview=").Append(_preview == null ? 0 : 1);
            // Without a shown panel, exit, view and rect would be stale, so only the header is
            // written.
            if (!_shown) return sb.ToString();
            sb.Append(" view=").Append(_pelbenia ? "pelbenia" : "original")
              .Append(" exit=").Append(_exit?.Tag ?? "none")
              .Append(" gathered=").Append(_world.IsPartyGathered() ? 1 : 0);
            if (_pelbenia && _pelbeniaView != null) sb.Append(" text=\"").Append(_pelbeniaView.Text).Append('"')
                .Append(" rect=").Append(R(_pelbeniaView.BarRect))
                .Append(" icon_rect=").Append(_pelbeniaView.HasIcon ? R(_pelbeniaView.IconRect) : "none");
            else if (_view != null) sb.Append(" text=\"").Append(_text?.Text ?? "").Append('"')
                .Append(" rect=").Append(R(_view.Placement.Item1));
            return sb.ToString();
        }

        // Finds the visible exit in the camera's facing direction, from the leader's head height.
        private GameObject FindExit()
        {
            var leader = _world.Leader;
            var camera = leader == null ? null : _camera();
            if (camera == null) return null;
            var look = camera.GlobalTransform.Basis * Vector3.Forward; // Z is back, -Z is where the camera looks
            // Godot's -Z maps to the game's +Y, so the camera's forward vector is flipped on Z to
            // give a ground-plane facing.
            var facing = new System.Numerics.Vector2(look.X, -look.Z);
            // A camera looking straight up or down has no ground direction to normalise; no exit
            // is reported then.
            if (facing.LengthSquared() < 1e-8f) return null;
            facing = System.Numerics.Vector2.Normalize(facing);
            _head = HeadHeight(leader);
            var from = leader.Position;
            // The ray starts at head height rather than at the feet, so low obstacles do not hide
            // an exit the leader could see.
            from.Z = _head;
            _from = from;
            _doors = _world.DoorStateVersion();
            return _world.FindTransitionExit(leader.Position, facing, out from, _visible);
        }

        // Sightline from the leader's head to the hit point at head height, cached per exit.
        private bool Visible(GameObject exit, System.Numerics.Vector3 hit)
        {
            var point = new System.Numerics.Vector3(hit.X, hit.Y, _head);
            // The cached result is reused only while the eye point, the head-height hit point and
            // the door state version all match. Opening or closing a door bumps the version and
            // forces a fresh sightline.
            if (!_sight.TryGetValue(exit, out var cached) || cached.From != _from || cached.Hit != point || cached.Version != _doors)
                cached = (_from, point, _doors, SightLine.Clear(_area, GameSpace.ToGodot(_from), GameSpace.ToGodot(point)));
            _sight[exit] = cached;
            return cached.Clear;
        }

        // Leader's look point height, or one unit above its position without one.
        private float HeadHeight(CreatureObject leader)
        {
            // The lookup is a linear scan of the area, so its result is kept until the leader
            // changes.
            if (_leaderInteractable?.Core != leader) _leaderInteractable = Find(leader);
            // Falls back to one unit above the leader's position when it has no interactable or
            // look point.
            return _leaderInteractable?.LookPoint()?.Y ?? leader.Position.Z + 1.0f;
        }

        private Interactable Find(GameObject obj)
        {
            foreach (var handler in _area.Interactables) if (handler.Core == obj) return handler;
            return null;
        }

        // Colours the areatransition gui by whether the party is gathered.
        private void Colour(bool gathered)
        {
            // Only the "areatransition" gui is recoloured; the "areatrans_p" fallback keeps its
            // own colours. The state is cached so a repeated call does nothing.
            if (gathered == _gathered || _view?.GuiName != "areatransition") return;
            _gathered = gathered;
            if (_text != null)
            {
                _text.TextColor = gathered ? TextTogether : TextScattered;
                _text.QueueRedraw();
            }
            var frame = gathered ? FrameTogether : FrameScattered;
            if (_textBackground != null) _textBackground.SelfModulate = frame;
            if (_icon != null) _icon.SelfModulate = frame;
        }

        // Gathered: bright text and full frame; scattered: dimmed text and grey frame.
        private static readonly Godot.Color TextTogether = new(0f, 0.66f, 0.98f);
        private static readonly Godot.Color TextScattered = new(0f, 0.33f, 0.49f);
        private static readonly Godot.Color FrameTogether = new(1f, 1f, 1f);
        private static readonly Godot.Color FrameScattered = new(0.35f, 0.35f, 0.35f);
    }
}
