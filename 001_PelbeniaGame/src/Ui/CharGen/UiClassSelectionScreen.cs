/*
 * Shows six clickable class figures in a row, each a framed 3D preview with its own idle
 * animation, and reports the chosen figure's index through the Selected event. Build must run
 * after _Ready, because it adds the figures to the Figures node found there. Open rebuilds the
 * previews only when the session's class draw has changed, and the caller's per-frame Update
 * drives the idle animations and the highlight growth. Mouse hover, arrow keys and pad navigation
 * all go through Highlight, which asks the session to move the highlight and then refreshes the
 * borders, the class name and the description. Lay centres the row and enlarges each frame by its
 * growth fraction.
 */
using System;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Ui.CharGen
{
    public partial class UiClassSelectionScreen : Control
    {
        public const string ScenePath = "res://Ui/CharGen/ClassSelectionScreen.tscn";
        private readonly UiFramedView[] _views = new UiFramedView[6];
        private readonly IdleDriver[] _idles = new IdleDriver[6];
        /// <summary>
        /// Growth fraction per figure, from 0 to 1; Update moves it towards 1 for the highlighted
        /// figure and towards 0 for the others.
        /// </summary>
        private readonly float[] _grow = new float[6];
        /// <summary>
        /// Fidget animations that the idle drivers pick at random.
        /// </summary>
        private static readonly string[] Fidgets = { "greeting", "hturnl", "hturnr", "pausebrd", "pausesh", "pause3" };
        private static readonly Vector2 FigureSize = new(204f, 468f);
        /// <summary>
        /// Distance between the left edges of neighbouring figures; with a width of 204 this leaves
        /// a 46 px gap between unhighlighted frames.
        /// </summary>
        private const float Pitch = 250f;
        private const float Growth = 22f;   // pixels added per side when highlighted
        private const float GrowSeconds = 0.25f;
        private const float FigureTop = 40f;

        private Control _figures;
        private UiText _className;
        private UiDescriptionPanel _description;
        /// <summary>
        /// Class draw the previews were last built for; it starts at -1, so Open builds them
        /// whenever the session reports any other draw.
        /// </summary>
        private int _builtDraw = -1;

        private CharGenContext _context;
        private CharGenSession _session;
        private bool _pad;

        public event Action<int> Selected;

        public static UiClassSelectionScreen Create() => GD.Load<PackedScene>(ScenePath).Instantiate<UiClassSelectionScreen>();

        public override void _Ready()
        {
            _figures = GetNode<Control>("Figures");
            _className = GetNode<UiText>("ClassName");
            _description = GetNode<UiDescriptionPanel>("Description");
            // Lay returns early until Build has created the figures, so a resize before that does
            // nothing.
            Resized += Lay;
        }

        internal void Build(CharGenContext context, CharGenSession session)
        {
            _context = context;
            _session = session;
            for (int i = 0; i < _views.Length; i++)
            {
                // Each figure gets its own instance of the body model, with a frame bulge of 18
                // and a corner radius of 14.
                var view = new UiFramedView(context.Models.BuildModel("cgbody_light"), 18f, 14f) { Name = $"Figure{i + 1}", MouseFilter = MouseFilterEnum.Stop };
                view.MouseDefaultCursorShape = CursorShape.PointingHand;
                // Copy of the loop variable, so each handler captures its own figure index.
                int index = i;
                view.MouseEntered += () => Hovered(index);
                view.GuiInput += e =>
                {
                    if (e is InputEventMouseButton button && button.Pressed && button.ButtonIndex == MouseButton.Left)
                    {
                        view.AcceptEvent();   // the frame's image window handles its own clicks
                        // A click highlights first, so that the highlight and the reported
                        // selection agree, then plays sound 0 and raises Selected.
                        Hovered(index);
                        GuiControlNode.PlaySound(0);
                        Selected?.Invoke(index);
                    }
                };
                _figures.AddChild(view);
                _views[i] = view;
            }
            Lay();
        }

        internal void Open()
        {
            // Reopening with the same draw keeps the running idle animations and the growth state
            // as they are.
            if (_builtDraw != _session.ClassDraw)
            {
                _builtDraw = _session.ClassDraw;
                var data = _context.Data;
                var random = _context.Random;
                int[] portraits = _session.ClassPortraits;
                for (int i = 0; i < _views.Length; i++)
                {
                    // Slots are indexed by figure position, so the slot list for the current game
                    // needs at least six entries.
                    ClassSlot slot = CharacterCreation.SlotsFor(_context.Data.Install.Game)[i];
                    // Appearance applies per class.
                    int appearance = i < portraits.Length && portraits[i] >= 0 ? ObjectAppearance.PlayerAppearance(data, portraits[i], slot.ClassId) : -1;
                    Creature figure = _context.Body(appearance, slot.ClassId);
                    _views[i].Preview.Show(figure, "pause1", null, "camerahook", 0);
                    // A null figure gets no driver. For a non-negative draw the interval is 10.0
                    // to 30.0; for example, 57 gives (57 + 100) * 0.1 = 15.7.
                    _idles[i] = figure is null ? null : new IdleDriver(figure, random, r => (IdleDriver.Rand(r) & 1) == 0 ? "pause1" : "pause2", r => Fidgets[IdleDriver.Rand(r) % Fidgets.Length], r => (IdleDriver.Rand(r) % 201 + 100) * 0.1f);
                    _idles[i]?.Start(true, true);
                }
                // The highlighted figure opens already at full size.
                for (int i = 0; i < _grow.Length; i++) _grow[i] = i == _session.HighlightedClass ? 1f : 0f;
            }
            Visible = true;
            // Text and borders are refreshed on every open, even when the previews are not
            // rebuilt.
            ShowHighlight();
            Lay();
        }

        internal void SetPadMode(bool pad)
        {
            _pad = pad;
            foreach (UiFramedView view in _views)
            {
                if (view is null) continue;
                // The same images change the class here, so mouse over the pad must not fight the selection.
                view.MouseFilter = pad ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
            }
        }

        private void Hovered(int index)
        {
            // In pad mode the mouse filter is already Ignore, and this check also drops any hover
            // that still arrives.
            if (_pad) return;
            Highlight(index);
        }

        private void Highlight(int index)
        {
            // When the session does not accept the index, no sound plays and the display stays as
            // it is.
            if (!_session.HighlightClass(index)) return;
            GuiControlNode.PlaySound(1);
            ShowHighlight();
        }

        private void ShowHighlight()
        {
            for (int i = 0; i < _views.Length; i++) _views[i]?.SetState(i == _session.HighlightedClass);
            // Name and description follow DescribedClass, which is read separately from
            // HighlightedClass.
            ClassSlot chosen = CharacterCreation.SlotsFor(_context.Data.Install.Game)[_session.DescribedClass];
            // Gender 0 takes one string reference and any other gender takes the other.
            string subrace = _context.String(chosen.Gender == 0 ? 646 : 647);
            _className.Text = CharGenText.GenderClass(subrace, _context.ClassName(chosen.ClassId));
            _description.Text = _context.String(chosen.DescriptionStrRef);
        }

        internal void Update(float delta)
        {
            // A hidden screen neither advances the idle animations nor animates growth.
            if (!IsVisibleInTree()) return;
            for (int i = 0; i < _idles.Length; i++) _idles[i]?.Update(delta);
            bool any = false;
            for (int i = 0; i < _grow.Length; i++)
            {
                float target = i == _session.HighlightedClass ? 1f : 0f;
                // The step is delta / 0.25, so a full change takes a quarter second; at delta 0.05
                // the step is 0.2, and 0 reaches 1 in five frames.
                if (_grow[i] != target) { _grow[i] = Mathf.MoveToward(_grow[i], target, delta / GrowSeconds); any = true; }
            }
            // Layout runs only while some frame is still growing or shrinking.
            if (any) Lay();
        }

        private void Lay()
        {
            if (_figures is null || _views[0] is null) return;
            // Row width is 250 * 5 + 204 = 1454 px.
            float block = Pitch * (_views.Length - 1) + FigureSize.X;
            // For example, a Figures width of 1600 gives a left edge of (1600 - 1454) / 2 = 73.
            float left = Mathf.Round((_figures.Size.X - block) / 2f);
            for (int i = 0; i < _views.Length; i++)
            {
                // The whole frame grows about its centre, so the portrait inside it grows with it - there is no separate enlarged image.
                float grow = Mathf.Round(Growth * _grow[i]);
                // A growth of 0.5 rounds to 11, moving the frame 11 px up and left and widening it
                // by 22; at full growth the frame is 248 by 512 and leaves 24 px to each
                // neighbour.
                _views[i].Position = new Vector2(left + i * Pitch - grow, FigureTop - grow);
                _views[i].Size = FigureSize + new Vector2(2f * grow, 2f * grow);
            }
        }

        internal bool HandleKey(InputEventKey key)
        {
            switch (key.Keycode)
            {
                case Key.Enter: case Key.KpEnter: case Key.Space:
                    // Auto-repeat of a held key is not consumed and cannot choose twice, while
                    // arrow keys do repeat.
                    if (!key.Echo) { Choose(); return true; }
                    return false;
                case Key.Left: case Key.Right:
                    Move(key.Keycode == Key.Left ? -1 : 1); return true;
                default: return false;
            }
        }

        internal bool HandleNav(UiNavCommand command)
        {
            switch (command)
            {
                case UiNavCommand.Left: case UiNavCommand.Right: Move(command == UiNavCommand.Left ? -1 : 1); return true;
                case UiNavCommand.Accept: Choose(); return true;
                default: return false;
            }
        }

        private void Move(int step)
        {
            int count = _views.Length;
            // A negative highlight counts as figure 0.
            int current = Math.Max(0, _session.HighlightedClass);
            // The double modulo wraps negative steps; from 0 with step -1, ((-1 % 6) + 6) % 6 = 5.
            Highlight(((current + step) % count + count) % count);
        }

        private void Choose()
        {
            // With no highlight, figure 0 is chosen.
            int index = Math.Max(0, _session.HighlightedClass);
            GuiControlNode.PlaySound(0);
            Selected?.Invoke(index);
        }

        internal bool Settled
        {
            // True only when every growth fraction has reached its target, meaning no frame is
            // still animating.
            get
            {
                for (int i = 0; i < _grow.Length; i++)
                    if (_grow[i] != (i == _session.HighlightedClass ? 1f : 0f)) return false;
                return true;
            }
        }

        internal string Describe()
        {
            var builder = new StringBuilder();
            // Highlighted figure is shown 1-based, and the flag is 1 while settled.
            builder.Append("classes: highlighted=").Append(_session.HighlightedClass + 1).Append(" settled=").Append(Settled ? 1 : 0).Append(" class=\"").Append(_className.Text).Append('"');
            for (int i = 0; i < _views.Length; i++)
            {
                // Rectangles are written in the invariant culture and rounded to whole pixels,
                // followed by their centre.
                Rect2 window = _views[i].WindowRect();
                builder.Append('\n').Append("figure.").Append(i + 1).Append('=').Append(_views[i].BorderRole)
                    .Append(FormattableString.Invariant($" rect={window.Position.X:0},{window.Position.Y:0},{window.Size.X:0},{window.Size.Y:0}"))
                    .Append(FormattableString.Invariant($" centre={window.Position.X + window.Size.X / 2f:0},{window.Position.Y + window.Size.Y / 2f:0}"));
            }
            return builder.ToString();
        }
    }
}
