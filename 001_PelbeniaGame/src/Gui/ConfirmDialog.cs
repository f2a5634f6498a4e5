/*
 * Shows a modal message or OK/Cancel confirmation in one of two forms: a UiDialogBox built on
 * first use under its own UiRoot, or a GuiView loaded from the LayoutName layout whose controls
 * are re-laid to fit the text. Initialize must run first; it loads the view and records the
 * layout's panel, message and button rectangles as the base that LayOut sizes from. Show picks the
 * dialog-box form when no placement or frame is given and the screen uses it or no view loaded,
 * otherwise it lays out the view. Both forms register with ModalPrompts, and with OpenPrompts when
 * LogsPrompt is set. Key, pad, pause and OpenPrompts answers all end in Finish, which hides both
 * forms, unregisters and calls the done callback.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

public partial class ConfirmDialog : Node, IModalPrompt, IModalPadPrompt, IModalInputPrompt, IOriginalPadHost
{
  #region settings

  public UiScreen Screen { get; set; } = UiScreen.MessageBox;
  /// <summary>
  /// Read only by Initialize; changing it afterwards doesn't reload the view.
  /// </summary>
  public string LayoutName { get; set; } = "confirm";
  /// <summary>
  /// Forces the datapad layout, hides the icon, and stops _Process from re-laying the view when pad
  /// use changes.
  /// </summary>
  public bool DatapadMode { get; set; }
  /// <summary>
  /// Applied to the message label once in Initialize, and to each scrolling row as it is bound.
  /// </summary>
  public int? MessageAlignment { get; set; }

  #endregion

  #region properties & fields

  public bool HasOriginalView => _view != null;
  /// <summary>
  /// Null while the dialog-box form is hidden, even after it has been built.
  /// </summary>
  internal UiDialogBox PelbeniaBox => _pelbeniaShown ? _pelbeniaBox : null;

  private GuiResources _gui;
  private CanvasLayer _layer;
  /// <summary>
  /// Default rectangles, replaced in Initialize by the layout's own when it has a message
  /// prototype.
  /// </summary>
  private MessageBoxLayout.Base _base = MessageBoxLayout.Base.Confirm;

  private UiRoot _pelbeniaRoot;
  private UiDialogBox _pelbeniaBox;
  private PromptGlyphs _glyphs;
  /// <summary>
  /// OriginalShown requires this to be false, so the view form never counts as shown alongside the
  /// dialog box.
  /// </summary>
  private bool _pelbeniaShown;
  private bool _withCancel;
  private readonly UiNav _nav = new UiNav();
  private readonly OriginalPadInput _originalPad = new OriginalPadInput();

  private GuiView _view;
  private GuiControlNode _message;
  private GuiListBox _scrollingMessage;
  private GuiFontSheet _messageFont;
  private GuiControlNode _icon;
  private Action<bool> _done;
  private Func<bool> _escape;
  /// <summary>
  /// Labels first read from the layout's buttons; ??= keeps the first ones seen, and they are the
  /// defaults when Show passes none.
  /// </summary>
  private string _okText, _cancelText;

  public bool IsOpen => _view?.Visible == true || _pelbeniaShown;

  public bool PointerToOk { get; set; }
  /// <summary>
  /// _pointerOpen means the view was pushed as the modal pointer target; _pointerSaved means the
  /// pointer was also saved and warped and must be restored.
  /// </summary>
  private bool _pointerOpen, _pointerSaved;
  public bool LogsPrompt { get; set; } = true;
  public bool BlocksInput { get; set; }
  public bool ReturnCancels { get; set; }
  private bool _gameOverPad;
  /// <summary>
  /// Whether the last LayOut used the pad layout; _Process compares it with current pad use to
  /// re-lay an open box.
  /// </summary>
  private bool _laidPad;
  public Func<InputEvent, bool> PauseInput { get; set; }

  #endregion

  #region setup

  public void Initialize(GuiResources gui, CanvasLayer ui)
  {
    _gui = gui;
    _layer = ui;
    // Keep working while the tree is paused.
    ProcessMode = ProcessModeEnum.Always;
    // Processing is turned on only while a form is shown.
    SetProcess(false);

    _view = GuiView.Create(gui, LayoutName);
    // Without a view, _message stays null, so Show can only use the dialog-box form or answer at
    // once.
    if (_view == null) { return; }
    _view.Visible = false;
    _view.MouseFilter = Control.MouseFilterEnum.Stop;
    ui.AddChild(_view);

    var messageNode = _view.Find("LB_MESSAGE");
    if (messageNode?.Definition is { } messageDef && messageDef.ProtoItem is { } messageProto)
    {
      // The layout's own message node stays hidden; a label from its prototype shows short text,
      // and the list only shows text that must scroll.
      messageNode.Visible = false;

      // The list shows the message with a scroll bar when the text overflows the panel.
      if (messageNode is GuiListBox list)
      {
        _scrollingMessage = list;
        list.KeepMargins = true;
        // The font and alignment are read when each row is bound, so the latest Show's font
        // applies.
        list.RowBound = (node, _) => { node.Clickable = false; node.IgnoresHover = true;
          node.FontOverride = _messageFont; if (MessageAlignment is { } gravity) node.TextAlignment = gravity; };
      }
      _message = _view.AddControl(messageProto);
      _message.Clickable = false;
      if (MessageAlignment is { } gravity) _message.TextAlignment = gravity;

      // Buttons missing from the layout keep the default base rectangles.
      var ok = _view.Find("BTN_OK")?.Definition.Extent ?? _base.Ok;
      var cancel = _view.Find("BTN_CANCEL")?.Definition.Extent ?? _base.Cancel;
      _base = new MessageBoxLayout.Base(_view.Layout.Root.Extent, messageDef.Extent, ok, cancel);
    }

    // The dialog's icon at 32px, added to the loaded layout.
    _icon = _view.AddControl(new GuiControl
      { Type = GuiControlType.Label, Tag = "LBL_ICON", Id = -1, Extent = new GuiRect(0, 10, 32, 32) });
    _icon.Clickable = false;
    _icon.Visible = false;

    if (_view.Find("BTN_OK") is { } okButton)
    {
      okButton.Clicked += _ => Finish(true);
      _okText ??= okButton.Text;
    }
    if (_view.Find("BTN_CANCEL") is { } cancelButton)
    {
      cancelButton.Clicked += _ => Finish(false);
      _cancelText ??= cancelButton.Text;
    }
  }

  public override void _ExitTree()
  {
    ModalPrompts.Closed(this);
    OpenPrompts.Closed(this);
    _view?.QueueFree();
    // The root may already have been freed with its layer, hence the validity check.
    if (_pelbeniaRoot is not null && GodotObject.IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
    _pelbeniaRoot = null;
    _pelbeniaBox = null;
    _glyphs?.Dispose();
    _glyphs = null;
  }

  UiDialogBox EnsurePelbenia()
  {
    // Built once; returns null before Initialize has set the resources and layer.
    if (_pelbeniaBox != null) return _pelbeniaBox;
    if (_gui == null || _layer == null) return null;

    _glyphs = new PromptGlyphs(_gui.Data, InputMode.Instance);
    _pelbeniaRoot = new UiRoot { Name = Name + "Pelbenia", Visible = false };
    _layer.AddChild(_pelbeniaRoot);

    var box = UiDialogBox.Create();
    box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    _pelbeniaRoot.AddChild(box);
    box.Glyphs = _glyphs;
    // OK is added first, so index 0 answers true and any other index answers false; the click
    // sound plays only when clicked is true.
    box.ButtonPressed += (i, clicked) => { if (clicked) GuiControlNode.PlaySound(0); Finish(i == 0); };
    box.ButtonHovered += _ => GuiControlNode.PlaySound(1);
    return _pelbeniaBox = box;
  }

  bool ShowPelbenia(string text, bool withCancel, string okText, string cancelText, string title,
    UiDialogBox.BoxIcon? boxIcon, bool centreText)
  {
    var box = EnsurePelbenia();
    // Returning false lets Show fall back to the view form.
    if (box == null || _pelbeniaRoot == null || _gui == null) return false;

    if (_view != null) _view.Visible = false;
    // Label order: the Show argument, then the layout's OK label, then a resource string.
    var ok = okText ?? _okText ?? _gui.String(0x062c);
    var buttons = new List<UiDialogBox.ButtonSpec>
      { new UiDialogBox.ButtonSpec(ok, new Prompt(ok, PadButton.South,
        Context: InputContexts.PCGUI, Key: ReturnCancels ? null : "RETURN")) };
    if (withCancel)
    {
      var no = cancelText ?? _cancelText ?? _gui.String(0x062d);
      buttons.Add(new UiDialogBox.ButtonSpec(no, new Prompt(no, PadButton.West,
        Context: InputContexts.PCGUI, Key: "ESC")));
    }
    _pelbeniaRoot.Visible = true;
    // Moving the root to the last child draws it above its siblings.
    _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
    // Passes 1, the Cancel button's index, when there is a cancel, and -1 otherwise.
    box.Open(title, text, boxIcon, buttons, withCancel ? 1 : -1,
      centreText: centreText);
    _pelbeniaShown = true;
    // Clears held-direction state left from any earlier box.
    _nav.Reset();
    SetProcess(true);
    return true;
  }

  #endregion

  #region input

  public override void _Process(double delta)
  {
    if (OriginalShown)
    {
      // Pad use changed since the last LayOut, so the box is re-laid for the new input.
      if (InputMode.PadInUse != _laidPad && !DatapadMode) LayOut();
      // Dividing by the time scale keeps pad repeat at real-time speed: at scale 0.5 a 0.016 s
      // frame counts as 0.032 s; the floor avoids dividing by zero when paused at scale 0.
      _originalPad.Tick(delta / Math.Max(Engine.TimeScale, 1e-6), this);
      return;
    }
    _originalPad.Reset();
    // Nothing is shown, so processing stops until the next Show.
    if (!_pelbeniaShown || _pelbeniaBox == null) { SetProcess(false); return; }
    var command = _nav.Tick(delta);
    if (command != UiNavCommand.None) _pelbeniaBox.Nav(command);
    // Scrolls the body at 900 units a second scaled by the nav's scroll value.
    if (_nav.Scroll != 0) _pelbeniaBox.ScrollBody(_nav.Scroll * 900f * (float)delta);
  }

  bool IModalPadPrompt.PromptPad(InputEvent e)
  {
    // In game-over mode A, X and Start accept and B cancels.
    if (_gameOverPad && IsOpen)
    {
      if (e is InputEventJoypadButton b && b.Pressed)
      {
        if (b.ButtonIndex is JoyButton.A or JoyButton.X or JoyButton.Start) Finish(true);
        else if (b.ButtonIndex == JoyButton.B) ((IModalPrompt)this).PromptCancel();
      }
      return true;   // every pad event stops at the prompt
    }
    // Processing is turned on so the pad helper's Tick can repeat held input.
    if (OriginalShown) { SetProcess(true); return _originalPad.Feed(e, this); }
    if (!_pelbeniaShown || _pelbeniaBox == null) return false;
    var command = _nav.Feed(e);
    if (command != UiNavCommand.None) _pelbeniaBox.Nav(command);
    return true;
  }

  bool OriginalShown => _view?.Visible == true && !_pelbeniaShown;

  GuiView IOriginalPadHost.PadView => OriginalShown ? _view : null;

  /// <summary>
  /// Offered only while the message is scrolling.
  /// </summary>
  GuiListBox IOriginalPadHost.PadScrollList =>
    _scrollingMessage is { Visible: true } m ? m : null;

  bool IOriginalPadHost.PadKey(InputEventKey key)
  {
    switch (key.Keycode)
    {
      case Key.Escape:
        ((IModalPrompt)this).PromptCancel();
        return true;
      case Key.Enter:
        ((IModalPrompt)this).PromptAccept();
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Reports Start as handled; every other command returns false.
  /// </summary>
  bool IOriginalPadHost.PadCommand(UiNavCommand command) => command == UiNavCommand.Start;

  string IOriginalPadHost.PadHint(UiNavCommand command) => command switch
  {
    UiNavCommand.Accept => "BTN_OK",
    UiNavCommand.Back => "BTN_CANCEL",
    _ => null,
  };

  /// <summary>
  /// Null unless the view form is showing.
  /// </summary>
  internal string PadDescribe() =>
    OriginalShown ? OriginalPadInput.Describe("box", _view, _originalPad.FocusIn(_view)) : null;

  #endregion

  #region API

  public void Show(string text, bool withCancel = false, Action<bool> done = null,
    string okText = null, string icon = null, string font = null, string kind = null,
    Func<bool> escape = null, string cancelText = null, Func<GuiRect, GuiRect> place = null,
    Rect2? frame = null, string title = null, UiDialogBox.BoxIcon? boxIcon = null,
    bool gameOverPad = false, bool centreText = false)
  {
    _withCancel = withCancel;
    _gameOverPad = gameOverPad;
    // A placement or frame forces the view form, since only LayOut and ApplyFrame use them.
    if (place is null && frame is null && (PelbeniaUi.Uses(Screen) || _view == null) &&
        ShowPelbenia(text, withCancel, okText, cancelText, title, boxIcon, centreText))
    {
      _done = done; _escape = escape;
      Opened(text, withCancel, kind);
      return;
    }
    if (_pelbeniaShown) HidePelbenia();
    // With no usable view the caller is answered true at once rather than left waiting.
    if (_view == null || _message == null || _gui == null) { done?.Invoke(true); return; }
    ApplyFrame(frame);
    _done = done; _escape = escape;
    _message.Text = text;
    _messageFont = font is null ? null : _gui.Font(font);
    _message.FontOverride = _messageFont;
    // An empty icon name, or DatapadMode, leaves the icon hidden.
    var glyph = icon is { Length: > 0 } && !DatapadMode ? _gui.Texture(icon) : null;
    if (_icon != null) { _icon.Icon = glyph; _icon.Visible = glyph != null; }
    _shown = (text, glyph != null, withCancel, okText, cancelText, place);
    LayOut();
    _view.GetParent()?.MoveChild(_view, -1);
    _view.Visible = true;
    OriginalPadHints.For(_view).Update(this);
    SetProcess(true);
    // May warp the mouse onto OK, see TakePointer.
    if (PointerToOk) TakePointer();
    Opened(text, withCancel, kind);
  }

  // What the last Show() asked, kept so a pad arriving under an open box can re-lay it.
  (string text, bool icon, bool withCancel, string ok, string cancel, Func<GuiRect, GuiRect> place) _shown;

  /// <summary>
  /// Sizes the panel, message, icon and buttons for the text and buttons in _shown, choosing
  /// datapad, pad or mouse layout.
  /// </summary>
  void LayOut()
  {
    if (_view == null || _message == null) return;
    var (text, icon, withCancel, okText, cancelText, place) = _shown;
    var pad = InputMode.PadInUse && !DatapadMode;
    _laidPad = pad;

    var font = _message.TextFont;
    var glyphsPerDesign = _message.TextScaleBase;

    // Example: font height 12, bottom spacing 2, scale 1.25 gives max(13, 14) / 1.25 = 11.2,
    // rounded up to 12; without a font the base message height is used.
    int lineHeight = font == null ? _base.Message.Height
      : (int)MathF.Ceiling(MathF.Max(font.Height < 16 ? font.Height + 1 : font.Height,
        font.Height + font.SpacingBottom) / glyphsPerDesign);
    var buttons = withCancel ? MessageBoxButtons.OkCancel : MessageBoxButtons.OkOnly;

    var ok = _view.Find("BTN_OK");
    var cancel = _view.Find("BTN_CANCEL");
    _okText ??= ok?.Text; _cancelText ??= cancel?.Text;

    var shared = (ButtonWidth(ok, okText ?? _okText, _base.Ok.Width), ButtonWidth(cancel, cancelText ?? _cancelText, _base.Cancel.Width));
    var laid = DatapadMode
      ? MessageBoxLayout.LayDatapad(_base, lineHeight, width => _message.LineCount(text, width * glyphsPerDesign))
      : pad
      ? MessageBoxLayout.LayPad(_base, icon, buttons, lineHeight, width => _message.LineCount(text, width * glyphsPerDesign))
      : MessageBoxLayout.Lay(_base, icon, buttons, lineHeight, width => _message.LineCount(text, width * glyphsPerDesign),
    buttonWidths: shared);

    _view.Move(_message, laid.Message);
    // Without a list the overflowing text stays in the clipped label instead.
    bool scrolls = laid.Scrolls && _scrollingMessage != null;
    _message.Visible = !scrolls;
    _message.ClipContents = laid.Scrolls;
    if (_scrollingMessage is { } scroll)
    {
      scroll.Visible = scrolls;
      if (scrolls) { _view.Move(scroll, laid.Message); scroll.SetRows([new GuiRow(text)]); }
    }
    if (_icon != null) _view.Move(_icon, laid.Icon);
    if (ok != null)
    {
      _view.Move(ok, laid.Ok);
      _okText ??= ok.Text;
      ok.Text = okText ?? _okText;
    }
    if (cancel != null)
    {
      _view.Move(cancel, laid.Cancel);
      cancel.Visible = withCancel;
      _cancelText ??= cancel.Text;
      cancel.Text = cancelText ?? _cancelText;
    }
    // A placement callback may move or resize the panel after layout.
    _view.PanelExtent = place != null ? place(laid.Panel) : laid.Panel;
    if (laid.Scrolls) ConsoleLog.Print($"message box: text overflows the {laid.Panel.Width}x{laid.Panel.Height} panel (scroll bar)");
  }

  // The width a button needs to keep its label on one line, or the fallback without a button or label.
  internal static int ButtonWidth(GuiControlNode node, string label, int fallback)
  {
    if (node == null || string.IsNullOrEmpty(label)) return fallback;
    // MessageBoxLayout.ButtonWidth gets the border size and a test that is true when the label
    // wraps to at most one line at a given width.
    return MessageBoxLayout.ButtonWidth(node.Definition.Border?.Dimension ?? 0,
      width => node.LineCount(label, width * node.TextScaleBase) <= 1);
  }

  void TakePointer()
  {
    var ok = _view?.Find("BTN_OK");
    if (ok is null) return;
    // Already holding the pointer, so OK is only re-highlighted.
    if (_pointerOpen) { ok.PointerArrived(true); return; }
    _pointerOpen = true;
    var saved = GuiPointer.PushModal(_view);
    ok.PointerArrived(true);
    // With a pad in use the pointer is neither saved nor warped, so ReleasePointer won't restore
    // it.
    if (InputMode.PadInUse) return;
    GuiPointer.Save(GetViewport(), saved);
    GuiPointer.WarpOnto(GetViewport(), ok, silent: true);
    _pointerSaved = true;
    ConsoleLog.Print($"{Name}: pointer warped onto BTN_OK");
  }

  public void ReleasePointer()
  {
    if (!_pointerOpen) return;
    _pointerOpen = false;
    _view?.Find("BTN_OK")?.PointerLeft();
    if (_pointerSaved) GuiPointer.Restore(GetViewport());
    _pointerSaved = false;
  }

  void Opened(string text, bool withCancel, string kind)
  {
    ModalPrompts.Opened(this);
    if (!LogsPrompt) return;
    kind ??= withCancel ? "confirm" : "message";
    // Without a cancel, any answer through OpenPrompts accepts; the callback returns null on
    // success, or "not open".
    OpenPrompts.Opened(this, kind, text, withCancel ? $"dismiss {kind} yes|no" : $"dismiss {kind}",
      arg => Answer(!withCancel || OpenPrompts.Yes(arg)) ? null : "not open");
  }

  void HidePelbenia()
  {
    _pelbeniaShown = false;
    if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = false;
    _nav.Reset();
    SetProcess(false);
  }

  Rect2? _frame;

  // A frame pins the view to that rectangle at scale 1; null restores the full-rect view at 1.25.
  void ApplyFrame(Rect2? frame)
  {
    // Skips when the frame is unchanged, so a view that was never framed keeps its initial
    // anchors.
    if (_view is null || frame == _frame) return;
    _frame = frame;
    if (frame is { } f)
    {
      _view.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
      _view.Position = f.Position;
      _view.Size = f.Size;
      _view.TextScaleBase = 1f;
    }
    else
    {
      _view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
      _view.TextScaleBase = 1.25f;
    }
  }

  bool IModalPrompt.PromptOpen => IsOpen;
  bool IModalInputPrompt.BlocksInput => BlocksInput && IsOpen;

  bool IModalInputPrompt.PromptPause(InputEvent e)
  {
    if (PauseInput == null || !IsOpen || !PauseInput(e)) return false;
    // Only a fresh press answers OK; releases and echoes matched by PauseInput are still
    // swallowed.
    if (e is InputEventKey { Pressed: true, Echo: false } or InputEventJoypadButton { Pressed: true })
    {
      ConsoleLog.Print($"{Name}: pause input answers OK");
      Finish(true);
    }
    return true;
  }

  /// <summary>
  /// With ReturnCancels and a cancel button, accepting answers false; otherwise true.
  /// </summary>
  void IModalPrompt.PromptAccept() => Finish(!ReturnCancels || !_withCancel);

  void IModalPrompt.PromptCancel()
  {
    // An escape handler returning true keeps the box open; otherwise a confirm answers false and a
    // message answers true.
    if (_escape?.Invoke() == true) return;
    Finish(!_withCancel);
  }

  public bool Answer(bool ok)
  {
    if (!IsOpen) return false;
    Finish(ok);
    return true;
  }

  public void Dismiss()
  {
    if (IsOpen) Finish(true);
  }

  void Finish(bool ok)
  {
    if (_view != null) _view.Visible = false;
    if (_pelbeniaShown) HidePelbenia();
    ModalPrompts.Closed(this);
    OpenPrompts.Closed(this);
    // The callback is taken and cleared before it runs, so a Show from inside it keeps its own
    // callback and a second Finish cannot call the old one.
    var done = _done;
    _done = null;
    _escape = null;
    done?.Invoke(ok);
    // The pointer is kept if the callback opened the box again.
    if (!IsOpen) ReleasePointer();
  }

  #endregion
}
