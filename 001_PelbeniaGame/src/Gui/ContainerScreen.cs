/*
 * Runs the containers window for one ContainerSession at a time. Open creates the session, pauses
 * the world and registers with ModalPrompts and OpenPrompts. It then shows either the original
 * GuiView or the Pelbenia dialog, which EnsurePelbenia builds once. Keys, pad input (through UiNav
 * for the Pelbenia face, through OriginalPadInput calling back into IOriginalPadHost for the
 * original one), dialog buttons and Automate text all end in Ok, Switch, Close or a row choice on
 * the session. The session's RowsChanged drives ShowMode, which redraws whichever face is up, and
 * Hide is the one teardown path; Initialize must run before Open.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The containers window over one <see cref="ContainerSession"/>, shown either as the
/// original GUI view or as the Pelbenia dialog. Either face closes when a conversation starts,
/// when the container's windows are closed, and on Escape.</summary>
public partial class ContainerScreen : Node, IModalPrompt, IModalPadPrompt, IOriginalPadHost
{
    /// <summary>
    /// Fixed pixel height of each row in the original face's list box.
    /// </summary>
    const int RowHeight = 56;
    /// <summary>
    /// Layout numbers for the Pelbenia dialog: content width, the cap on rows shown at once, the
    /// height of the mode switch strip with the gap under it, and the fewest rows of height the
    /// dialog keeps.
    /// </summary>
    const float PelbeniaContentWidth = 510f;
    const int PelbeniaRowsInView = 4;
    const float PelbeniaSwitchHeight = 50f;
    const float PelbeniaSwitchGap = 18f;
    const int PelbeniaMinRows = 2;
    /// <summary>
    /// Button ids for OnPelbeniaButton and PressButton. The dialog's own button 0 maps to OkButton
    /// and any other index to CloseButton, so SwitchButton only comes from Tab, the pad's Secondary
    /// or tabs, the mode switch, or automation.
    /// </summary>
    const int OkButton = 0;
    const int SwitchButton = 1;
    const int CloseButton = 2;

    static readonly Color SelectedText = new Color( 0.98f, 1f, 0f, 1f );

    GameWorld _world;
    GuiResources _gui;
    CanvasLayer _layer;
    GuiView _view;
    GuiListBox _items;
    ContainerSession _session;
    /// <summary>
    /// Mouse position taken when the original face opens, so Hide can put the pointer back; it
    /// stays null for the Pelbenia face.
    /// </summary>
    Vector2? _savedPointer;
    UiRoot _pelbeniaRoot;
    UiDialogBox _box;
    UiItemList _list;
    Control _content;
    UiViewSwitch _modes;
    Control _listPane;
    PromptGlyphs _glyphs;
    /// <summary>
    /// Chosen afresh on every Open; it decides which face every later call draws to and reads input
    /// for.
    /// </summary>
    bool _pelbeniaShown;
    /// <summary>
    /// The mode and visible row count the dialog was last opened with; Open resets them to null and
    /// -1 so the first ShowPelbeniaMode always reopens the box.
    /// </summary>
    ContainerMode? _shownMode;
    int _shownRowsInView = -1;
    Control _emptyArea;
    UiText _emptyText;
    /// <summary>
    /// Set when keyboard arrows move the Pelbenia focus, so the focus ring and glyphs show even
    /// outside pad mode; cleared on each mode change.
    /// </summary>
    bool _keysFocus;
    /// <summary>
    /// The Pelbenia row the focus ring sits on while rows can't be chosen; -1 means none.
    /// </summary>
    int _focusRow = -1;
    readonly UiNav _nav = new UiNav();
    /// <summary>
    /// Reused buffer for the Pelbenia list rows, cleared and refilled by ShowPelbeniaRows.
    /// </summary>
    readonly List<UiItemRowData> _rowData = new List<UiItemRowData>();
    readonly OriginalPadInput _originalPad = new OriginalPadInput();

    public bool IsOpen
    {
        // Open exactly while a session exists; Hide clears it first thing.
        get { return _session != null; }
    }

    public ContainerSession Session
    {
        get { return _session; }
    }

    /// <summary>The Pelbenia dialog while it is the face on screen.</summary>
    internal UiDialogBox PelbeniaBox
    {
        // Null both while closed and while the original face is the one on screen.
        get { return _pelbeniaShown ? _box : null; }
    }

    /// <summary>"Shift is held" — set by whoever drives the screen (automation), read by
    /// both the keyboard path and the row double-click.</summary>
    public bool ShiftHeld { get; set; }

    /// <summary>Switch the session's mode as soon as the screen opens. Set before the
    /// dialog opens and cleared there.</summary>
    public bool GiveOnOpen { get; set; }

    /// <summary>Raised whenever the screen closes, so whatever was waiting on it can
    /// carry on.</summary>
    public event Action Closed;

    /// <summary>
    /// Unhooks the world events, drops both prompt registrations, frees the nodes this screen made
    /// and disposes the glyphs. The registry calls run whether or not a session is open.
    /// </summary>
    public override void _ExitTree()
    {
        if (_world != null)
        {
            _world.ConversationStarted -= OnConversationStarted;
            _world.ContainerWindowsClosed -= OnWindowsClosed;
        }

        OpenPrompts.Closed( this );
        ModalPrompts.Closed( this );
        _view?.QueueFree();

        if ( _pelbeniaRoot != null && GodotObject.IsInstanceValid( _pelbeniaRoot ) )
        {
            _pelbeniaRoot.QueueFree();
        }

        // Content that sits in the dialog goes with it; loose content is freed here.
        if ( _content != null && GodotObject.IsInstanceValid( _content ) && _content.GetParent() == null )
        {
            _content.QueueFree();
        }

        // Cleared so that a later EnsurePelbenia would rebuild instead of reusing freed nodes.
        _pelbeniaRoot = null;
        _box = null;
        _content = null;
        _modes = null;
        _list = null;
        _listPane = null;
        _emptyArea = null;
        _emptyText = null;

        if ( _glyphs != null )
        {
            // Unsubscribed before Dispose so the disposed glyphs can no longer reach ShowFocus.
            _glyphs.Changed -= ShowFocus;
            _glyphs.Dispose();
            _glyphs = null;
        }
    }

    /// <summary>
    /// Loads the layout, hides it, wires the list rows and the three buttons, then subscribes to
    /// the world. If neither layout exists it returns before subscribing, and every later Open does
    /// nothing because _view stays null.
    /// </summary>
    public void Initialize( GameWorld world, GuiResources gui, CanvasLayer ui )
    {
        _world = world;
        _gui = gui;
        _layer = ui;
        // The full layout, or the _p one when the full one is missing.
        _view = GuiView.Create( gui, "container" ) ?? GuiView.Create( gui, "container_p" );
        if ( _view == null )
        {
            return;
        }

        _view.Visible = false;
        ui.AddChild( _view );

        _items = _view.Find( "LB_ITEMS" ) as GuiListBox;
        if ( _items != null )
        {
            // Every row is an item button.
            _items.RowFactory = () => new ItemButtonRow();
            _items.FixedRowHeight = RowHeight;
            // Each row set up here ignores hover and clicks without sound.
            _items.RowSetup = row =>
            {
                row.IgnoresHover = true;
                row.ClickSilent = true;
                // Rows take clicks only while the session lets them be chosen.
                row.Clickable = _session?.RowsEnabled ?? false;
            };
            // BindRow fills each row node from its GuiRow.
            _items.RowBound = BindRow;
            _items.RowClicked += RowClicked;
            _items.RowDoubleClicked += RowDoubleClicked;
        }

        // The buttons never take focus themselves; they're mouse and pad targets.
        foreach (string tag in new[] { "BTN_OK", "BTN_GIVEITEMS", "BTN_CANCEL" })
        {
            GuiControlNode button = _view.Find( tag );
            if ( button != null )
            {
                button.Focusable = false;
            }
        }

        GuiControlNode ok = _view.Find( "BTN_OK" );
        if ( ok != null )
        {
            // fromButton is true, so Ok and Give don't play the select sound themselves.
            ok.Clicked += _ => Ok( true );
        }

        GuiControlNode give = _view.Find( "BTN_GIVEITEMS" );
        if ( give != null )
        {
            give.Clicked += _ => Switch();
        }

        GuiControlNode cancel = _view.Find( "BTN_CANCEL" );
        if ( cancel != null )
        {
            cancel.Clicked += _ => Close();
        }

        // Either event ends the screen through Hide without closing the session.
        world.ConversationStarted += OnConversationStarted;
        world.ContainerWindowsClosed += OnWindowsClosed;
    }

    /// <summary>Open the containers window for <paramref name="container"/>.</summary>
    public void Open( PlaceableObject container )
    {
        // Does nothing when there is no layout, a session is already open, or a conversation is
        // still running.
        if ( _view == null || _session != null || ( _world.Conversation != null && !_world.Conversation.Ended ) )
        {
            return;
        }

        _session = new ContainerSession( _world, container );
        // Every change the session reports redraws the face through ShowMode.
        _session.RowsChanged += ShowMode;
        // The world underneath the containers window stands still.
        _world.Pause( PauseSource.Container );

        // The Pelbenia face stands up when it can and takes the place of the original view.
        _pelbeniaShown = PelbeniaUi.Uses( UiScreen.Container ) && EnsurePelbenia() != null;
        // Forces ShowPelbeniaMode to open the box even if mode and row count match the last
        // opening.
        _shownMode = null;
        _shownRowsInView = -1;
        if ( _pelbeniaShown )
        {
            _view.Visible = false;
            _pelbeniaRoot.Visible = true;
            if ( _pelbeniaRoot.GetParent() != null )
            {
                // Moving to index -1 makes the root the last child of its parent, so it draws over
                // its siblings.
                _pelbeniaRoot.GetParent().MoveChild( _pelbeniaRoot, -1 );
            }
            // Clears any navigation state left from an earlier opening.
            _nav.Reset();
        }
        else
        {
            _view.Visible = true;
            _originalPad.Reset();
        }
        ModalPrompts.Opened( this );
        ShowMode();
        if ( !_pelbeniaShown )
        {
            // The original face's pad hints are refreshed once the labels are in place.
            OriginalPadHints.For( _view ).Update( this );
        }

        // The prompt's caption is the title followed by the container's tag.
        OpenPrompts.Opened( this, "container", _gui.String( _session.TitleStrRef ) + " (" + container.Tag + ")", "dismiss container [cancel|ok]", DismissPrompt );

        if ( !_pelbeniaShown )
        {
            // The warp to the centre of BTN_OK is deferred until after this call returns; the
            // check inside skips it if the screen has closed or changed face by then.
            _savedPointer = GetViewport().GetMousePosition();
            Callable.From(() =>
            {
                if ( _session != null && !_pelbeniaShown )
                {
                    GuiControlNode ok = _view.Find( "BTN_OK" );
                    if ( ok != null )
                    {
                        // The button's canvas transform applied to half its size gives its centre
                        // in canvas coordinates.
                        GuiPointer.Warp( GetViewport(), ok.GetGlobalTransformWithCanvas() * ( ok.Size / 2f ) );
                    }
                }
            }).CallDeferred();
        }

        // Used once: cleared before the switch so it doesn't carry to the next opening.
        if ( GiveOnOpen )
        {
            GiveOnOpen = false;
            _session.Switch();
        }
    }

    /// <summary>
    /// Maps the prompt argument to an Automate action. Null, empty, "cancel" and "no" mean cancel;
    /// "ok" and "yes" mean ok; anything else throws FormatException. It returns null on success and
    /// "not open" when no session is open.
    /// </summary>
    string DismissPrompt( string arg )
    {
        string action = arg?.ToLowerInvariant() switch
        {
            null or "" or "cancel" or "no" => "cancel",
            "ok" or "yes" => "ok",
            _ => throw new FormatException( "dismiss container: cancel (Close) or ok (Get Items), got '" + arg + "'" ),
        };
        return !Automate( action ) ? "not open" : null;
    }

    /// <summary>Escape and the automation both Cancel; a button does this through Clicked.</summary>
    public void Close()
    {
        Hide( close: true, getItems: false );
    }

    /// <summary>
    /// Teardown for every way the screen ends. close says whether session.Close runs, with getItems
    /// passed on. _session is cleared first, so a second call, or a handler reached during
    /// teardown, sees the screen closed and returns.
    /// </summary>
    void Hide( bool close, bool getItems )
    {
        ContainerSession session = _session;
        if ( session == null )
        {
            return;
        }

        _session = null;
        // Unhooked so nothing this session raises from now on reaches ShowMode.
        session.RowsChanged -= ShowMode;
        if ( _view != null )
        {
            _view.Visible = false;
        }

        if ( _pelbeniaShown )
        {
            _pelbeniaShown = false;
            if ( _pelbeniaRoot != null )
            {
                _pelbeniaRoot.Visible = false;
            }
            _nav.Reset();
        }
        ModalPrompts.Closed( this );
        _originalPad.Reset();
        OpenPrompts.Closed( this );
        _world.Unpause( PauseSource.Container );
        // Only the original face saved a pointer, so only it warps back.
        if ( _savedPointer != null )
        {
            GuiPointer.Warp( GetViewport(), _savedPointer.Value );
        }
        _savedPointer = null;
        // The automation's Shift lasts at most one opening.
        ShiftHeld = false;

        // Conversation and window-close paths pass false and leave the session itself unclosed.
        if ( close )
        {
            session.Close( getItems );
        }

        // Raised on every path that got past the null check, so waiters resume however the screen
        // ended.
        Closed?.Invoke();
    }

    void OnConversationStarted( Core.World.Conversation conversation )
    {
        // A starting conversation takes the screen away.
        Hide( close: false, getItems: false );
    }

    /// <summary>
    /// Only a close for this session's own container hides the screen; others are ignored.
    /// </summary>
    void OnWindowsClosed( PlaceableObject container )
    {
        if ( _session?.Container == container )
        {
            Hide( close: false, getItems: false );
        }
    }

    /// <summary>The session and the original face's pad count real seconds, whatever the
    /// engine's time scale.</summary>
    public override void _Process( double delta )
    {
        // Dividing by TimeScale turns scaled delta back into real seconds: at 0.5 a 0.016 delta
        // becomes 0.032. The 0.000001 floor keeps a zero time scale from dividing by zero.
        _session?.Update( (float)( delta / Math.Max( Engine.TimeScale, 0.000001 ) ) );
        if ( _pelbeniaShown )
        {
            // Polled each frame; any command it yields goes through Nav like a fed pad command.
            UiNavCommand nav = _nav.Tick( delta );
            if ( nav != UiNavCommand.None )
            {
                Nav( nav );
            }
        }
        // OriginalShown also needs the view visible, so the original pad stops ticking once the
        // view is hidden.
        if ( OriginalShown )
        {
            _originalPad.Tick( delta / Math.Max( Engine.TimeScale, 0.000001 ), this );
        }
    }

    public override void _UnhandledInput( InputEvent @event )
    {
        // Only key presses reach the screen, and only while a session is open.
        ContainerSession session = _session;
        if ( session == null || @event is not InputEventKey key || !key.Pressed )
        {
            return;
        }

        // Held keys repeat only for the Pelbenia face's arrows.
        if ( key.Echo && !( _pelbeniaShown && key.Keycode is Key.Left or Key.Up or Key.Right or Key.Down ) )
        {
            return;
        }

        // Escape plays the button's sound as the dialog closes.
        switch ( key.Keycode )
        {
            // Escape closes with getItems false, whatever the mode.
            case Key.Escape:
                GuiControlNode.PlaySound( GuiSound.Select );
                Close();
                break;

            case Key.Tab:
                // On the original face Tab returns early, leaving the event unhandled for other
                // nodes.
                if ( !_pelbeniaShown )
                {
                    return;
                }
                OnPelbeniaButton( SwitchButton, false );
                break;

            case Key.Enter:
            case Key.KpEnter:
                // Ok(false) plays its own select sound.
                Ok( false );
                break;

            case Key.Up:
            case Key.Down:
                int step = key.Keycode == Key.Up ? -1 : 1;
                // The Pelbenia face moves the focus; the original face steps the session's
                // selection and scrolls the list box to it.
                if ( _pelbeniaShown )
                {
                    _keysFocus = true;
                    MoveFocus( step );
                }
                else if ( session.Step( step ) )
                {
                    _items?.EnsureVisible( session.Selected );
                    Selected();
                }
                break;

            case Key.Left:
            case Key.Right:
                // Paging is a Pelbenia-only action; on the original face the arrow passes through
                // unhandled.
                if ( !_pelbeniaShown )
                {
                    return;
                }
                _keysFocus = true;
                TurnPage( key.Keycode == Key.Left ? -1 : 1 );
                break;

            default:
                // Other keys return before being marked handled.
                return;
        }

        // Reached only by the handled cases, so no other node sees those keys.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The OK action: in Give mode the screen closes and gets the items, otherwise
    /// it gives.</summary>
    void Ok( bool fromButton )
    {
        // In Give mode OK ends the screen with getItems true; in any other mode it gives. Button
        // presses skip the sound here because the callers that pass true handle sound themselves.
        ContainerSession session = _session;
        if ( session == null )
        {
            return;
        }

        if ( session.Mode == ContainerMode.Give )
        {
            if ( !fromButton )
            {
                GuiControlNode.PlaySound( GuiSound.Select );
            }
            Hide( close: true, getItems: true );
        }
        else
        {
            Give( playSound: !fromButton );
        }
    }

    void Switch()
    {
        // Mode changes come back through the session's RowsChanged, if it raises one.
        _session?.Switch();
    }

    /// <summary>Gives through the session, passing on whether Shift is held.</summary>
    void Give( bool playSound )
    {
        ContainerSession session = _session;
        if ( session == null )
        {
            return;
        }

        // Either the automation flag or the physical Shift key counts; the sound plays only when
        // the session reports a give.
        bool gave = session.Give( ShiftHeld || Input.IsKeyPressed( Key.Shift ) );
        if ( gave && playSound )
        {
            GuiControlNode.PlaySound( GuiSound.Select );
        }
    }

    /// <summary>
    /// Shared by both faces' lists, FocusRow and automation. Rows redraw only when the session
    /// accepts the selection.
    /// </summary>
    public void RowClicked( int index )
    {
        ContainerSession session = _session;
        if ( session != null && session.Select( index ) )
        {
            Selected();
        }
    }

    public void RowDoubleClicked( int index )
    {
        ContainerSession session = _session;
        // Ignores double clicks while rows are disabled or the index is outside the session's
        // rows.
        if ( session == null || !session.RowsEnabled || index < 0 || index >= session.Rows.Count )
        {
            return;
        }

        RowClicked( index );
        Give( playSound: true );
    }

    void Selected()
    {
        // Redraws with keepScroll true so choosing a row doesn't move the list.
        GuiControlNode.PlaySound( GuiSound.Sample2 );
        ShowRows( true );
    }

    /// <summary>The session's mode changed (Switch, or it opened): the message and the button
    /// labels follow the mode, and the rows are shown again.</summary>
    void ShowMode()
    {
        // Does nothing when closed or without a layout. The Pelbenia face has its own path;
        // otherwise the message, OK label and switch label follow the mode.
        ContainerSession session = _session;
        if ( session == null || _view == null )
        {
            return;
        }

        if ( _pelbeniaShown )
        {
            ShowPelbeniaMode( session );
            return;
        }

        GuiControlNode message = _view.Find( "LBL_MESSAGE" );
        if ( message != null )
        {
            message.Text = _gui.String( session.TitleStrRef );
        }

        GuiControlNode ok = _view.Find( "BTN_OK" );
        if ( ok != null )
        {
            ok.Text = _gui.String( ContainerRules.OkStrRef( session.Mode ) );
        }

        GuiControlNode switchButton = _view.Find( "BTN_GIVEITEMS" );
        if ( switchButton != null )
        {
            switchButton.Text = ContainerRules.SwitchText( session.Mode, _gui.String );
        }

        // Scroll is kept only in Take mode with a selection past the first row; the selected row
        // is then scrolled into view.
        ShowRows( keepScroll: session.Mode == ContainerMode.Take && session.Selected > 0 );
        if ( session.Selected >= 0 )
        {
            _items?.EnsureVisible( session.Selected );
        }
    }

    /// <summary>
    /// Redraws the rows of whichever face is up; the original face needs its list box.
    /// </summary>
    void ShowRows( bool keepScroll )
    {
        ContainerSession session = _session;
        if ( session == null )
        {
            return;
        }

        if ( _pelbeniaShown )
        {
            ShowPelbeniaRows( session );
            return;
        }
        if ( _items == null )
        {
            return;
        }

        // One row per item: its name, its icon, and whether it is the session's choice.
        var rows = new List<GuiRow>( session.Rows.Count );
        for ( int i = 0; i < session.Rows.Count; i++ )
        {
            ItemObject item = session.Rows[i];
            rows.Add( new GuiRow(
                _world.DisplayText( ContainerRules.RowName( item ) ),
                _gui.Texture( ItemRules.Icon( _world, item ) ?? "" ),
                Selected: i == session.Selected,
                Data: item
            ) );
        }
        _items.SetRows( rows, keepScroll );
    }

    /// <summary>
    /// Fills one row node: stack size, SelectedText on the session's chosen row and the default
    /// colour elsewhere, and clickability following RowsEnabled as in RowSetup. Nodes that aren't
    /// ItemButtonRow, or rows without ItemObject data, are left as they are.
    /// </summary>
    void BindRow( GuiControlNode node, GuiRow row )
    {
        if ( node is not ItemButtonRow view || row.Data is not ItemObject item )
        {
            return;
        }

        bool enabled = _session?.RowsEnabled ?? false;
        view.Bind(
            EquipRowState.Usable,
            item.StackSize,
            enabled ? 1f : 0f,
            false,
            _world.Data.Install.Game );
        view.TextColor = row.Selected ? SelectedText : null;
        view.Clickable = enabled;
    }

    /// <summary>Builds the Pelbenia dialog once: the mode switch on top, the item list below.</summary>
    UiDialogBox EnsurePelbenia()
    {
        if ( _box != null )
        {
            return _box;
        }
        if ( _layer == null )
        {
            return null;
        }

        _glyphs = new PromptGlyphs( _gui.Data, InputMode.Instance );
        _glyphs.Changed += ShowFocus;

        // Named after this node and hidden until Open shows it.
        _pelbeniaRoot = new UiRoot { Name = Name + "Pelbenia", Visible = false };
        _layer.AddChild( _pelbeniaRoot );

        var box = UiDialogBox.Create();
        box.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.FullRect );
        _pelbeniaRoot.AddChild( box );
        if ( box.Window != null )
        {
            box.Window.BorderOnTop = true;
        }
        box.Glyphs = _glyphs;
        box.FitContent = true;
        // Only two dialog buttons are mapped: index 0 to OK and any other to Close.
        box.ButtonPressed += ( index, clicked ) =>
        {
            OnPelbeniaButton( index == 0 ? OkButton : CloseButton, clicked );
        };
        box.ButtonHovered += _ => GuiControlNode.PlaySound( GuiSound.Sample2 );

        // The mode switch runs along the top of the content.
        _content = new Control { Name = "Content", MouseFilter = Control.MouseFilterEnum.Pass };
        _modes = new UiViewSwitch
        {
            Name = "Modes",
            Align = HorizontalAlignment.Center,
            Glyphs = _glyphs,
        };
        _modes.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.TopWide );
        _modes.OffsetBottom = PelbeniaSwitchHeight;
        // Segment 0 is Give and 1 is Take, matching _modes.Current in ShowPelbeniaMode and the
        // test in ModePressed.
        _modes.SetSegments( new[] { _gui.String( ContainerRules.OkStrRef( ContainerMode.Give ) ), _gui.String( ContainerRules.OkStrRef( ContainerMode.Take ) ) } );
        _modes.SetPrompts(
            new Prompt( "", Pad: PadButton.LeftTrigger, Key: "TAB", Context: InputContexts.PCGUI ),
            new Prompt( "", Pad: PadButton.RightTrigger, Context: InputContexts.PCGUI ) );
        _modes.ViewPressed += ModePressed;
        _content.AddChild( _modes );

        // The list sits under the switch, running past the content's sides.
        _listPane = new Control
        {
            Name = "ItemsPane",
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        _listPane.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.FullRect );
        // With the switch at 50 and the gap at 18, the list starts 68 below the content's top.
        _listPane.OffsetTop = PelbeniaSwitchHeight + PelbeniaSwitchGap;
        _content.AddChild( _listPane );
        _list = new UiItemList
        {
            Name = "Items",
            ScreenFocus = true,
            Look = UiTableLook.Pane,
            OpenSides = UiPaneSides.Top | UiPaneSides.Bottom,
        };
        _list.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.FullRect );
        // The list overhangs the pane by 36 on each side.
        _list.OffsetLeft = -36;
        _list.OffsetRight = 36;
        _listPane.AddChild( _list );
        _list.RowPressed += RowClicked;
        _list.RowDoubleClicked += RowDoubleClicked;

        return _box = box;
    }

    /// <summary>
    /// Sound plays for clicks and for every non-OK button. An OK that wasn't clicked plays none
    /// here, and since Ok gets fromButton true it plays none there either.
    /// </summary>
    void OnPelbeniaButton( int index, bool clicked )
    {
        if ( clicked || index != OkButton )
        {
            GuiControlNode.PlaySound( GuiSound.Select );
        }
        switch ( index )
        {
            case OkButton:
                Ok( true );
                break;
            case SwitchButton:
                Switch();
                break;
            case CloseButton:
                Close();
                break;
        }
    }

    /// <summary>A click on the switch's other segment does what the switch button does.</summary>
    void ModePressed( int segment )
    {
        ContainerSession session = _session;
        if ( session == null || segment == ( session.Mode == ContainerMode.Give ? 0 : 1 ) )
        {
            return;
        }

        OnPelbeniaButton( SwitchButton, false );
    }

    /// <summary>
    /// Reopens the dialog only when the mode or the visible row count changed, so plain row updates
    /// keep the box as it is. Mode changes also reset interactivity and focus; rows are redrawn
    /// every time.
    /// </summary>
    void ShowPelbeniaMode( ContainerSession session )
    {
        if ( _box == null || _list == null )
        {
            return;
        }

        bool mode = _shownMode != session.Mode;
        _shownMode = session.Mode;
        // The visible row count is capped at PelbeniaRowsInView. Twelve items still give four
        // rows, with the rest scrolled.
        int rows = Math.Min( session.Rows.Count, PelbeniaRowsInView );
        bool resized = rows != _shownRowsInView;
        _shownRowsInView = rows;
        if ( mode || resized )
        {
            string ok = _gui.String( ContainerRules.OkStrRef( session.Mode ) );
            // The cancel label is borrowed from the original view's BTN_CANCEL text and falls back
            // to "Close" when that is missing or empty.
            string cancelText = _view?.Find( "BTN_CANCEL" )?.Text;
            string cancel = !string.IsNullOrEmpty( cancelText ) ? cancelText : "Close";
            var buttons = new List<UiDialogBox.ButtonSpec>
            {
                new( ok, new Prompt( ok, Pad: PadButton.South, Key: "RETURN", Context: InputContexts.PCGUI ) ),
                new( cancel, new Prompt( cancel, Pad: PadButton.East, Key: "ESC", Context: InputContexts.PCGUI ) ),
            };
            // The dialog keeps at least PelbeniaMinRows rows of height even when it is empty. With
            // RowHeight h and Gap g, zero or one item give 50 + 18 + 2h + g.
            int visible = Math.Max( rows, PelbeniaMinRows );
            float height = PelbeniaSwitchHeight + PelbeniaSwitchGap + visible * _list.RowHeight + ( visible - 1 ) * _list.Gap;

            // The empty message takes the list's place when there are no rows.
            if ( _emptyArea == null )
            {
                _emptyArea = new Control
                {
                    Name = "Empty",
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                _emptyArea.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.FullRect );
                _emptyArea.OffsetTop = PelbeniaSwitchHeight + PelbeniaSwitchGap;
                _emptyText = new UiText
                {
                    Name = "EmptyText",
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    FontSize = 24,
                    ColorRole = UiColorRole.BodyText,
                    Align = HorizontalAlignment.Center,
                    VAlign = VerticalAlignment.Center,
                };
                _emptyText.SetAnchorsAndOffsetsPreset( Control.LayoutPreset.FullRect );
                _emptyArea.AddChild( _emptyText );
                _content.AddChild( _emptyArea );
            }
            // Exactly one of the list pane and the empty area shows; the empty text is filled only
            // in Give mode.
            _listPane.Visible = rows > 0;
            _emptyArea.Visible = rows == 0;
            _emptyText.Text = session.Mode == ContainerMode.Give ? _gui.String(ContainerRules.EmptyTitleStrRef) : "";

            // The container's own name wins; a nameless container falls back to the session's
            // title string.
            string title = session.Container.Name.Length > 0
                ? _world.DisplayText( session.Container.Name )
                : _gui.String( session.TitleStrRef );
            _box.Open( title, "", null, buttons, 1, _content, new Vector2( PelbeniaContentWidth, height ) );
        }

        if ( _modes != null )
        {
            _modes.Current = session.Mode == ContainerMode.Give ? 0 : 1;
        }
        // Focus starts on the session's selection when rows can be chosen and on no row otherwise;
        // any keyboard focus is cleared.
        if ( mode )
        {
            _list.Interactive = session.RowsEnabled;
            _focusRow = session.RowsEnabled ? session.Selected : -1;
            _keysFocus = false;
        }
        ShowPelbeniaRows( session );
    }

    /// <summary>
    /// Rebuilds every row from the session and then redraws the focus.
    /// </summary>
    void ShowPelbeniaRows( ContainerSession session )
    {
        if ( _list == null )
        {
            return;
        }

        _rowData.Clear();
        foreach ( ItemObject item in session.Rows )
        {
            _rowData.Add( new UiItemRowData(
                _gui.ItemIcon( ItemRules.Icon( _world, item ) ?? "" ),
                _world.DisplayText( ContainerRules.RowName( item ) ),
                "",
                State: UiItemRowState.Rest,
                Count: item.StackSize,
                Value: "",
                Chain: null,
                Stepper: null,
                RestText: UiColorRole.None,
                IconTint: UiColorRole.None,
                Lines: null,
                Heading: false ) );
        }
        _list.SetRows( _rowData );
        ShowFocus();
    }

    /// <summary>
    /// Also the glyphs' Changed handler, so switching input device redraws the focus. With rows
    /// enabled the focus follows the selection. Otherwise _focusRow is clamped: a focus on row 5 of
    /// a list now three long moves to 2. The ring shows only when rows are enabled or glyphs are
    /// shown, and the second argument is true only for a visible focus that lands on a new row.
    /// </summary>
    void ShowFocus()
    {
        ContainerSession session = _session;
        if ( !_pelbeniaShown || session == null || _list == null )
        {
            return;
        }
        bool glyphs = _glyphs?.Mode == InputModeKind.Pad || _keysFocus;
        if ( session.RowsEnabled )
        {
            _focusRow = session.Selected;
        }
        else if ( _focusRow >= session.Rows.Count )
        {
            // A shrunken list pulls the focus back onto its last row.
            _focusRow = session.Rows.Count - 1;
        }
        int focused = session.RowsEnabled || glyphs ? _focusRow : -1;
        _list.SetFocus( focused, glyphs && focused != _list.FocusedIndex );
        // The focus shows the chosen row; the list's own selection stays off.
        _list.SelectedIndex = -1;
    }

    bool IModalPrompt.PromptOpen
    {
        // The modal registry sees the prompt open exactly while a session exists.
        get { return _session != null; }
    }

    void IModalPrompt.PromptAccept()
    {
        // Accept acts like Enter: OK with its own select sound.
        Ok( false );
    }

    void IModalPrompt.PromptCancel()
    {
        // Cancel plays the select sound, then closes without getting items.
        GuiControlNode.PlaySound( GuiSound.Select );
        Close();
    }

    /// <summary>The pad: the original face feeds its own pad input, the Pelbenia face turns
    /// it into navigation commands.</summary>
    bool IModalPadPrompt.PromptPad( InputEvent e )
    {
        if ( _session == null )
        {
            return false;
        }
        if ( !_pelbeniaShown )
        {
            return _originalPad.Feed( e, this );
        }
        UiNavCommand c = _nav.Feed( e );
        if ( c != UiNavCommand.None )
        {
            Nav( c );
        }
        return true; // the pad belongs to the open dialog
    }

    /// <summary>
    /// Maps one navigation command to the Pelbenia actions. PrevTab and NextTab name segments 0 and
    /// 1, so they switch only when they point away from the current mode.
    /// </summary>
    void Nav( UiNavCommand command )
    {
        if ( _session == null || _box == null )
        {
            return;
        }
        switch ( command )
        {
            case UiNavCommand.Up:
                MoveFocus( -1 );
                break;
            case UiNavCommand.Down:
                MoveFocus( 1 );
                break;
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                TurnPage( command == UiNavCommand.Left ? -1 : 1 );
                break;
            case UiNavCommand.Accept:
                Ok( false );
                break;
            case UiNavCommand.Back:
                GuiControlNode.PlaySound( GuiSound.Select );
                Close();
                break;
            case UiNavCommand.Secondary:
                OnPelbeniaButton( SwitchButton, false );
                break;
            case UiNavCommand.PrevTab:
            case UiNavCommand.NextTab:
                ModePressed( command == UiNavCommand.PrevTab ? 0 : 1 );
                break;
        }
    }

    /// <summary>
    /// Nothing moves in an empty list. With rows disabled and no focus, the first press lands on
    /// row 0; otherwise the step starts from the selection or the focus row.
    /// </summary>
    void MoveFocus( int step )
    {
        ContainerSession session = _session;
        if ( session == null || session.Rows.Count == 0 )
        {
            return;
        }
        if ( !session.RowsEnabled && _focusRow < 0 )
        {
            FocusRow( 0 );
            return;
        }
        int from = session.RowsEnabled ? session.Selected : _focusRow;
        FocusRow( PaneNavigation.Cycle( from, step, session.Rows.Count ) );
    }

    /// <summary>
    /// The list works out the target row of the page turn from the current selection or focus row.
    /// </summary>
    void TurnPage( int direction )
    {
        ContainerSession session = _session;
        if ( session == null || _list == null || session.Rows.Count == 0 )
        {
            return;
        }
        int from = session.RowsEnabled ? session.Selected : _focusRow;
        FocusRow( _list.TurnPage( from, direction ) );
    }

    /// <summary>With rows enabled the session's selection moves; otherwise only the focus
    /// ring does.</summary>
    void FocusRow( int row )
    {
        // With rows disabled, landing on the row already focused plays no sound and redraws
        // nothing.
        ContainerSession session = _session;
        if ( session == null )
        {
            return;
        }
        if ( session.RowsEnabled )
        {
            if ( session.Select( row ) )
            {
                Selected();
            }
            return;
        }
        if ( row == _focusRow )
        {
            return;
        }
        _focusRow = row;
        GuiControlNode.PlaySound( GuiSound.Sample2 );
        ShowFocus();
    }

    /// <summary>
    /// One line of debug state for the Pelbenia face, or "dialog: shown=0" when it isn't on screen.
    /// </summary>
    internal string DescribePelbenia()
    {
        UiDialogBox box = PelbeniaBox;
        ContainerSession session = _session;
        if ( box == null || session == null )
        {
            return "dialog: shown=0";
        }
        return $"{box.Describe()} container: mode={session.Mode} switch={_modes?.Current ?? -1} empty=\"{( ( _emptyArea?.Visible ?? false ) ? _emptyText?.Text : "" )}\" rows={session.Rows.Count} selected={session.Selected} "
            + $"focusrow={_focusRow} listfocus={_list?.FocusedIndex ?? -1} interactive={( _list?.Interactive ?? false ? 1 : 0 )} listselected={_list?.SelectedIndex ?? -1} {_list?.ScrollState}";
    }
    /// <summary>
    /// True only with a session open, the Pelbenia face not shown, and the original view visible.
    /// </summary>
    bool OriginalShown => _session != null && !_pelbeniaShown && ( _view?.Visible ?? false );

    /// <summary>
    /// Both host views are null unless the original face is on screen.
    /// </summary>
    GuiView IOriginalPadHost.PadView => OriginalShown ? _view : null;

    GuiListBox IOriginalPadHost.PadScrollList => OriginalShown ? _items : null;

    /// <summary>
    /// Keys handed to the host. Escape cancels and Enter accepts as elsewhere. Up and Down step the
    /// selection while rows are enabled, else scroll the list one step. Left and Right are claimed
    /// and ignored; any other key is left unclaimed.
    /// </summary>
    bool IOriginalPadHost.PadKey( InputEventKey key )
    {
        ContainerSession session = _session;
        if ( session == null )
        {
            return false;
        }
        switch ( key.Keycode )
        {
            case Key.Escape:
                ( ( IModalPrompt )this ).PromptCancel();
                return true;

            case Key.Enter:
                Ok( false );
                return true;

            case Key.Up:
            case Key.Down:
                int step = key.Keycode == Key.Up ? -1 : 1;
                if ( session.RowsEnabled )
                {
                    if ( session.Step( step ) )
                    {
                        _items?.EnsureVisible( session.Selected );
                        Selected();
                    }
                }
                else
                {
                    _items?.ScrollBy( step );
                }
                return true;

            case Key.Left:
            case Key.Right:
                // Claimed, with nothing to do on this screen.
                return true;
        }
        return false;
    }

    /// <summary>
    /// Accept, Back and Secondary click the button PadHint names, but only when it can be chosen
    /// and is visible. Tabs click BTN_GIVEITEMS when the target mode differs: PrevTab means Give,
    /// so in Take mode PrevTab switches and NextTab does not. Directions stay with the pad input;
    /// anything else is claimed.
    /// </summary>
    bool IOriginalPadHost.PadCommand( UiNavCommand command )
    {
        switch ( command )
        {
            case UiNavCommand.Accept:
            case UiNavCommand.Back:
            case UiNavCommand.Secondary:
                string tag = ( ( IOriginalPadHost )this ).PadHint( command );
                if ( tag != null )
                {
                    GuiControlNode button = _view?.Find( tag );
                    if ( button != null && button.Selectable && button.IsVisibleInTree() )
                    {
                        button.Click();
                    }
                }
                return true;

            case UiNavCommand.PrevTab:
            case UiNavCommand.NextTab:
                ContainerSession session = _session;
                if ( session != null && ( session.Mode == ContainerMode.Give ) != ( command == UiNavCommand.PrevTab ) )
                {
                    _view?.Find( "BTN_GIVEITEMS" )?.Click();
                }
                return true;

            case UiNavCommand.Up:
            case UiNavCommand.Down:
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                // Left to the original pad's own handling.
                return false;
        }
        return true;
    }

    /// <summary>
    /// Tag of the original view's button for each of the three button commands; null for every
    /// other command.
    /// </summary>
    string IOriginalPadHost.PadHint( UiNavCommand command )
    {
        return command switch
        {
            UiNavCommand.Accept => "BTN_OK",
            UiNavCommand.Back => "BTN_CANCEL",
            UiNavCommand.Secondary => "BTN_GIVEITEMS",
            _ => null,
        };
    }

    /// <summary>
    /// Null unless the original face is up; with rows enabled and row 3 chosen the extra tag is
    /// "row:3".
    /// </summary>
    internal string PadDescribe()
    {
        if ( !OriginalShown )
        {
            return null;
        }
        int i = _session is { RowsEnabled: true } s ? s.Selected : -1;
        return OriginalPadInput.Describe( "container", _view, _originalPad.FocusIn( _view ), i < 0 ? null : "row:" + i );
    }

    /// <summary>The automation's vocabulary — click=N, dclick=N, ok, switch, cancel and shift.
    /// Returns false when the action doesn't apply now (rows not enabled, no window).</summary>
    public bool Automate( string action )
    {
        ContainerSession session = _session;
        if ( session == null )
        {
            return false;
        }

        // "click=3" splits into "click" and "3", giving value 3; a missing or non-numeric value
        // gives -1.
        string[] parts = action.Split( '=' );
        int value = parts.Length > 1 && int.TryParse( parts[1], out int n ) ? n : -1;
        switch ( parts[0].ToLowerInvariant() )
        {
            case "click":
                if ( !session.RowsEnabled )
                {
                    return false;
                }
                _items?.EnsureVisible( value );
                RowClicked( value );
                // Succeeds only if the selection really landed on the asked row.
                return session.Selected == value;

            case "dclick":
                if ( !session.RowsEnabled )
                {
                    return false;
                }
                RowDoubleClicked( value );
                return true;

            case "ok":
                PressButton( OkButton, "BTN_OK" );
                return true;

            case "switch":
                PressButton( SwitchButton, "BTN_GIVEITEMS" );
                return true;

            case "cancel":
                PressButton( CloseButton, "BTN_CANCEL" );
                return true;

            case "shift":
                ShiftHeld = true;
                return true;
        }
        // Unknown actions return false, as do actions while closed.
        return false;
    }

    /// <summary>
    /// The Pelbenia face takes the press as a click, so it plays the select sound; the original
    /// face clicks the tagged node, if it exists.
    /// </summary>
    void PressButton( int index, string tag )
    {
        if ( _pelbeniaShown )
        {
            OnPelbeniaButton( index, true );
        }
        else
        {
            _view?.Find( tag )?.Click();
        }
    }
}
