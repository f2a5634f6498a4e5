using Godot;
using System;

namespace Pelbenia.Game.Ui.Components;

/// <summary>A settings-page row. Label on the left and a typed control on the right. The control
/// is built on demand (only the kind in use is spawned): toggle, slider or choice stepper; actions,
/// buttons and key bindings are drawn directly. The whole row is the focus target, so it highlights
/// as a unit. The toggle here is a non-clickable visual.</summary>
[Tool][GlobalClass]
public partial class UiSettingRow:UiControl, IUiProbeParts {
 /// <summary>Part probe. <c>left</c> and <c>right</c> hit the choice's chevrons (40px wide, full
 /// height, at either end of the control); anything else is <c>null</c>. No visible choice in the
 /// row &#8594; <c>null</c> too.</summary>
 public (Control,Rect2)? ProbePart(string kind,int index) {
  // Chevron hit areas are 40px wide at each end of the choice, in the choice's own coordinates.
  if((kind is "left" or "right")&&_choice is{ Visible:true } pc)
   return(pc,new Rect2(kind=="left"?0:pc.Size.X-40,0,40,pc.Size.Y));
  return null;
 }
 /// <summary>
 /// Parts are advertised only while a choice control exists and is visible.
 /// </summary>
 public string ProbeParts=>_choice is{ Visible:true }?"left right":"";
 /// <summary>Horizontal inset (px) reserved at the right to clear a scrollbar.</summary>
 private float _scrollInset;
 private const float Pad=22f,MarkAlpha=0.12f;
 public event System.Action<UiSettingRow>? Pressed,Hovered;
 public event System.Action<UiSettingRow,int>? Stepped;
 public event System.Action<UiSettingRow,int,bool>? SliderChanged;
 private UiSettingRowData _data=new("Setting",UiSettingKind.Toggle);
 private UiToggle? _toggle; private UiSlider? _slider; private UiChoice? _choice;
 [Export(PropertyHint.Range,"60,800,1")] public float ValueWidth{get=>_valueWidth;set{Change(ref _valueWidth,value);Arrange();}}
 private float _valueWidth=330f;
 private bool _focused,_hovered;
 [Export] public bool Focused{get=>_focused;set{Change(ref _focused,value);Arrange();}}
 public UiSettingRowData Data=>_data;
 public void Show(UiSettingRowData data){
  // Processing is switched on only for a capturing row, so the per-frame redraw behind the key
  // pulse costs nothing on idle rows.
  _data=data; Arrange(); QueueRedraw(); SetProcess(data.Capturing);
 }
 public override void _Ready(){
  // In the editor only layout runs; input filtering and processing stay off so the tool preview
  // stays inert.
  if(Engine.IsEditorHint()){ Arrange(); return; }
  MouseFilter=MouseFilterEnum.Pass;
  SetProcess(_data.Capturing);
 }
 public override void _Process(double delta){ if(_data.Capturing&&IsVisibleInTree())QueueRedraw(); }
 public override void _Notification(int what){
  base._Notification(what);
  if(Engine.IsEditorHint())return;
  if(what==(int)NotificationMouseEnter){ Change(ref _hovered,true); Hovered?.Invoke(this); }
  else if(what==(int)NotificationMouseExit)Change(ref _hovered,false);
  else if(what==(int)NotificationResized)Arrange();
 }
 public override void _GuiInput(InputEvent e){
  // Only a left-button press counts; releases, other buttons and keys fall through to parents.
  if(e is not InputEventMouseButton{ Pressed:true,ButtonIndex:MouseButton.Left })return;
  // Accepting the event stops it from also reaching a scrolling parent as a click.
  AcceptEvent(); Pressed?.Invoke(this);
 }

