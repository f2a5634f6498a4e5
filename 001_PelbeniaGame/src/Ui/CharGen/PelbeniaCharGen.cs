using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.CharGen;

/// <summary>
/// The character-generation flow in the menu chrome: the class selection, the main screen
/// (Quick/Custom plus the Custom steps), the portrait picker, the name dialog, and the hosted
/// step screens. The rules and messages stay with the `CharGenSession`; this class only
/// presents them inside a full-screen root placed under the given parent.
/// </summary>
public sealed class PelbeniaCharGen
{
    private readonly CharGenContext _context;
    private readonly CharGenSession _session;
    private readonly PromptGlyphs _glyphs;
    private readonly Action _glyphsChanged;
    private readonly UiRoot _root;
    private readonly UiMenuShell _shell;
    private UiClassSelectionScreen? _classes;
    private UiCharGenMainScreen? _main;
    private UiPortraitScreen? _portrait;
    private UiDialogBox? _nameBox;
    private UiTextField _nameField = null!;
    private Action<bool>? _portraitDone;
    private Action<bool>? _nameDone;
    private Control? _nameContent;
    private UiOnScreenKeyboard _keyboard = null!;
    /// <summary>
    /// The name keyboard's width in the dialog.
    /// </summary>
    private const float KeyboardWidth = 840f;


    /// <summary>
    /// The name field's height.
    /// </summary>
    private const float FieldHeight = 56f;

    /// <summary>
    /// The gap between the field and the keyboard.
    /// </summary>
    private const float FieldGap = 14f;
    private bool _padNameBox;
    private UiStepScreen? _step;
    private readonly UiNav _nav = new UiNav();
    private readonly List<Action> _promptActions = new();
    private readonly List<Prompt> _prompts = new();
    private readonly List<Action<bool>> _nameActions = new();

