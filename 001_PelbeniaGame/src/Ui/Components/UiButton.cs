/*
 * A themed clickable control that raises Pressed or DisabledPressed on a left click or a call to
 * Press, raises Hovered when the pointer enters, and draws an optional prompt glyph before its
 * label. Exported setters go through Change, and only label, caps and font size pass resize true,
 * since only they alter the measured width. The glyph source is watched through one cached
 * delegate, which is detached when the source is replaced or the node leaves the tree. Minimum
 * size and drawing both use GlyphWidth, so the measured layout and the drawn layout agree.
 */
using System;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>Filled menu-family button. The inspector's <b>Frameless</b> promotes the structural edge only on focus/selection (§6.3 motion).</summary>
[Tool, GlobalClass]
public partial class UiButton : UiControl
{
  public event System.Action<UiButton>? Pressed;

  public event System.Action<UiButton>? DisabledPressed;

  public event System.Action<UiButton>? Hovered;

  /// <summary>
  /// Null is stored as an empty string, so measurement and the Length check in _Ready never see
  /// null.
  /// </summary>
  [Export] public string Label { get => _label; set => Change(ref _label, value ?? "", resize: true); }
  private string _label = "";

  [Export] public bool AllCaps { get => _allCaps; set => Change(ref _allCaps, value, resize: true); }
  private bool _allCaps = true;

  [Export(PropertyHint.Range, "6,96,1")] public int FontSize { get => _size; set => Change(ref _size, value, resize: true); }
  private int _size = 26;

  [Export] public bool Disabled { get => _disabled; set => Change(ref _disabled, value, resize: false); }
  private bool _disabled;

  [Export] public bool Focused { get => _focused; set => Change(ref _focused, value, resize: false); }
  private bool _focused;

  [Export] public bool Selected { get => _selected; set => Change(ref _selected, value, resize: false); }
  private bool _selected;

  /// <summary>True while the pointer is over the button.</summary>
  public bool IsHovered => _hovered;
  private bool _hovered;

  /// <summary>§10.1 hover promotes selection for wide rows and catalogs.</summary>
  [Export] public bool HoverSelects { get => _hoverSelects; set => Change(ref _hoverSelects, value, resize: false); }
  private bool _hoverSelects;

  [Export] public bool Frameless { get => _frameless; set => Change(ref _frameless, value, resize: false); }
  private bool _frameless;

  [Export] public UiColorRole RestBorder { get => _restBorder; set => Change(ref _restBorder, value, resize: false); }
  private UiColorRole _restBorder = UiColorRole.Accent;

  [Export] public HorizontalAlignment ContentAlign { get => _align; set => Change(ref _align, value, resize: false); }
  private HorizontalAlignment _align = HorizontalAlignment.Center;

  [Export] public bool FocusInPad { get => _padFocus; set => Change(ref _padFocus, value, resize: false); }
  private bool _padFocus = true;

  /// <summary>The bound prompt action; null draws no glyph.</summary>
  public Prompt? Prompt
  {
    get => _prompt;
    set
    {
      _prompt = value;
      UpdateMinimumSize();
      QueueRedraw();
    }
  }
  private Prompt? _prompt;

  /// <summary>
  /// Mode-aware glyph source (§4.3); the button re-measures and redraws whenever it changes.
  /// </summary>
  public PromptGlyphs? Glyphs
  {
    get => _glyphs;
    set
    {
      // The handler is created once and reused, so the -= removes the same delegate instance that
      // += added. Detaching first stops a replaced source from still triggering re-measures.
      if (_glyphs != null && _glyphsChanged != null)
        _glyphs.Changed -= _glyphsChanged;

      _glyphs = value;
      _glyphsChanged ??= () => { UpdateMinimumSize(); QueueRedraw(); };

      if (_glyphs != null)
        _glyphs.Changed += _glyphsChanged;

      UpdateMinimumSize();
      QueueRedraw();
    }
  }
  private PromptGlyphs? _glyphs;

  private System.Action? _glyphsChanged;

  /// <summary>Assigns the prompt and its resolver in one step.</summary>
  public void SetPrompt(Prompt prompt, PromptGlyphs glyphs)
  {
    Prompt = prompt;
    Glyphs = glyphs;
  }

  public override void _Ready()
  {
    if (Engine.IsEditorHint())
    {
      // The editor shows placeholder text so an empty button stays visible. Assigning the field
      // directly skips Change.
      if (_label.Length == 0) _label = "Button";
      return;
    }
    // Stop makes the control consume mouse events, so clicks reach _GuiInput.
    MouseFilter = MouseFilterEnum.Stop;
  }

  public override void _ExitTree()
  {
    // This goes through the Glyphs setter, which unsubscribes from the old source's Changed event.
    Glyphs = null;
  }


