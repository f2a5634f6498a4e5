using System.Text;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The PartySelection subscreen body: a title bar, the travelling-party picker, and
/// the Accept / Done / Back hint rail. The navigation and member add/remove live in
/// the menu controller and call the picker's API. A scene-based component.
/// </summary>
public partial class UiPartySelectionScreen : Control
{
    public const string ScenePath = "res://Ui/Menu/PartySelectionScreen.tscn";

    /// <summary>
    /// Capacity three matches the most prompts SetPrompts ever adds.
    /// </summary>
    private readonly List<Prompt> _shown = new(3);

    private UiText _title = null!;
    private UiPromptBar _prompts = null!;

    /// <summary>The travelling-party picker.</summary>
    public UiPartyPicker Picker { get; private set; } = null!;

    /// <summary>The Accept / Done / Back prompt bar.</summary>
    public UiPromptBar Prompts => _prompts;

    public static UiPartySelectionScreen Create()
    {
        return GD.Load<PackedScene>(ScenePath).Instantiate<UiPartySelectionScreen>();
    }

    public override void _Ready()
    {
        _title = GetNode<UiText>("Window/Title");
        Picker = GetNode<UiPartyPicker>("Window/Picker");
        _prompts = GetNode<UiPromptBar>("Window/PromptsBox/Prompts");
        // The footer is attached before Clickable is set, so the prompts are wired to their box
        // first.
        UiHintsFooter.Attach(GetNode<Control>("Window"), GetNode<Control>("Window/PromptsBox"), _prompts);
        // The hint rail's prompts take clicks.
        _prompts.Clickable = true;
    }

    /// <summary>
    /// Drops the glyph source when the screen leaves the tree; setting Glyphs after this reaches a
    /// bar with none until reassigned.
    /// </summary>
    public override void _ExitTree() => _prompts.Glyphs = null;

    internal PromptGlyphs Glyphs { set => _prompts.Glyphs = value; }

    internal void SetTitle(string title) => _title.Text = title;

    internal void SetCount(string text) => Picker.SetSlotsLine(text);

    // Each set replaces the shown subset outright.
    internal void SetPrompts(Prompt accept, Prompt done, Prompt? back)
    {
        // The list is reused across calls, so clear it first; otherwise prompts from the previous
        // set would stay on the rail.
        _shown.Clear();
        _shown.Add(accept);
        _shown.Add(done);
        // Back is optional, so the rail shows two or three prompts.
        if (back is not null) _shown.Add(back);
        _prompts.SetPrompts(_shown);
    }

    /// <summary>The window layout plus each prompt's label and grey state.</summary>
    internal string DescribeWindow()
    {
        var sb = new StringBuilder();
        sb.Append($"title=\"{_title.Text}\" count=\"{Picker.SlotsLine}\" prompts=\"");
        for (int i = 0; i < _shown.Count; i++)
            sb.Append(i > 0 ? ", " : "").Append(_shown[i].Label).Append(_shown[i].Disabled ? "(greyed)" : "");
        // The rect is formatted with the invariant culture, so decimal separators do not shift
        // with the machine's locale.
        Rect2 r = UiPartyPicker.WindowRect(_prompts);
        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
            "\" prompts.rect={0:0},{1:0},{2:0},{3:0}", r.Position.X, r.Position.Y, r.Size.X, r.Size.Y);
        return sb.ToString();
    }
}
