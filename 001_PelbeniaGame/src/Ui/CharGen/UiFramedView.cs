/*
 * Builds a character preview clipped to a rounded, bulging panel, with a matching bordered frame
 * drawn above it. The mask panel clips its child preview to its own shape, and the frame panel,
 * added after it, renders on top; both panels fill the view and share the same bulge and radius.
 * SetState restyles only the frame's border, and WindowRect reports where the view sits on the
 * canvas.
 */
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.CharGen
{
    /// <summary>
    /// A character preview clipped to a bulging, rounded panel, with a bordered frame of the same shape drawn over it.
    /// </summary>
    public partial class UiFramedView : Control
    {
        public CharacterPreview Preview { get; }
        private readonly UiPanel _mask = new() { Name = "Mask", ClipChildren = ClipChildrenMode.Only, BorderRole = UiColorRole.None, FillRole = UiColorRole.Accent, MouseFilter = MouseFilterEnum.Ignore };
        private readonly UiPanel _frame = new() { Name = "Frame", BorderRole = UiColorRole.FadedBorder, FillRole = UiColorRole.None, MouseFilter = MouseFilterEnum.Ignore };

        public UiFramedView(StaticModel scene, float bulge, float radius = 14f)
        {
            // The view and both panels ignore the mouse by default, so a caller that wants clicks
            // sets MouseFilter itself.
            MouseFilter = MouseFilterEnum.Ignore;
            Preview = new CharacterPreview { Scene = scene, MatchScreenPixels = true };
            _mask.Bulge = _frame.Bulge = bulge;
            _mask.Radius = _frame.Radius = radius;
            AddChild(_mask);
            _mask.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _mask.AddChild(Preview);
            Preview.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // The mask holds the image to the frame's silhouette; the frame is drawn over it.
            AddChild(_frame);
            _frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }

        /// <summary>
        /// Gives no model and no bulge, with the default radius of 14.
        /// </summary>
        public UiFramedView() : this(null, 0f) { }

        public void SetState(bool focused, bool selected = false)
        {
            var state = UiStyle.State(focused, selected, false, false);
            _frame.BorderRole = UiStyle.BorderRole(state, UiColorRole.FadedBorder, UiColorRole.FadedBorder);
            // Border colour and stroke width both follow the focused and selected state, with a
            // base stroke of 2.
            _frame.BorderWidth = UiStyle.StateStroke(state, 2f);
        }

        public UiColorRole BorderRole => _frame.BorderRole;

        public Rect2 WindowRect()
        {
            Transform2D t = GetGlobalTransformWithCanvas();
            // Position is the transform's origin and size is scaled by the transform's scale;
            // rotation is not applied to the size.
            return new Rect2(t * Vector2.Zero, t.Scale * Size);
        }
    }
}
