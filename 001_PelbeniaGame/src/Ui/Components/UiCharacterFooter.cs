using System;
using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The footer of a character card: the name, the class level line(s), and the party
/// switcher beside them. The node built from CharacterFooter.tscn.
/// </summary>
[Tool, GlobalClass]
public partial class UiCharacterFooter : HBoxContainer
{
    public const string ScenePath = "res://Ui/Components/CharacterFooter.tscn";

    private UiText _name;
    private UiText _classLevel;
    private Control _text;
    private MarginContainer _partyMargin;
    private int _lineSize = 24;                 // the default class text size

    public int ClassLines { get; private set; }
    public UiPartySwitcher Party { get; private set; }

    /// <summary>The name and class lines' block.</summary>
    public Control TextBox => _text;

    /// <summary>The text block grows past the laid height to hold all its lines.</summary>
    public bool GrowsWithLines { get; set; }

    /// <summary>Raised once <see cref="Show"/> has filled the footer, so its host can lay it out again.</summary>
    public event Action Shown;

    /// <summary>The text block's natural size: the name and the class lines as they stand.</summary>
    public Vector2 TextBlock() => _text?.GetMinimumSize() ?? Vector2.Zero;

    public static UiCharacterFooter Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiCharacterFooter>();

    public override void _Ready()
    {
        _text = GetNodeOrNull<Control>("Text");
        _name = GetNodeOrNull<UiText>("Text/Name");
        _classLevel = GetNodeOrNull<UiText>("Text/ClassLevel");
        // The scene's class line size, if present, replaces the built-in 24 as the default.
        _lineSize = _classLevel?.FontSize ?? _lineSize;
        _partyMargin = GetNodeOrNull<MarginContainer>("PartyMargin");
        Party = GetNodeOrNull<UiPartySwitcher>("PartyMargin/Party");
    }

    /// <summary>
    /// Sets the text block to a minimum height of textHeight and gives the party
    /// strip a bottom margin of partyBottom.
    /// </summary>
    public void Lay(float textHeight, float partyBottom)
    {
        if (_text != null)
            _text.CustomMinimumSize = new Vector2(0, GrowsWithLines ? Mathf.Max(textHeight, TextBlock().Y) : textHeight);
        // Truncated toward zero, so a bottom of 3.7 becomes a margin of 3.
        _partyMargin?.AddThemeConstantOverride("margin_bottom", (int)partyBottom);
    }

    /// <summary>
    /// The party switcher's compact state; false while there is no party switcher.
    /// </summary>
    public bool Compact
    {
        get => Party?.Compact ?? false;
        set
        {
            if (Party is { } party)
                party.Compact = value;
        }
    }

    public void Show(string name, IReadOnlyList<string> classLevels, IReadOnlyList<UiPartyMember> party)
    {
        if (_name != null)
            _name.Text = name;
        if (_classLevel != null && _text != null)
        {
            // At least one class line always shows, even for an empty list; its text is then
            // blank.
            int level = Mathf.Max(1, classLevels.Count);
            ClassLines = level;
            // The first child of Text is taken to be the name, so lines are its children from
            // index 1 on; missing lines are cloned from the first class line.
            while (_text.GetChildCount() - 1 < level)
                _text.AddChild(_classLevel.Duplicate());
            // More than two lines get a smaller size so they fit the height two take.
            int lineSize = level > 2 ? ThreeLineSize() : _lineSize;
            // Lines past the current count stay hidden but are kept for reuse, and their text is
            // cleared.
            for (int i = 0; i < _text.GetChildCount() - 1; i++)
            {
                var line = (UiText)_text.GetChild(i + 1);
                line.Visible = i < level;
                line.Text = i < classLevels.Count ? classLevels[i] : "";
                // Assigns the size only when it differs, so unchanged lines are left untouched.
                if (line.FontSize != lineSize)
                    line.FontSize = lineSize;
            }
        }
        Party?.SetMembers(party);
        Shown?.Invoke();
    }

    /// <summary>
    /// The largest class text size, down to 8, at which three lines fit the height
    /// two lines take at the default size.
    /// </summary>
    private int ThreeLineSize()
    {
        Font font = UiStyle.Font(_classLevel.FontRole);
        var box = _text as VBoxContainer;
        int gap = box != null ? box.GetThemeConstant("separation") : 0;
        // Two lines plus two gaps: with height 30 at the default size and gap 4, the area is 68,
        // so three lines must each be under about 18.7 tall.
        float area = 2 * font.GetHeight(_lineSize) + 2 * gap;
        int size = _lineSize;
        // Shrinks one point at a time and stops at 8 even if three lines still overflow.
        while (size > 8 && 3 * font.GetHeight(size) + 3 * gap > area)
            size--;
        return size;
    }
}