    public PelbeniaCharGen(CharGenContext context, CharGenSession session, Control parent)
    {
        _context = context;
        _session = session;
        _glyphs = new PromptGlyphs(context.Data, InputMode.Instance);
        _root = new UiRoot { Name = "PelbeniaCharGen", Visible = false };
        parent.AddChild(_root);
        _shell = UiMenuShell.Create();
        _shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_shell);
        _root.FitTo(20f, _shell.GetNode<Control>("Window"));
        _shell.UseGlyphs(_glyphs);
        if (_shell.Tabs is { } tabs) tabs.Visible = false;
        if (_shell.Footer is { } footer) footer.Visible = false;
        _shell.CentreTabName();
        if (_shell.TabName is { } tab) tab.Text = Text("classsel", "LBL_CHAR_GEN", GameStrings.Get(new GameStrRef(208, "Character Generation"))).ToUpperInvariant();
        if (_shell.Prompts is { } bar)
        {
            bar.Clickable = true;
            bar.PromptPressed += index =>
            {
                // Prompt indices come from the bar and are checked against the actions of the
                // latest SetPrompts call.
                if (index >= 0 && index < _promptActions.Count) _promptActions[index]();
            };
            bar.PromptHovered += index =>
            {
                // Hover is passed on only on the Step screen, since only the hosted step reacts to
                // it.
                if (Shown == PelbeniaCharGenScreen.Step) _step?.PromptHovered(index);
            };
        }
        // The delegate is kept so Free can unsubscribe the very same instance.
        _glyphsChanged = ApplyInputMode;
        _glyphs.Changed += _glyphsChanged;
    }

    public event Action<int>? ClassSelected;

    public event Action? ClassCancelled;

    public event Action? QuickChosen;

    public event Action? CustomChosen;

    public event Action? QuickOrCustomBack;

    public event Action? PanelBack;

    public event Action? PanelCancel;

    public event Action<int>? StepChosen;

    public PelbeniaCharGenScreen Shown { get; private set; }

    /// <summary>
    /// Naming lasts from OpenName until CloseName or HideAll clears the callback.
    /// </summary>
    public bool Naming => _nameDone != null;

    public bool Active => Shown != PelbeniaCharGenScreen.None;

    private string Text(string layout, string tag, string fallback)
    {
        GuiControl? label = _context.Gui.GameLayout(layout)?.Find(tag);
        string? text = label?.Text is { } t ? _context.Gui.Text(t) : null;
        // A missing layout, missing label or empty text all fall back to the given string.
        return text is { Length: > 0 } ? text : fallback;
    }
    private Control Content => _shell.Content;

    public void ShowClassSelection()
    {
        if (_classes is null)
        {
            _classes = UiClassSelectionScreen.Create();
            _classes.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            Content.AddChild(_classes);
            _classes.Build(_context, _session);
            _classes.Selected += index => ClassSelected?.Invoke(index);
        }
        Show(PelbeniaCharGenScreen.ClassSelection);
        SetHeader(Text("classsel", "LBL_INSTRUCTION", GameStrings.Get(new GameStrRef(32160, "Choose your class"))));
        string back = Text("classsel", "BTN_BACK", GameStrings.Get(GameWords.Cancel));
        // A highlighted class below zero, meaning none, is clamped to 0, so accepting always
        // selects a class.
        SetPrompts((new Prompt(_context.String(CommonStrRefs.Select), PadButton.South, null, InputContexts.PCGUI, "RETURN", null), () => ClassSelected?.Invoke(Math.Max(0, _session.HighlightedClass))), (new Prompt(back, PadButton.East, null, InputContexts.PCGUI, "ESC", null), () => ClassCancelled?.Invoke()));
        _classes.Open();
    }

    public void ShowMain()
    {
        if (_main is null)
        {
            _main = UiCharGenMainScreen.Create();
            _main.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            Content.AddChild(_main);
            _main.Build(_context, _session);
            _main.QuickChosen += () => QuickChosen?.Invoke();
            _main.CustomChosen += () => CustomChosen?.Invoke();
            _main.StepChosen += index => StepChosen?.Invoke(index);
        }
        Show(PelbeniaCharGenScreen.Main);
        if (_session.Character is { } character)
        {
            string gender = _context.String(character.Gender == 0 ? 646 : 647);
            SetHeader(CharGenText.GenderClass(gender, _context.ClassName(character.ClassId)));
        }
        string accept = _context.String(CommonStrRefs.Select);
        if (_session.Panel == CharGenPanel.QuickOrCustom)
        {
            SetPrompts((new Prompt(accept, PadButton.South, null, InputContexts.PCGUI, "RETURN", null), () => _main!.HandleNav(UiNavCommand.Accept)),
                (new Prompt(Text("qorcpnl", "BTN_BACK", GameStrings.Get(GameWords.Cancel)), PadButton.East, null, InputContexts.PCGUI, "ESC", null), () => QuickOrCustomBack?.Invoke()));
        }
        else
        {
            string panel = _session.Panel == CharGenPanel.Quick ? "quickpnl" : "custpnl";
            SetPrompts((new Prompt(accept, PadButton.South, null, InputContexts.PCGUI, "RETURN", null), () => _main!.PressCurrentStep()),
                (new Prompt(Text(panel, "BTN_BACK", GameStrings.Get(GameWords.Back)), PadButton.East, null, InputContexts.PCGUI, "ESC", null) { Disabled = _session.Progress.Step == 0 }, () => { if (_session.Progress.Step > 0) Click(PanelBack); }),
                (new Prompt(Text(panel, "BTN_CANCEL", GameStrings.Get(GameWords.Cancel)), PadButton.West, null, InputContexts.PCGUI, null, MouseInput.Right), () => Click(PanelCancel)));
        }
        _main.Open();
    }

    public void OpenPortrait(Action<bool> done)
    {
        if (_portrait is null)
        {
            _portrait = UiPortraitScreen.Create();
            _portrait.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            Content.AddChild(_portrait);
            _portrait.Build(_context, _session, _glyphs);
        }
        _portraitDone = done;
        Show(PelbeniaCharGenScreen.Portrait);
        SetHeader(Text("portcust", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(231, "Portrait"))));
        SetPrompts((new Prompt(Text("portcust", "BTN_ACCEPT", GameStrings.Get(GameWords.Ok)), PadButton.South, null, InputContexts.PCGUI, "RETURN", null), () => FinishPortrait(true, sound: true)),
            (new Prompt(Text("portcust", "BTN_BACK", GameStrings.Get(GameWords.Cancel)), PadButton.East, null, InputContexts.PCGUI, "ESC", null), () => FinishPortrait(false, sound: true)));
        _portrait.Open();
    }
    private void FinishPortrait(bool accepted, bool sound)
    {
        if (_portraitDone is not { } done) return;
        if (sound) GuiControlNode.PlaySound(0);
        // Cleared before invoking for the same reason as the name flow: the callback may open the
        // portrait again. The null check also makes a second press do nothing.
        _portraitDone = null;
        done(accepted);
    }

    /// <summary>
    /// Opens the name dialog: the field with the button box over it, or with the keyboard
    /// below it in keyboard mode. The keyboard mode follows the input device at each open.
    /// </summary>
    public void OpenName(Action<bool> done)
    {
        // The name dialog sits over the main screen, so that screen is shown first when another is
        // up.
        if (Shown != PelbeniaCharGenScreen.Main) ShowMain();
        _nameDone = done;
        if (_nameBox is null)
        {
            _nameBox = UiDialogBox.Create();
            _nameBox.Name = "NameBox";
            _nameBox.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _root.AddChild(_nameBox);
            _nameBox.Glyphs = _glyphs;
            _nameBox.ButtonPressed += (index, clicked) =>
            {
                if (index >= 0 && index < _nameActions.Count) _nameActions[index](clicked);
            };
            _nameBox.ButtonHovered += _ => GuiControlNode.PlaySound(1);

            // The content pane: the name field, with the on-screen keyboard below it when the
            // keyboard mode is chosen.
            _nameContent = new Control { Name = "NameContent", MouseFilter = Control.MouseFilterEnum.Pass };
            _nameField = new UiTextField { Name = "Name" };
            _keyboard = new UiOnScreenKeyboard { Name = "Keyboard", Visible = false, Glyphs = _glyphs };
            _keyboard.Use(c => NameEntry.Accepts(c, true, null), _context.Data.TextPage, true);
            _keyboard.KeyPressed += NameKeyboardKey;
            _nameContent.AddChild(_nameField);
            _nameContent.AddChild(_keyboard);
            _nameContent.Resized += LayNameContent;
        }
        // The field starts from the session's current name; an entry with no name shows empty.
        _nameField.Text = _session.Name?.Text ?? "";
        _nameField.Focused = true;
        // The keyboard mode follows the input device at each open, and reset starts the keyboard
        // fresh instead of keeping the previous layout's state.
        ShowNameBox(_glyphs.Mode == InputModeKind.Pad, reset: true);
        _nav.Reset();
    }
    /// <summary>
    /// Typing means the name dialog is up with the on-screen keyboard showing.
    /// </summary>
    public bool Typing => Naming && _keyboard?.Visible == true;

    /// <summary>
    /// Shows the name box dialog in the given mode — the field with the dialog buttons, or
    /// the field with the on-screen keyboard.
    /// </summary>
    private void ShowNameBox(bool keyboard, bool reset = false)
    {
        if (_nameBox is null || _keyboard is null) return;
        string title = Text("name", "SUB_TITLE_LBL", GameStrings.Get(new GameStrRef(234, "Name")));
        if (_session.Name is { } namer)
        {
            // Underscores are allowed in the name whichever layout the dialog opens in.
            namer.AllowUnderscore = true;
        }
        _nameActions.Clear();
        List<UiDialogBox.ButtonSpec> buttons = new();
        int cancel;
        void AddButton(string label, Prompt prompt, Action<bool> action)
        {
            buttons.Add(new UiDialogBox.ButtonSpec(label, prompt));
            _nameActions.Add(action);
        }

        if (keyboard)
        {
            // The keyboard is reset only on a fresh open or when it was hidden, so a rebuild that
            // keeps the keyboard showing, as on an input-device change, does not lose its
            // position.
            if (reset || _keyboard.Visible != true) _keyboard.Reset();
            _keyboard.Visible = true;
            string ok = GameStrings.Get(GameWords.Done);
            string random = GameStrings.Get(new GameStrRef(1559, "Random"));
            string back = GameStrings.Get(GameWords.Back);
            AddButton(ok, new Prompt(ok, PadButton.Start, null, InputContexts.PCGUI, null, null), c => NameButton(0, c));
            AddButton(random, new Prompt(random, PadButton.North, null, InputContexts.PCGUI, null, null), c => NameButton(1, c));
            AddButton(back, new Prompt(back, PadButton.East, null, InputContexts.PCGUI, "ESC", null), c => { if (c) GuiControlNode.PlaySound(0); ShowNameBox(keyboard: false); });
            // The cancel button sits at index 2 in both layouts; NameButton and the dialog's
            // cancel handling depend on Done, Random and Back keeping positions 0, 1 and 2.
            cancel = 2;
        }
        else
        {
            _keyboard.Visible = false;
            string ok = Text("name", "END_BTN", GameStrings.Get(GameWords.Ok));
            string random = Text("name", "BTN_RANDOM", GameStrings.Get(new GameStrRef(48579, 48760, "Random Name")));
            string cancelLabel = Text("name", "BTN_BACK", GameStrings.Get(GameWords.Cancel));
            AddButton(ok, new Prompt(ok, PadButton.South, null, InputContexts.PCGUI, "RETURN", null), c => NameButton(0, c));
            AddButton(random, new Prompt(random, PadButton.North, null, InputContexts.PCGUI, null, null), c => NameButton(1, c));
            AddButton(cancelLabel, new Prompt(cancelLabel, PadButton.East, null, InputContexts.PCGUI, "ESC", null), c => NameButton(2, c));
            cancel = 2;
            // The switch-to-keyboard button is added only for a gamepad and after cancel, so it
            // takes index 3 and leaves the fixed indices 0 to 2 unchanged.
            if (_glyphs.Mode == InputModeKind.Pad)
                AddButton(Strings.T("chargen.name.keyboard"), new Prompt(Strings.T("chargen.name.keyboard"), PadButton.West, null, InputContexts.PCGUI, null, null), c => { if (c) GuiControlNode.PlaySound(0); ShowNameBox(keyboard: true); });
        }

        // Records the device this box was built for, so ApplyInputMode rebuilds it only when the
        // device actually changes.
        _padNameBox = _glyphs.Mode == InputModeKind.Pad;
        _nameBox.FitContent = keyboard;
        // The keyboard layout is 840 wide and 70 plus the keyboard's own height for 840 tall. The
        // plain layout is 760 by 56, the field height alone.
        Vector2 size = keyboard ? new Vector2(KeyboardWidth, 70f + UiOnScreenKeyboard.HeightFor(KeyboardWidth)) : new Vector2(760f, FieldHeight);
        _nameBox.Open(title, "", null, buttons, cancel, _nameContent!, size, false, true);
        // The prompt bar is hidden behind the dialog; CloseName and HideAll show it again.
        ScreenHints(shown: false);
        LayNameContent();
    }

    /// <summary>
    /// Lays the name field and the keyboard into the dialog's content pane: the field across
    /// the pane, narrowed and centred while the keyboard shows, and the keyboard below it.
    /// </summary>
    private void LayNameContent()
    {
        if (_nameContent is null || _nameField is null || _keyboard is null) return;
        Vector2 pane = _nameContent.Size;
        // While the keyboard shows, the field is capped at 580 and centred. For example, a pane
        // 840 wide gives a field 580 wide at x = round((840 - 580) / 2) = 130.
        float keyboardWidth = _keyboard.Visible ? MathF.Min(580f, pane.X) : pane.X;
        _nameField.Position = new Vector2(MathF.Round((pane.X - keyboardWidth) / 2f), 0f);
        _nameField.Size = new Vector2(keyboardWidth, FieldHeight);
        _keyboard.Position = new Vector2(0f, FieldHeight + FieldGap);
        // Clamped to at least 1 so a pane shorter than the field and gap never gives the keyboard
        // a zero or negative height.
        _keyboard.Size = new Vector2(pane.X, MathF.Max(1f, pane.Y - FieldHeight - FieldGap));
    }

    private void NameKeyboardKey(OnScreenKey key)
    {
        switch (key.Kind)
        {
            case OnScreenKeyKind.Character: _session.Name?.Type(key.Character); break;
            case OnScreenKeyKind.Space: _session.Name?.Type(' '); break;
            case OnScreenKeyKind.Delete: _session.Name?.Erase(); break;
        }
        if (_nameField is not null) _nameField.Text = _session.Name?.Text ?? "";
    }

    /// <summary>
    /// Reacts to a pressed button of the name box by its index — the confirm, random, and
    /// cancel buttons in either box layout at their fixed positions.
    /// </summary>
    private void NameButton(int index, bool clicked)
    {
        // Random plays the sound on any press, but confirm and cancel only on a click. Key and pad
        // presses of those two get their feedback elsewhere.
        if (clicked || index == 1) GuiControlNode.PlaySound(0);
        switch (index)
        {
            case 0: // okay
                // A non-null result is a rejection message. The dialog stays open with the name
                // unchanged so the player can correct it.
                if (_session.AcceptName() is { } abort)
                    _context.Tell(abort);
                else
                    CloseName(true);
                break;
            case 1: // randomize
                _session.Name?.Generate();
                if (_nameField is not null) _nameField.Text = _session.Name?.Text ?? "";
                break;
            default:
                _session.CancelName();
                CloseName(false);
                break;
        }
    }

    /// <summary>
    /// Closes the name dialog, showing the hint bar behind it again, and completes the
    /// accepted or cancelled flow.
    /// </summary>
    private void CloseName(bool accepted)
    {
        if (_nameBox is not null) _nameBox.Visible = false;
        ScreenHints(shown: true);
        // The callback is cleared before it runs, so a callback that opens the name dialog again
        // keeps its new callback and Naming reads false during the call.
        Action<bool>? done = _nameDone;
        _nameDone = null;
        done?.Invoke(accepted);
    }

    /// <summary>
    /// Hides every screen, dropping a pending name or portrait flow.
    /// </summary>
    public void HideAll()
    {
        if (_nameBox is not null) _nameBox.Visible = false;
        ScreenHints(shown: true);
        _nameDone = null;
        _portraitDone = null;
        Show(PelbeniaCharGenScreen.None);
    }

    /// <summary>
    /// Shows or hides the shared prompt bar behind the name box. Clears its alpha rather than
    /// hiding it, so the layout keeps the bar's height.
    /// </summary>
    private void ScreenHints(bool shown)
    {
        if (_shell.Prompts is { } bar) bar.Modulate = new Color(1f, 1f, 1f, shown ? 1f : 0f);
    }

    private void Show(PelbeniaCharGenScreen screen)
    {
        Shown = screen;
        _root.Visible = screen != PelbeniaCharGenScreen.None;
        if (_classes is not null) _classes.Visible = screen == PelbeniaCharGenScreen.ClassSelection;
        if (_main is not null) _main.Visible = screen == PelbeniaCharGenScreen.Main;
        if (_portrait is not null) _portrait.Visible = screen == PelbeniaCharGenScreen.Portrait;
        // Leaving the Step screen closes an open step, so a hosted step never stays open behind
        // another screen.
        if (_step is not null && screen != PelbeniaCharGenScreen.Step && _step.IsOpen) _step.Close();
        // Clears any held direction or repeat, so navigation held on one screen does not carry
        // into the next.
        _nav.Reset();
        ApplyInputMode();
    }

    private void SetHeader(string title)
    {
        if (_shell.Header is { } header) header.Title = title;
    }

    private void SetPrompts(params (Prompt Prompt, Action Action)[] prompts)
    {
        // The prompt and action lists are cleared and refilled together, so a prompt's index
        // always matches its action.
        _promptActions.Clear();
        _prompts.Clear();
        foreach ((Prompt prompt, Action action) in prompts)
        {
            _prompts.Add(prompt);
            _promptActions.Add(action);
        }
        _shell.Prompts?.SetPrompts(_prompts);
    }

    private static void Click(Action? action)
    {
        GuiControlNode.PlaySound(0);
        action?.Invoke();
    }

    /// <summary>
    /// Tracks the active input device: the prompt glyphs (through the prompt bars each screen
    /// shows), the focus rings of the class cards and main-screen buttons, and a reopened name
    /// box swapping between the button box and the on-screen keyboard.
    /// </summary>
    private void ApplyInputMode()
    {
        bool pad = _glyphs.Mode == InputModeKind.Pad;
        _classes?.SetPadMode(pad);
        _main?.SetPadMode(pad);
        // Rebuilds only an open name box whose device changed. It keeps the keyboard only if the
        // new device is a pad and the keyboard was already showing, so switching to mouse or keys
        // always falls back to the button box.
        if (Naming && _nameBox is { Visible: true } && pad != _padNameBox)
            ShowNameBox(pad && Typing);
    }

    /// <summary>
    /// Advances the pad-navigation repeat and forwards the resulting command to whichever
    /// screen is shown; a held scroll on the step screen keeps the content moving.
    /// </summary>
    public void Update(float delta)
    {
        // The class and portrait screens update even when nothing is shown, so their animations
        // keep running between screens.
        _classes?.Update(delta);
        _portrait?.Update(delta);
        if (!Active) return;
        UiNavCommand command = _nav.Tick(delta);
        if (command != UiNavCommand.None) Dispatch(command);
        if (Shown == PelbeniaCharGenScreen.Step && _nav.Scroll != 0f)
            _step?.Scroll(_nav.Scroll * delta * 900f);
    }

    /// <summary>
    /// Routes input to whichever screen is shown: pad buttons and sticks through the
    /// navigation, keys to the name dialog while it is up, otherwise to the shown screen.
    /// </summary>
    public bool HandleInput(InputEvent e)
    {
        if (!Active) return false;
        if (e is InputEventJoypadButton or InputEventJoypadMotion)
        {
            UiNavCommand command = _nav.Feed(e);
            if (command != UiNavCommand.None) Dispatch(command);
            // While active, every pad event is consumed, even one that yields no command, so pad
            // input never reaches the game behind the screens.
            return true;
        }
        if (e is not InputEventKey key || !key.Pressed) return false;
        // The name dialog takes all keys before the screen under it, including Escape.
        if (Naming) return NameKey(key);
        if (Shown == PelbeniaCharGenScreen.Step) return _step!.HandleKey(key);
        // Only the first press of Escape counts, so holding it does not back out through several
        // screens.
        if (key.Keycode == Key.Escape && !key.Echo) { Dispatch(UiNavCommand.Back); return true; }
        return Shown switch
        {
            PelbeniaCharGenScreen.ClassSelection => _classes!.HandleKey(key),
            PelbeniaCharGenScreen.Main => _main!.HandleKey(key),
            PelbeniaCharGenScreen.Portrait => key.Keycode is Key.Enter or Key.KpEnter
                ? (key.Echo ? _portrait!.HandleKey(key) : Dispatched(UiNavCommand.Accept))
                : _portrait!.HandleKey(key),
            _ => false
        };
    }
    private bool Dispatched(UiNavCommand command)
    {
        Dispatch(command);
        return true;
    }

    /// <summary>
    /// Editing the name by key: Enter commits, Escape backs out, Delete / Backspace erases,
    /// and any printable character types in; a held key keeps its own autorepeat.
    /// </summary>
    private bool NameKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            // Only the first press of Enter or Escape acts. A repeat falls through to the default
            // branch and, having no printable code, types nothing.
            case Key.Enter or Key.KpEnter when !key.Echo:
                NameButton(0, false);
                return true;
            case Key.Escape when !key.Echo:
                if (Typing) ShowNameBox(keyboard: false); else NameButton(2, false);
                return true;
            case Key.Backspace or Key.Delete:
                _session.Name?.Erase();
                break;
            default:
                // Codes below 32 are control characters and are not typed. Every key still
                // refreshes the field and is consumed.
                if (key.Unicode >= 32) _session.Name?.Type((int)key.Unicode);
                break;
        }
        if (_nameField is not null) _nameField.Text = _session.Name?.Text ?? "";
        return true;
    }

    private void Dispatch(UiNavCommand command)
    {
        if (Naming)
        {
            if (Typing)
            {
                // The keyboard gets each command first except Back. Anything it does not handle,
                // and Back, goes to the dialog's buttons.
                if (command == UiNavCommand.Back || !_keyboard.Nav(command)) _nameBox?.Nav(command);
            }
            else
            {
                _nameBox?.Nav(command);
            }
            return;
        }
        switch (Shown)
        {
            case PelbeniaCharGenScreen.ClassSelection:
                // Back on class selection cancels it rather than being passed to the cards.
                if (command == UiNavCommand.Back) { ClassCancelled?.Invoke(); break; }
                _classes!.HandleNav(command);
                break;
            case PelbeniaCharGenScreen.Main:
                // Back leaves Quick/Custom with no panel open, and otherwise steps back within the
                // panel.
                if (command == UiNavCommand.Back)
                {
                    if (_session.Panel == CharGenPanel.QuickOrCustom) QuickOrCustomBack?.Invoke();
                    else PanelBack?.Invoke();
                }
                else if (command == UiNavCommand.Secondary && _session.Panel != CharGenPanel.QuickOrCustom)
                {
                    PanelCancel?.Invoke();
                }
                else _main!.HandleNav(command);
                break;
            case PelbeniaCharGenScreen.Portrait:
                // Accept and Back finish the portrait here, matching the prompt bar, rather than
                // going to the portrait screen.
                if (command == UiNavCommand.Accept) FinishPortrait(true, sound: true);
                else if (command == UiNavCommand.Back) FinishPortrait(false, sound: true);
                else _portrait!.HandleNav(command);
                break;
            case PelbeniaCharGenScreen.Step:
                _step!.HandleNav(command);
                break;
        }
    }


    /// <summary>
    /// The shown step screen; null off the Step screen.
    /// </summary>
    public UiStepScreen? StepScreen => Shown == PelbeniaCharGenScreen.Step && _step is { IsOpen: true } ? _step : null;

    /// <summary>
    /// Whether this build hosts the step screens in the menu chrome.
    /// </summary>
    public static bool HostsStepScreens => PelbeniaUi.Uses(UiScreen.CharGenSteps);

    /// <summary>
    /// Opens a creation step in the menu chrome, hosted in the content well. `done` runs when
    /// the step completes, with whether it was accepted.
    /// </summary>
    public void OpenStep(StepScreenState state, Action<bool> done)
    {
        if (_step is null)
        {
            _step = UiStepScreen.Create(new StepHost(this));
            _step.Name = "Step";
            _step.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            Content.AddChild(_step);
        }
        Show(PelbeniaCharGenScreen.Step);
        _step.Open(state, accepted =>
        {
            // Hides the chrome only if the step is still the shown screen, then runs done. Done
            // may open another screen, which is then shown normally.
            if (Shown == PelbeniaCharGenScreen.Step) Show(PelbeniaCharGenScreen.None);
            done(accepted);
        });
    }

    /// <summary>
    /// Stops following the glyph changes, frees the name content if it has no parent, queues
    /// the root for freeing, and disposes the prompt glyphs.
    /// </summary>
    public void Free()
    {
        _glyphs.Changed -= _glyphsChanged;
        // A parented name pane is freed with the root. Only a detached pane must be freed here,
        // and the validity check keeps it from being freed twice.
        if (_nameContent is not null && GodotObject.IsInstanceValid(_nameContent) && _nameContent.GetParent() is null)
            _nameContent.Free();
        // QueueFree defers freeing to the end of the frame, so nodes still in use during this
        // frame stay valid.
        if (GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _glyphs.Dispose();
    }

    /// <summary>
    /// The hosting of the step screens: the chrome's header, prompt bar, and the context's
    /// data and popups.
    /// </summary>
    private sealed class StepHost : IUiStepHost
    {
        private readonly PelbeniaCharGen _owner;
        public StepHost(PelbeniaCharGen owner) => _owner = owner;

        public GameData Data => _owner._context.Data;
        public GuiResources Gui => _owner._context.Gui;
        public PromptGlyphs Glyphs => _owner._glyphs;
        public ConfirmDialog Confirm => _owner._context.Confirm;
        public SkillInfoPopup SkillInfo => _owner._context.SkillInfo;
        public IStepTutorials Tutorials => _owner._context.Tutorials;

        /// <summary>
        /// Nothing floats over the content well.
        /// </summary>
        public Control? ContentObstacle => null;
        public void SetHeader(string title) => _owner.SetHeader(title);
        public void SetPrompts(IReadOnlyList<Prompt> prompts)
        {
            (Prompt Prompt, Action Action)[] bound = new (Prompt, Action)[prompts.Count];
            for (int i = 0; i < prompts.Count; i++)
            {
                int index = i;
                // The step is looked up when pressed, so a press after the step is gone does
                // nothing.
                bound[i] = (prompts[i], () => _owner._step?.PromptPressed(index));
            }
            _owner.SetPrompts(bound);
        }
    }

    /// <summary>
    /// Types text into the active name entry, erasing it first when asked; returns whether a
    /// name entry was active.
    /// </summary>
    public bool TypeName(string text, bool clear)
    {
        if (!Naming || _session.Name is not { } entry) return false;
        // Erases one character at a time until Erase reports nothing left.
        while (clear && entry.Erase()) { }
        foreach (char c in text) entry.Type(c);
        if (_nameField is not null) _nameField.Text = entry.Text;
        return true;
    }

    /// <summary>
    /// A picture of the chrome state for inspection: the screen, the input mode, the tab and
    /// header, the prompt bar with its disabled flags, and the shown screen's detail beneath.
    /// </summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        // While naming, the screen reads Name whatever screen lies beneath the dialog.
        sb.Append("screen=").Append(Naming ? "Name" : Shown.ToString()).Append(" input=").Append(_glyphs.Mode)
            .Append(" tab=\"").Append(_shell.TabName?.Text).Append('"')
            .Append(" header=\"").Append(_shell.Header?.Title).Append('"')
            .Append(" prompts=").Append(string.Join(",", _prompts.Select(p =>
                p.Disabled ? p.Label + "(disabled)" : p.Label)));
        switch (Shown)
        {
            case PelbeniaCharGenScreen.ClassSelection: sb.Append('\n').Append(_classes!.Describe()); break;
            case PelbeniaCharGenScreen.Main: sb.Append('\n').Append(_main!.Describe()); break;
            case PelbeniaCharGenScreen.Portrait: sb.Append('\n').Append(_portrait!.Describe()); break;
            case PelbeniaCharGenScreen.Step: sb.Append('\n').Append(_step!.Describe()); break;
        }
        if (Naming) sb.Append('\n').Append("name: text=\"").Append(_session.Name?.Text).Append("\" ")
            .Append(_nameBox?.Describe()).Append('\n').Append(_keyboard?.Describe() ?? "keyboard: shown=0");
        return sb.ToString();
    }
}
