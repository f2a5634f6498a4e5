using System;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The cheat console. Draws the command screen as monospace text in a fixed
/// 10px column grid. It sits above the panels, so when cheats are enabled it is
/// available anywhere in the game. The `~` toggle always runs. Typing goes only
/// where no text field has the keyboard, and the open console swallows the keys
/// it uses.
/// </summary>
public partial class CheatConsoleView : CanvasLayer
{
    /// <summary>The screen's column pitch and row height in pixels.</summary>
    public const int CellWidth = 10;
    public const int RowHeight = 14;
    /// <summary>The draw font's size.</summary>
    public const int FontSize = 13;
    private static readonly Color CursorColor = new(0.7f, 0.7f, 0.3f);

    private readonly Pelbenia.Core.World.Commands.CheatConsole _console;
    private readonly Func<GameWorld> _world;
    private readonly Func<GameOptions> _options;
    private readonly Func<int> _language;
    private readonly Func<bool> _hidden;
    private readonly Canvas _canvas;

    // Draw state, compared each frame so a static screen never redraws.
    private bool _drawnOpen;
    private bool _drawnHidden;
    /// <summary>
    /// The -1 start values differ from any cursor and, presumably, any version, so the first frame
    /// always queues a redraw.
    /// </summary>
    private int _drawnVersion = -1;
    private int _drawnCursor = -1;

    public CheatConsoleView(Pelbenia.Core.World.Commands.CheatConsole console, Func<GameWorld> world,
        Func<GameOptions> options, Func<int> language, Func<bool> hidden)
    {
        Name = "CheatConsole";
        // A high layer number keeps the console drawn above the game's other canvas layers.
        Layer = 120;
        ProcessMode = ProcessModeEnum.Always; // toggling works at any pause depth
        _console = console;
        _world = world;
        _options = options;
        _language = language;
        _hidden = hidden;
        _canvas = new Canvas(this)
        {
            Name = "Text",
            // Input never lands on the canvas: the typing and the navigation come
            // through HandleInput.
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _canvas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_canvas);
    }

    /// <summary>The authority this view draws.</summary>
    public Pelbenia.Core.World.Commands.CheatConsole Console => _console;

    /// <summary>Whether the console may be used; reported as player= by Describe.</summary>
    public bool Enabled { get; set; }

    /// <summary>Whether the box is open.</summary>
    public bool IsOpen => _console.IsOpen;

    public override void _Process(double delta)
    {
        // The console advances every frame, open or not, before the change check so this frame's
        // screen is compared.
        _console.Frame((float)delta, _world(), _options());
        bool hidden = _hidden();
        // A redraw is queued only when one of the four values recorded by the last draw has
        // changed.
        if (_console.Screen.Version != _drawnVersion
            || _console.IsOpen != _drawnOpen
            || _console.Cursor != _drawnCursor
            || hidden != _drawnHidden)
        {
            _canvas.QueueRedraw();
        }
    }

    /// <summary>
    /// Routes one raw key. The toggle opens the box only while no field has
    /// the keyboard; while the box is open every key is swallowed, with control
    /// keys acted on and printable characters typed.
    /// </summary>
    public bool HandleInput(InputEvent @event, bool textFieldFocused)
    {
        if (!Enabled || @event is not InputEventKey key || !key.Pressed)
        {
            return false;
        }

        int language = _language();
        // With a character, the toggle is the console character for the current language; without
        // one, it is the unshifted backquote key. In either case Ctrl+C also toggles when the
        // language is 5.
        bool toggle = key.Unicode != 0
            ? CheatConsole.IsConsoleCharacter((char)key.Unicode, language)
                || (key.CtrlPressed && key.Keycode == Key.C && language == 5)
            : key.Keycode == Key.Quoteleft && !key.ShiftPressed
            || (key.CtrlPressed && key.Keycode == Key.C && language == 5);

        if (!_console.IsOpen)
        {
            // Opening needs a fresh press with no text field focused; the result of ConsoleKey
            // decides whether the key is consumed.
            return toggle && !key.Echo && !textFieldFocused && _console.ConsoleKey(_options());
        }

        // While open, the toggle is always swallowed, but key repeat never closes the box.
        if (toggle)
        {
            if (!key.Echo)
            {
                _console.ConsoleKey(_options());
            }

            return true;
        }

        switch (key.Keycode)
        {
            case Key.Escape:
                _console.Escape();
                break;
            case Key.Enter or Key.KpEnter:
                _console.Enter();
                break;
            case Key.Tab:
                _console.Tab();
                break;
            case Key.Backspace:
                _console.Backspace();
                break;
            case Key.Left or Key.Right:
                _console.MoveCursor(key.Keycode == Key.Left ? -1 : 1);
                break;
            case Key.Up or Key.Down:
                _console.WalkHistory(key.Keycode == Key.Up ? -1 : 1);
                break;
            default:
                // Only printable ASCII is typed; other unhandled keys are still swallowed below.
                if (key.Unicode is >= 32 and <= 126)
                {
                    _console.Type((char)key.Unicode);
                }

                break;
        }

        // An open console consumes every pressed key so nothing leaks into the game.
        return true;
    }

