/*
 * Shows a character's short lines in a panel whose height is refitted to the wrapped text. After
 * _Ready finds the panel and text nodes, both SetText and this control's resizes run FitPanel,
 * which measures the text at viewport scale and stores the height unscaled.
 */
using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Dialogue;

/// <summary>
/// In-world speech bubble panel for a character's short lines. The owner places and shows this. The panel height tracks
/// the wrapped text.
/// </summary>
public partial class UiBarkView : UiRoot
    {
    public const float PadX = 24f;
    /// <summary>
    /// Vertical text inset.
    /// </summary>
    public const float PadY = 12f;
    public const UiColorRole TextRole = UiColorRole.Accent;

    private UiPanel _panel = null!;
    private UiText _text = null!;

    public override void _Ready()
        {
        base._Ready();
        _panel = GetNode<UiPanel>("Safe/Panel");
        _text = GetNode<UiText>("Safe/Panel/Text");
        _text.ColorRole = UiColorRole.Accent;
        _text.Text = "";
        Resized += FitPanel;
        }

    public string Text => _text?.Text ?? "";
    public Rect2 PanelRect => _panel?.GetGlobalRect() ?? default;

    public void SetText(string text)
        {
        // Text set before _Ready is dropped.
        if (_text == null)
            return;
        _text.Text = text;
        FitPanel();
        }

    private void FitPanel()
        {
        if (_text == null || !IsInsideTree())
            return;
        // Clamped above zero so the later division cannot divide by zero.
        float scale = Mathf.Max(0.0001f, PelbeniaUi.Scale(GetViewport()));
        int fontSize = Math.Max(1, (int)Mathf.Round(_text.FontSize * scale));
        Font font = UiStyle.Font(_text.FontRole);
        // Wrap width in scaled pixels: panel width 300 at scale 2 gives (300 - 48) * 2 = 504.
        float wrapWidth = Mathf.Floor((_panel.Size.X - (PadX * 2)) * scale);
        float wrapped = UiText.WrappedHeight(font, _text.Text, wrapWidth, fontSize);
        // At least one line tall; wrapped 90 at scale 2 becomes 45, plus 24 padding gives 69.
        float logic = Mathf.Ceil(Mathf.Max(font.GetHeight(fontSize), wrapped) / scale) + (PadY * 2);
        if (_panel.Size.Y != logic)
            _panel.Size = _panel.Size with { Y = logic };
        }
    }
