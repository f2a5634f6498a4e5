using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;
using GC = Godot.Color;
using GV = Godot.Vector2;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The level-up archetype picker: a centered popup window with the hero
/// portrait in the header, the eligible archetype cards (1–3), footer prompts,
/// and a dim backdrop. Cards are laid out from the eligible count.
/// </summary>
public partial class UiArchetypeScreen : Control
{
    public const float WindowWidth = 1640;
    public const float WindowHeight = 820;
    public const float ContentTop = 112;
    public const float PortraitSize = 64;
    public const float CardWidth = 480, CardHeight = 580, CardGap = 36;
    public const int MaxCards = 3;
    private const float FooterBand = 68;
    private const float DimAlpha = 0.45f;              //>a dim ColorRect behind the window

    private UiText _title = null!;
    private int _count;
    public UiPortraitFrame Portrait { get; private set; } = null!;
    public UiPromptBar Prompts { get; private set; } = null!;
    public UiPanel Window { get; private set; } = null!;

    private readonly List<UiArchetypeCard> _cards = new(MaxCards);
    private readonly List<Prompt> _shown = new(1);

    /// <summary>The candidate-card rows built in Ready, in order.</summary>
    public IReadOnlyList<UiArchetypeCard> Cards => _cards;

    public int Count => _count;

    public override void _Ready()
    {
        Name = "ArchetypeScreen";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        //>a dim backdrop -> a ColorRect at 45% alpha behind the window
        var dim = new ColorRect { Name = "Dim", Color = new GC(0, 0, 0, DimAlpha), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        //>a centered 1640x820 popup window -> UiPanel
        Window = new UiPanel { Name = "Window", Radius = 10f, MouseFilter = MouseFilterEnum.Stop };
        Control window = Window;
        AddChild(window);
        // Centre anchors with offsets of plus and minus half the size keep the window centred at
        // any viewport size.
        window.SetAnchorsPreset(LayoutPreset.Center, false);
        window.OffsetLeft = -WindowWidth / 2;
        window.OffsetRight = WindowWidth / 2;
        window.OffsetTop = -WindowHeight / 2;
        window.OffsetBottom = WindowHeight / 2;

        //>a the window title
        _title = new UiText { Name = "Title", Text = Strings.T("ui.archetype.title"), FontSize = 30,
            ColorRole = UiColorRole.TitleText, AllCaps = true, MouseFilter = MouseFilterEnum.Ignore };
        window.AddChild(_title);

        //>a hero portrait in the header
        Portrait = new UiPortraitFrame { Name = "Portrait", ShowHealth = false, ShowForce = false,
            Backdrop = true, CustomMinimumSize = new GV(PortraitSize, PortraitSize),
            MouseFilter = MouseFilterEnum.Ignore };
        window.AddChild(Portrait);

        float footerRuleY = WindowHeight - FooterBand;
        // The 2px rule spans y 111 to 113, straddling ContentTop.
        Line(window, "HeaderLine", ContentTop - 1);
        Line(window, "FooterLine", footerRuleY - 2);

        for (int i = 0; i < MaxCards; i++)
        {
            var card = new UiArchetypeCard { Name = "Card" + i, Visible = false };
            window.AddChild(card);
            card.Size = new GV(CardWidth, CardHeight);
            _cards.Add(card);
        }

        //>a prompts box with an even 36px margin in the footer band
        var promptsBox = new MarginContainer { Name = "PromptsBox", MouseFilter = MouseFilterEnum.Ignore };
        window.AddChild(promptsBox);
        // The footer box is 36px in from each side: 1640 - 72 = 1568 wide and 68 tall.
        promptsBox.Position = new GV(36, footerRuleY);
        promptsBox.Size = new GV(WindowWidth - 2 * 36, FooterBand);
        Prompts = new UiPromptBar { Name = "Prompts", Vertical = false, MouseFilter = MouseFilterEnum.Ignore };
        promptsBox.AddChild(Prompts);

        // No count is set yet, so this lays out three hidden cards.
        LayCards();
        UiPopupWindow.Attach(Window, _title, null, null, ContentTop, promptsBox,
            prompts: Prompts, leading: Portrait);
        Prompts.Clickable = true;
    }

    private static void Line(Control window, string name, float y)
    {
        var rule = new UiDivider { Name = name, ColorRole = UiColorRole.FadedBorder,
            MouseFilter = MouseFilterEnum.Ignore };
        window.AddChild(rule);
        rule.Position = new GV(0, y);
        rule.Size = new GV(WindowWidth, 2);
    }

    public override void _ExitTree() { Prompts.Glyphs = null; }

    internal PromptGlyphs? Glyphs { set => Prompts.Glyphs = value; }

    /// <summary>
    /// Shows <paramref name="count"/> cards (1-3), hides the rest, and lays the
    /// shown cards out centered and equal-width in the content area.
    /// </summary>
    internal void SetCount(int count)
    {
        // Counts are clamped to 0..MaxCards; 0 hides every card and anything above 3 shows three.
        _count = Math.Clamp(count, 0, MaxCards);
        for (int i = 0; i < _cards.Count; i++) _cards[i].Visible = i < _count;
        LayCards();
    }

    private void LayCards()
    {
        float footerY = WindowHeight - FooterBand;
        // The gap term is clamped at zero so a count of 0 gives total 0, not a negative width.
        float total = _count * CardWidth + Math.Max(0, _count - 1) * CardGap;
        float left = MathF.Round((WindowWidth - total) / 2);
        // With 3 cards the row is 3*480 + 2*36 = 1512 wide, so left = (1640 - 1512) / 2 = 64. With
        // 1 card, left = 580. The footer rule sits at 820 - 68 = 752, so top = 112 + (752 - 112 -
        // 580) / 2 = 142. Rounding keeps cards on whole pixels.
        float top = MathF.Round(ContentTop + (footerY - ContentTop - CardHeight) / 2);
        // Hidden cards are positioned too, so a later SetCount only has to toggle visibility and
        // relayout.
        for (int i = 0; i < _cards.Count; i++)
        {
            _cards[i].Position = new GV(left + i * (CardWidth + CardGap), top);
            _cards[i].Size = new GV(CardWidth, CardHeight);
        }
    }

    /// <summary>
    /// Equalizes the shown cards' description block to the common maximum height
    /// of their wrapped descriptions.
    /// </summary>
    internal void FitDescriptions()
    {
        float fit = 0;
        // Only the shown cards count toward the maximum. Call this after SetCount and after the
        // descriptions have wrapped, or the heights are stale.
        for (int i = 0; i < _count; i++) fit = MathF.Max(fit, _cards[i].DescriptionHeight);
        for (int i = 0; i < _count; i++) _cards[i].BodyHeight = fit;
    }

    internal void SetPrompts(IReadOnlyList<Prompt> prompts)
    {
        // The prompts are copied, so PromptsText and the bar keep this set even if the caller
        // later reuses its list.
        _shown.Clear();
        _shown.AddRange(prompts);
        Prompts.SetPrompts(_shown);
    }

    internal string PromptsText => string.Join(", ", _shown.Select(p => p.Label));
}