 /// <summary>Scroll-bar reserve at the right (px).</summary>
 public float ScrollInset{
  get=>_scrollInset;
  set{ if(_scrollInset==value)return; _scrollInset=value; Arrange(); QueueRedraw(); }
 }
 /// <summary>Total right inset from the row's edge: the outer gutter plus any scroll-bar reserve,
 /// so right-aligned controls stay clear of the scroll rail.</summary>
 private float RightPad=>Pad+_scrollInset;
 /// <summary>Right portion reserved for the row's control, <see cref="ValueWidth"/> wide and ending
 /// at the right edge (inside the scroll reserve).</summary>
 private Rect2 ValueRect=>new Rect2(Size.X-RightPad-_valueWidth,0,_valueWidth,Size.Y);
 /// <summary>Right edge the row label must not cross: just short of the toggle's 34px icon, of the
 /// chevron for an action without a value, or otherwise of <see cref="ValueRect"/>.</summary>
 private float LabelRight=>_data.Kind switch{
  UiSettingKind.Toggle=>Size.X-RightPad-34-24,
  UiSettingKind.Action when _data.ValueText.Length==0=>Size.X-RightPad-40,
  _=>ValueRect.Position.X-16};
 private void Arrange(){
  switch(_data.Kind){
   // Children are created lazily and never removed; a row switched to another kind keeps the old
   // control and hides it below through its Visible flag.
   case UiSettingKind.Toggle: _toggle??=Add(new UiToggle{Clickable=false});
    break;
   case UiSettingKind.Slider:
    if(_slider is null){
     _slider=Add(new UiSlider());
     // The handler is attached only on first creation, so a row forwards each slider change
     // exactly once however often Arrange runs.
     _slider.ValueChanged+=(_,v,drag)=>SliderChanged?.Invoke(this,v,drag);
    }
    break;
   case UiSettingKind.Choice:
    if(_choice is null){
     _choice=Add(new UiChoice());
     _choice.Stepped+=(_,step)=>Stepped?.Invoke(this,step);
    }
    break;
  }
  // Every existing child is repositioned and refreshed on each call, including hidden ones, so
  // switching kinds back restores current data without rebuilding.
  var right=ValueRect;
  if(_toggle is not null){
   _toggle.Visible=_data.Kind==UiSettingKind.Toggle;
   // The 34px toggle sits flush with the value area's right edge and is centred vertically,
   // matching the 34px reserved in LabelRight.
   const float s=34f; Place(_toggle,new Rect2(right.End.X-s,(Size.Y-s)/2,s,s));
   _toggle.On=_data.On; _toggle.Disabled=_data.Disabled; _toggle.Focused=_focused;
  }
  if(_slider is not null){
   _slider.Visible=_data.Kind==UiSettingKind.Slider;
   Place(_slider,new Rect2(right.Position.X,(Size.Y-40)/2,right.Size.X,40));
   _slider.Max=_data.Max; _slider.Value=_data.Value; _slider.Disabled=_data.Disabled; _slider.Focused=_focused;
  }
  if(_choice is not null){
   _choice.Visible=_data.Kind==UiSettingKind.Choice;
   Place(_choice,new Rect2(right.Position.X,(Size.Y-44)/2,right.Size.X,44));
   _choice.Text=_data.ValueText; _choice.CanLeft=_data.CanLeft; _choice.CanRight=_data.CanRight;
   _choice.Disabled=_data.Disabled; _choice.Focused=_focused; _choice.TextRole=_data.ValueRole;
  }
 }
 private T Add<T>(T control) where T:Control{
  if(control is UiToggle toggle)toggle.HoverSelects=true;
  else if(control is UiSlider slider)slider.HoverSelects=true;
  else if(control is UiChoice choice)choice.HoverSelects=true;
  // Internal front children are left out of GetChildren by default, so user-added children in the
  // editor do not see or reorder them.
  AddChild(control,false,InternalMode.Front);
  return control;
 }
 /// <summary>Place a child at a known local rect.</summary>
 private static void Place(Control c,Rect2 r){ c.Position=r.Position; c.Size=r.Size; }
 public override void _Draw(){
  var p=UiDraw.Begin(this);
  var rect=p.Rect(new Rect2(Vector2.Zero,Size));
  // Headers draw only the upper-cased label and an underline 8px above the bottom; they get no
  // hover highlight and no control.
  if(_data.Kind==UiSettingKind.Header){
   int headerFont=p.FontPx(20.4f);
   p.Text(p.Rect(new Rect2(Pad,0,MathF.Max(1,Size.X-44),Size.Y-10)),
    _data.Label.ToUpperInvariant(),UiFonts.Title,headerFont,UiStyle.Color(UiColorRole.Accent));
   float lineY=Size.Y-8;
   p.Line(p.Point(new Vector2(Pad,lineY)),p.Point(new Vector2(Size.X-RightPad,lineY)),
    UiStyle.Color(UiColorRole.FadedBorder),p.Stroke(2));
   return;
  }
  // Focus wins over hover, so a focused row under the mouse draws the focused state only.
  bool hovered=_hovered&&!_focused,focused=_focused;
  var visual=UiStyle.State(_focused,hovered);
  if(visual!=UiVisualState.Rest)
   p.Box(rect,UiStyle.BorderColor(visual,UiColorRole.Accent,UiColorRole.FadedBorder)with{ A=MarkAlpha },default,0,p.Px(14));
  var labelFont=UiFonts.Title;
  var labelRole=UiStyle.TextRole(UiStyle.State(_focused,false,_data.Disabled),UiColorRole.TitleText);
  // Width is clamped to at least 1px so a very narrow row never passes a zero or negative size to
  // the font fitter.
  float labelRight=MathF.Max(1,LabelRight-Pad);
  int labelPx=p.FitFontPx(labelFont,_data.Label,24,labelRight);
  p.Text(p.Rect(new Rect2(Pad,0,labelRight,Size.Y)),_data.Label,labelFont,labelPx,
   UiStyle.Color(labelRole));
  var value=ValueRect;
  switch(_data.Kind){
   case UiSettingKind.Action:
    float midY=Size.Y/2,edgeX=Size.X-RightPad;
    p.Chevron(p.Point(new Vector2(edgeX,midY)),UiArrowDirection.Right,p.Px(20),p.Px(11),
     UiStyle.BorderColor(UiStyle.State(focused&&!_data.Disabled,hovered&&!_data.Disabled,_data.Disabled),UiColorRole.Accent,UiColorRole.FadedBorder),0.42f);
    // An action may have no value; otherwise the value is shown right-aligned before the chevron.
    if(_data.ValueText.Length>0)
     p.Text(p.Rect(new Rect2(value.Position.X,0,value.Size.X-32,Size.Y)),_data.ValueText,
      UiFonts.Title,p.FitFontPx(UiFonts.Title,_data.ValueText,24,value.Size.X-32),
      UiStyle.Color(_data.Disabled?UiColorRole.DisabledText:_data.ValueRole),
      HorizontalAlignment.Right); break;
   case UiSettingKind.Button:
    // Boxed pill with a panel fill; the hover/focus tint reads from the outline colour.
    var btn=new Rect2(value.Position.X,8,value.Size.X,Size.Y-16);
    var btnVisual=UiStyle.State(focused&&!_data.Disabled,hovered&&!_data.Disabled,_data.Disabled);
    Color btnColor=btnVisual==UiVisualState.Rest?UiStyle.Color(UiColorRole.FadedBorder):
     UiStyle.BorderColor(btnVisual,UiColorRole.Accent,UiColorRole.FadedBorder);
    p.Box(p.Rect(btn),UiStyle.Color(UiColorRole.Panel),btnColor,p.Stroke(focused?3:2),p.Px(14));
    // Centred label, greyed when the button is disabled.
    p.Text(p.Rect(btn),_data.ValueText,UiFonts.Title,p.FitFontPx(UiFonts.Title,_data.ValueText,24,btn.Size.X-16),
     UiStyle.Color(_data.Disabled?UiColorRole.DisabledText:_data.ValueRole),HorizontalAlignment.Center); break;
   case UiSettingKind.Key:
    // Boxed pill holding a glyph or the binding text; its outline pulses while listening for a rebind.
    var key=new Rect2(value.Position.X,8,value.Size.X,Size.Y-16);
    Color keyColor; int keyStroke=p.Stroke(2);
    if(_data.Capturing){
     // Pulse runs once per second; the sine term maps to 0..1, so alpha swings between 0.55 and
     // 1.0 and never fades out fully. Redraws come from _Process, which runs only while capturing.
     float pulse=0.55f+0.45f*(0.5f+0.5f*MathF.Sin(Time.GetTicksMsec()/1000f*MathF.PI*2));
     keyColor=UiStyle.Color(UiColorRole.FocusBorder)with{ A=pulse }; keyStroke=p.Stroke(3);
    }else keyColor=UiStyle.Color(_data.Disabled?UiColorRole.FadedBorder:
     _data.ValueRole==UiColorRole.NewText?UiColorRole.NewText:UiColorRole.FadedBorder);
    p.Box(p.Rect(key),UiStyle.Color(UiColorRole.Panel),keyColor,keyStroke,p.Px(14));
    var keyText=_data.Capturing?UiColorRole.Accent:_data.Disabled?UiColorRole.DisabledText:_data.ValueRole;
    // A binding with a glyph texture draws it inside the key, a touch larger than the key's height.
    if(_data.Glyph is {} glyph&&!_data.Capturing){
     // For a 60px row the key is 44px tall, so the glyph is 56px square and overhangs the key by
     // 6px on each side.
     float side=key.Size.Y+12;
     var glyphRect=new Rect2(
      key.Position.X+(key.Size.X-side)/2,
      key.Position.Y+(key.Size.Y-side)/2,side,side);
     p.Texture(p.Rect(glyphRect),glyph,
      _data.Disabled?new Color(1,1,1,0.45f):Colors.White);
     break;
    }
    p.Text(p.Rect(key),_data.ValueText,UiFonts.Title,p.FitFontPx(
     UiFonts.Title,_data.ValueText,24,key.Size.X-16),UiStyle.Color(keyText),
     HorizontalAlignment.Center); break;
   default: break;
  }
 }
}
