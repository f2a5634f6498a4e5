/*
 * Runs the main menu screen, which is built from a packed scene. `_Ready` finds the band, images,
 * version text, prompt bar and five buttons, and wraps the buttons in a wrapping column that
 * raises `EntryPressed` with the pressed index cast to `MainMenuEntry`. `Fill` then sets labels,
 * images and version text from a GUI layout, using localized strings where the layout gives no
 * label. `FitBand` scales the fixed-size band to fit whenever the control resizes, and key and
 * navigation input reach the column through the two handlers. `Fill` and the handlers need
 * `_Ready` to have run first.
 */
using System.Globalization;
using System.Text;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>The main menu screen, in its own 1440x1080 band.</summary>
public partial class UiMainMenu : Control
{
    public const string ScenePath = "res://Ui/Menu/MainMenuScreen.tscn";

    /// <summary>The band's design size.</summary>
    static readonly Vector2 BandSize = new(1440, 1080);

    /// <summary>
    /// Index order here matches the names in `_Ready`, the tags and fallbacks in `Fill`, and the
    /// casts to `MainMenuEntry`; index 2 is the Movies entry.
    /// </summary>
    readonly UiButton[] _buttons = new UiButton[5];

    Control _band;
    UiImage _logo;
    UiImage _bioware;
    UiImage _lucas;
    UiText _version;
    UiPromptBar _prompts;
    UiButtonColumn _column;

    /// <summary>An entry was activated.</summary>
    public event Action<MainMenuEntry> EntryPressed;

    public static UiMainMenu Create()
    {
        return GD.Load<PackedScene>(ScenePath).Instantiate<UiMainMenu>();
    }

    public override void _Ready()
    {
        _band = GetNode<Control>("Band");
        _logo = GetNode<UiImage>("Band/Logo");
        _bioware = GetNode<UiImage>("Band/BioWare");
        _lucas = GetNode<UiImage>("Band/LucasArts");
        _version = GetNode<UiText>("Version");
        _prompts = GetNode<UiPromptBar>("Prompts");

        string[] names = ["NewGame", "LoadGame", "Movies", "Options", "Exit"];
        for (int i = 0; i < names.Length; i++)
            _buttons[i] = GetNode<UiButton>("Band/" + names[i]);

        _column = new UiButtonColumn(_buttons, wrap: true);
        // The column reports a button index, so `MainMenuEntry` values must follow the same order
        // as the node names.
        _column.Pressed += i => EntryPressed?.Invoke((MainMenuEntry)i);

        // Subscribing keeps later resizes fitted, and the direct call fits the band to whatever
        // size the control already has.
        Resized += FitBand;
        FitBand();
    }

    public override void _ExitTree()
    {
        // Going through the property clears the glyphs on both the prompt bar and the column.
        Glyphs = null;
    }

    /// <summary>
    /// Builds the screen from <paramref name="guiName"/>'s layout.
    /// </summary>
    internal void Fill(GuiResources gui, string guiName, bool moviesEnabled, string version)
    {
        GuiFile layout = gui.Layout(guiName);

        string[] tags =
        [
            "BTN_NEWGAME",
            "BTN_LOADGAME",
            "BTN_MOVIES",
            "BTN_OPTIONS",
            "BTN_EXIT",
        ];
        string[] fallback =
        [
            GameStrings.Get(new GameStrRef(1586, "New Game")),
            GameStrings.Get(GameWords.LoadGame),
            GameStrings.Get(new GameStrRef(MovieMenuList.TitleStrRef, "Movies")),
            GameStrings.Get(GameWords.Options),
            GameStrings.Get(new GameStrRef(42172, "Quit")),
        ];

        for (int i = 0; i < tags.Length; i++)
        {
            // A missing layout, tag or text each yield null here, which leads to the fallback
            // label.
            GuiText text = layout?.Find(tags[i])?.Text;
            string label = text is null ? null : gui.Text(text);
            // Null and empty labels both fall back; for example, a `BTN_EXIT` with no text shows
            // the string for reference 42172, with "Quit" as its default.
            _buttons[i].Label = label is { Length: > 0 } ? label : fallback[i];
        }

        // Movies is the only entry whose enabled state changes here.
        _buttons[2].Disabled = !moviesEnabled;

        // Only the logo texture passes through `UiImage.Opaque`; the two other images use the
        // layout texture as it is.
        _logo.Texture = UiImage.Opaque(Picture(gui, layout, "LBL_GAMELOGO"));
        _bioware.Texture = Picture(gui, layout, "LBL_BW");
        _lucas.Texture = Picture(gui, layout, "LBL_LUCAS");

        _version.Text = version;
    }