    /// <summary>The console's state, then the visible texts with their columns
    /// and rows.</summary>
    public string Describe()
    {
        GameOptions? options = _options();
        StringBuilder sb = new("cheatconsole:");
        sb.Append(" player=").Append(Enabled ? 1 : 0);
        sb.Append(" open=").Append(_console.IsOpen ? 1 : 0);
        // With no options, 0 is reported.
        sb.Append(" enablecheats=").Append(options?.Game.EnableCheats ?? 0);
        sb.Append(" line=\"").Append(_console.Line).Append('"');
        sb.Append(" cursor=").Append(_console.Cursor);
        sb.Append(" turbo=").Append(KeyboardMovement.Turbo ? 1 : 0);
        sb.Append(" infiniteuses=").Append(ItemSpells.InfiniteUses ? 1 : 0);
        sb.Append(" mapfog=").Append(AreaMap.MapScreenFogDrawn ? 1 : 0);
        sb.Append(" texts=");
        int i = 0;
        foreach (CheatScreenText.Entry entry in _console.Screen.Entries)
        {
            // Entries are separated by ';' with no leading separator, as column,row:"text".
            sb.Append(i++ == 0 ? "" : ";").Append(entry.Column).Append(',').Append(entry.Row)
                .Append(":\"").Append(entry.Text).Append('"');
        }

        return sb.ToString();
    }

    /// <summary>
    /// The full-rect control that draws the screen's text and the cursor.
    /// </summary>
    private sealed partial class Canvas : Control
    {
        private readonly CheatConsoleView _owner;
        private Font _font = null!;

        public Canvas(CheatConsoleView owner)
        {
            _owner = owner;
        }

        public override void _Draw()
        {
            // The drawn state is recorded before the early return, so a hidden or too-small screen
            // is not redrawn every frame.
            _owner._drawnVersion = _owner._console.Screen.Version;
            _owner._drawnOpen = _owner._console.IsOpen;
            _owner._drawnCursor = _owner._console.Cursor;
            _owner._drawnHidden = _owner._hidden();
            if (_owner._drawnHidden || Size.X < 300 || Size.Y < 100)
            {
                // Hidden, or too small to draw into.
                return;
            }

            // The font is created once, on the first draw that gets past the hidden and size
            // checks.
            _font ??= new SystemFont
            {
                FontNames = ["Consolas", "Lucida Console", "Courier New",
                    "DejaVu Sans Mono", "Liberation Mono", "monospace"],
            };
            float ascent = _font.GetAscent(CheatConsoleView.FontSize);
            foreach (CheatScreenText.Entry entry in _owner._console.Screen.Entries)
            {
                DrawCells(entry.Column, entry.Row, entry.Text, Colors.White, ascent);
            }

            if (_owner._console.IsOpen)
            {
                // The cursor sits on row 0, two columns past its index, presumably after a
                // two-character prompt.
                DrawCells(_owner._console.Cursor + 2, 0, "_",
                    CheatConsoleView.CursorColor, ascent);
            }
        }

        // Each non-space character at its column's pitch, one pixel in; drawing
        // stops at the control's right edge.
        private void DrawCells(int column, int row, string text, Color color, float ascent)
        {
            // Text is placed on its baseline, so the ascent shifts row 0 down into view; row 2 has
            // y = 28 + ascent.
            float y = row * CheatConsoleView.RowHeight + ascent;
            for (int i = 0; i < text.Length; i++)
            {
                // Spaces are skipped rather than drawn; the column still advances.
                if (text[i] == ' ')
                {
                    continue;
                }

                // The offset is CellWidth / 10 in integer math, one pixel at 10px. Column 3 draws
                // at x = 31.
                float x = (column + i) * CheatConsoleView.CellWidth + CheatConsoleView.CellWidth / 10;
                // Characters at or past the right edge are not drawn, and the rest of the text is
                // dropped.
                if (x >= Size.X)
                {
                    break;
                }

                DrawChar(_font, new Vector2(x, y), text[i].ToString(), CheatConsoleView.FontSize, color);
            }
        }
    }
}