  public override void _Notification(int what)
  {
    base._Notification(what);
    if (Engine.IsEditorHint()) return;
    if (what == NotificationMouseEnter)
    {
      Change(ref _hovered, true, resize: false);
      // Hovered fires on every enter; exit only clears the flag and raises no event.
      Hovered?.Invoke(this);
    }
    else if (what == NotificationMouseExit)
      Change(ref _hovered, false, resize: false);
  }

  public override void _GuiInput(InputEvent e)
  {
    if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
    {
      // Only the left-button press-down triggers; the release is ignored.
      AcceptEvent();
      Press();
    }
  }

  public void Press()
  {
    // A disabled button still reports the click, but through a separate event.
    if (_disabled) DisabledPressed?.Invoke(this);
    else Pressed?.Invoke(this);
  }

  public override Vector2 _GetMinimumSize()
  {
    float textW = UiFonts.Width(UiFonts.Title, _label, _size, _allCaps);
    float glyphW = GlyphWidth();
    // Example: 100 px text plus a 48 px glyph plus 48 px padding gives 196 px wide. Height is
    // max(40, font height) + 16, so it is at least 56.
    return new Vector2(MathF.Ceiling(textW + glyphW + 48f),
                       MathF.Ceiling(MathF.Max(40f, UiFonts.Title.GetHeight(_size)) + 16f));
  }

  /// <summary>Width added by the resolved glyph, including its padding; zero when there is nothing to show.</summary>
  private float GlyphWidth()
  {
    if (_glyphs == null || _prompt == null) return 0f;
    PromptGlyph glyph = _glyphs.Resolve(_prompt);
    // A texture glyph reserves a fixed 48 px whatever the font size.
    if (glyph.File != null) return 48f;      // 40 px square + 8 px padding
    if (glyph.Text == null) return 0f;
    return UiFonts.Title.GetStringSize("[" + glyph.Text + "]", fontSize: _size).X + 8f;
  }

  public override void _Draw()
  {
    UiDraw d = UiDraw.Begin(this);
    Rect2 rect = d.Rect(new Rect2(Vector2.Zero, Size));
    // With FocusInPad off in MouseKeyboard mode, focus and hover are hidden. With no glyph source,
    // Mode is null, which is not MouseKeyboard, so they show.
    bool focusShown = _focused && (_padFocus || _glyphs?.Mode != InputModeKind.MouseKeyboard);
    bool hoverShown = _hovered && (_padFocus || _glyphs?.Mode != InputModeKind.MouseKeyboard);
    // Hover looks like focus unless HoverSelects is set, in which case it looks like selection.
    // Disabled suppresses focus and hover-selection, but an explicit Selected still shows.
    UiVisualState state = UiStyle.State((focusShown || (hoverShown && !_hoverSelects)) && !_disabled, _selected || (hoverShown && _hoverSelects && !_disabled), _disabled, false);
    bool promoted = (state & (UiVisualState.Focused | UiVisualState.Selected)) != 0;
    // A frameless button draws its box only when the state includes Focused or Selected.
    if (!_frameless || promoted)
      d.Box(rect, UiStyle.Color(UiColorRole.Panel), UiStyle.BorderColor(state, _restBorder, UiColorRole.FadedBorder), d.Stroke(UiStyle.StateStroke(state, 2f)), d.Px(22f));
    Font font = UiFonts.Title;
    int textPx = d.FontPx(_size);
    Color ink = UiStyle.TextColor(state, UiColorRole.TitleText);
    float glyphW = GlyphWidth();
    float textW = UiFonts.Width(font, _label, _size, _allCaps);
    // Example: width 300, glyph 48, text 100 centred gives x = (300 - 148) / 2 = 76.
    float x = _align switch
    {
      HorizontalAlignment.Left => 24f,
      HorizontalAlignment.Right => Size.X - 24f - glyphW - textW,
      _ => (Size.X - glyphW - textW) / 2f,
    };
    float h = Size.Y;
    if (glyphW > 0f && _glyphs != null && _prompt != null)
    {
      PromptGlyph glyph = _glyphs.Resolve(_prompt);
      // If a file glyph yields no texture, text is drawn only when the glyph also has Text.
      Texture2D? texture = glyph.File != null ? _glyphs.Texture(_prompt, d.FontPx(40f)) : null;
      if (texture != null) d.PixelTexture(d.Rect(new Rect2(x, (h - 40f) / 2f, 40f, 40f)), texture, new Color(1f, 1f, 1f, _disabled ? 0.45f : 1f));
      else if (glyph.Text != null) d.Text(d.Rect(new Rect2(x, 0f, glyphW, h)), "[" + glyph.Text + "]", font, textPx, ink, align: HorizontalAlignment.Left);
      // x advances by the reserved width even if nothing was drawn, matching the measured layout.
      x += glyphW;
    }
    d.Text(d.Rect(new Rect2(x, 0f, textW + 4f, h)), _label, font, textPx, ink, HorizontalAlignment.Left, _allCaps);
  }
}