    static Texture2D Picture(GuiResources gui, GuiFile layout, string tag)
    {
        string fill = layout?.Find(tag)?.Border?.Fill;
        // With no fill name, null is returned and the image gets no texture.
        return string.IsNullOrEmpty(fill) ? null : gui.Texture(fill);
    }

    /// <summary>The glyph set the screen's controls show.</summary>
    internal PromptGlyphs Glyphs
    {
        // The getter reads the column alone; the setter keeps the column and the prompt bar in
        // step.
        get => _column.Glyphs;
        set
        {
            _prompts.Glyphs = value;
            _column.Glyphs = value;
        }
    }

    /// <summary>Shows <paramref name="prompts"/> along the bottom of the screen.</summary>
    internal void SetPrompts(IEnumerable<Prompt> prompts) => _prompts.SetPrompts(prompts);

    void FitBand()
    {
        Vector2 size = Size;
        // Before layout the size can be zero, which would give a zero scale, so fitting waits for
        // a real size.
        if (size.X <= 0 || size.Y <= 0) return;

        // Uniform scale keeps the aspect ratio; for a 1920x1080 control the scale is min(1.333, 1)
        // = 1, and the position is (480, 0) / 2 = (240, 0), centring the band.
        float scale = MathF.Min(size.X / BandSize.X, size.Y / BandSize.Y);
        _band.Scale = new Vector2(scale, scale);
        _band.Size = BandSize;
        _band.Position = (size - BandSize * scale) / 2;
    }

    /// <summary>Focuses <paramref name="entry"/>.</summary>
    internal void FocusEntry(MainMenuEntry entry) => _column.SetFocus((int)entry, false);

    /// <summary>Presses <paramref name="entry"/>.</summary>
    internal bool PressEntry(MainMenuEntry entry) => _column.Press((int)entry);

    internal bool HandleKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.Up or Key.Down:
                _column.Move(key.Keycode == Key.Up ? -1 : +1);
                return true;
            // The `when` guard covers the whole case, so a held Enter or Space repeat is not
            // handled and returns false, while held arrows keep moving.
            case Key.Enter or Key.KpEnter or Key.Space when !key.Echo:
                _column.Activate();
                return true;
            default:
                return false;
        }
    }

    internal bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up or UiNavCommand.Down:
                _column.Move(command == UiNavCommand.Up ? -1 : +1);
                return true;
            case UiNavCommand.Accept:
                _column.Activate();
                return true;
            default:
                return false;
        }
    }

    /// <summary>The screen's state: focus, the glyphs and each entry's geometry.</summary>
    internal string Describe()
    {
        StringBuilder sb = new();
        sb.Append("focus=").Append(_column.Focus >= 0 ? ((MainMenuEntry)_column.Focus).ToString() : "-")
          .Append(" input=").Append(_column.Glyphs?.Mode.ToString() ?? "-")
          .Append(" logo=").Append(_logo.Texture is null ? 0 : 1)
          .Append(" version=\"").Append(_version.Text).Append('"');

        for (int i = 0; i < _buttons.Length; i++)
        {
            UiButton button = _buttons[i];
            Transform2D xf = button.GetGlobalTransformWithCanvas();
            // Mapping the zero point gives the button's top-left in canvas coordinates, and
            // multiplying by the transform's scale gives its drawn size.
            Vector2 origin = xf * Vector2.Zero;
            Vector2 size   = xf.Scale * button.Size;
            sb.Append('\n').Append("entry.").Append((MainMenuEntry)i)
              .Append("=\"").Append(button.Label).Append('"')
              .Append(button.Disabled ? " disabled" : "")
              .Append(button.Focused ? " focused" : "")
              .Append(button.IsHovered ? " hovered" : "")
              .Append(string.Create(CultureInfo.InvariantCulture,
                  $" rect={origin.X:0},{origin.Y:0},{size.X:0},{size.Y:0} centre={origin.X + size.X / 2:0},{origin.Y + size.Y / 2:0}"));
        }
        return sb.ToString();
    }
}
