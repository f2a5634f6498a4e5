using System;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Bordered window shell around a menu (design-docs/ui.md &#167;Windows). Header band with the tab name
/// and the view switcher; footer prompt bar. Content fills the area between and is dimmed while a
/// view-switch request holds focus.
///
/// <b>Window and tabs share one surface</b> (image 72). On top-level menus the orchestrator marks the
/// host tab-capable and switches to strip mode: the cream card opens downward from y 20, the tab name
/// becomes the window title, and the strip's tabs sit on the cream header band - so the selected
/// tab's fill <i>is</i> the title plate. No H rules in that header; only the text rule at y 66 and the
/// sloped T outlines under the inactive labels. Dialogs and other non-tab windows keep the classic
/// card at negative margins, whose own H rules are drawn there.
/// </summary>
[GlobalClass, Tool]
public partial class UiMenuShell : Control
{
    public const string ScenePath = "res://Ui/Components/MenuShell.tscn";
    public UiPanel Window { get; private set; }
    public UiText TabName { get; private set; }
    public UiTabStrip Tabs { get; private set; }
    public UiHeaderBand Header { get; private set; }
    public Control Content { get; private set; }
    public UiPromptBar Prompts { get; private set; }

    /// <summary>
    /// The footer's party card, when this menu has one (image 50). Attached to characters surfaces
    /// only; it supplies the footer height the menu reserves.
    /// </summary>
    public UiCharacterFooter Footer { get; private set; }

    /// <summary>
    /// Height of the footer band the menu reserves. Reported so the header band can match it and the two
    /// corner blocks line up - the header band lives on this shell, not on the footer.
    /// </summary>
    public float FooterHeight { get; private set; } = FooterBand;

    /// <summary>How far below the content bottom line the content region ends, before the footer band bottom.</summary>
    public float ContentGrow { get { return FooterBand - FooterHeight; } }

    public static UiMenuShell Create()
    {
        return GD.Load<PackedScene>(ScenePath).Instantiate<UiMenuShell>();
    }

    /// <summary>
    /// Leave strip mode and centre the title on the classic card header; the footer is re-laid to match.
    /// </summary>
    public void CentreTabName()
    {
        if (TabName == null)
        {
            return;
        }
        // Both flags are set before LayHeader reads them. LayFooter must follow, because
        // StepFooter depends on _headerTabs.
        _headerTabs = false;
        _centredTitle = true;
        LayHeader();
        LayFooter();
    }

    // The cream header band the tabs live on, read out of the packed scene (design-docs/ui.md &#167;Menu
    // header, image 72). Both families run: menu scenes that call CentreTabName centre the title on the
    // band; the others lay it out in strip mode.
    bool _centredTitle;
    /// <summary>
    /// The shell starts in strip mode and leaves it only through CentreTabName.
    /// </summary>
    bool _headerTabs = true;
    Rect2 _tabNameRect;
    Rect2 _tabsRect;
    Rect2 _spinnerRect;
    float _windowRadius;
    HorizontalAlignment _tabNameAlign;

    /// <summary>Title x, inside the band's sloped left corner.</summary>
    const float TitleInset = 32;
    /// <summary>Gap between the title's natural end and the first tab's flat.</summary>
    const float TitleTail = 32;
    /// <summary>Strip margin under the H rule at x 26..304 - 20 left, 26 right of the 330 wide window.</summary>
    const float StripInset = 10;
    /// <summary>The narrower glyphful right inset - glyphs, then a gap to the rule's end.</summary>
    const float GlyphInset = 24;
    /// <summary>Gap between the last tab and the save spinner (design-docs/ui.md &#167;Saving, image 117).</summary>
    const float SpinnerGap = 14;
    /// <summary>Footer band above the shell's bottom (resource) or above prompts (dialog-only); design-docs/ui.md &#167;Footer.</summary>
    public const float FooterBand = 105;
    /// <summary>Character footer: name band + party band above the bottom (game over).</summary>
    public const float PartyBand = 119;

    /// <summary>The footer's top white frame line, which turns into the stats outline's top line while it is shown.</summary>
    Control _footerLine;
    /// <summary>Post-swap bottom line, starting just past the panel's right edge (design-docs/races.md &#167;Party footer).</summary>
    Control _footerLineRight;
    /// <summary>The save indicator on the header band (image 117).</summary>
    UiSaveSpinner _saveSpinner;
    /// <summary>Left edge of the save spinner - 44, just inside the header band's sloped corner (image 117).</summary>
    const float SaveSpinnerLeft = 44;
    /// <summary>Authored slot right edge on the footer's line - the design-size value when no swap points have been passed.</summary>
    float _footerRight;
    /// <summary>Button's clear space around its points: the bands' own 12 padding.</summary>
    const float SwapGap = 12;
    /// <summary>The footer's outline, present only while this menu shows one (image 76).</summary>
    UiStepRule _footerStep;
    /// <summary>Height of the cream name band. Resource stats menus (equip, magic, use): the two
    /// bands bottom-align, and the name band's extra height rises past the stats block.</summary>
    float _nameBand;
    /// <summary>Padding strings around the name text - the party band's width rule (54) less both padding edges (10).</summary>
    const float NamePadding = 20;
    /// <summary>Left padding of the stat text inside the outline - 44 from the dark-band edge less the
    /// outline's x 10.</summary>
    const float NameInset = 28;
    /// <summary>Gap between the band's top line and the sloped corner above the name text.</summary>
    const float CompactGap = 12;
    /// <summary>Layout the two-band corner block as the compact party footer, not the name-stats step.</summary>
    bool _footerPortrait;
    /// <summary>Y of <see cref="Content"/>'s top edge in footer-less mode, read from the scene.</summary>
    float _contentTop;

    public override void _Ready()
    {
        Window = GetNodeOrNull<UiPanel>("Window");
        TabName = GetNodeOrNull<UiText>("Window/TabName");
        Tabs = GetNodeOrNull<UiTabStrip>("Window/Tabs");
        Header = GetNodeOrNull<UiHeaderBand>("Window/Header");
        Content = GetNodeOrNull<Control>("Window/Content");
        Prompts = GetNodeOrNull<UiPromptBar>("Window/Prompts");
        Footer = GetNodeOrNull<UiCharacterFooter>("Window/Footer");
        _footerLine = GetNodeOrNull<Control>("Window/FooterLine");
        _footerLineRight = GetNodeOrNull<Control>("Window/FooterLineRight");

        // In the editor, only node references are resolved; no children are added and no events
        // are hooked.
        if (Engine.IsEditorHint() || Window == null)
        {
            return;
        }
        // Saved once, so SubtitleBand always shifts from the authored top and repeated toggles
        // don't drift.
        _contentTop = Content?.OffsetTop ?? 0;
        if (Prompts != null)
        {
            // Glyph centring per design-docs/prompt-bar.md &#167;Placement; the footer re-lays itself after.
            Prompts.CentreVertically = true;
            Prompts.Vertical = false;
            Prompts.MinimumSizeChanged += LayFooter;
        }
        if (TabName != null)
        {
            // The save spinner sits left-centred on the band, between the title and the tabs.
            float mid = (TabName.OffsetTop + TabName.OffsetBottom) / 2;
            float half = UiSaveSpinner.ReferenceSize.Y / 2;
            _saveSpinner = new UiSaveSpinner
            {
                Name = "SaveSpinner",
                OffsetLeft = SaveSpinnerLeft,
                OffsetRight = SaveSpinnerLeft + UiSaveSpinner.ReferenceSize.X,
                OffsetTop = mid - half,
                OffsetBottom = mid + half,
            };
            Window.AddChild(_saveSpinner);
            // The authored rects are snapshotted before the first LayHeader moves them, so classic
            // mode can restore them exactly.
            _spinnerRect = Offsets(_saveSpinner);
            _tabNameRect = Offsets(TabName);
            _tabNameAlign = TabName.Align;
            // The tabs' left edge depends on the title's width, so a text change re-lays the
            // header.
            TabName.MinimumSizeChanged += LayHeader;
        }
        if (Tabs != null)
        {
            _tabsRect = Offsets(Tabs);
            Tabs.MinimumSizeChanged += LayHeader;
            // Showing or hiding the strip changes the reserved tab width.
            Tabs.VisibilityChanged += LayHeader;
        }
        // The authored radius is kept because strip mode overwrites Window.Radius.
        _windowRadius = Window.Radius;
        // The character footer's rise step, drawn on the window as the resource menus' TabName rule is
        // (design-docs/ui.md &#167;Windows &gt; character footer, images 94 / 76).
        _footerStep = new UiStepRule { Name = "FooterStep", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        Window.AddChild(_footerStep);
        _footerStep.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        LayHeader();

        if (Footer != null)
        {
            // Designer value - what the button returns to when its points are cleared.
            _footerRight = Footer.OffsetRight;
            Control swap = Footer.Party?.Swap;
            if (swap != null)
            {
                swap.VisibilityChanged += LayFooter;
                swap.MinimumSizeChanged += LayFooter;
            }
            Footer.Shown += LayFooter;
            Footer.VisibilityChanged += LayFooter;
            // Sorting re-lays only the lines, because LayFooter resizes the footer and that could
            // queue yet another sort.
            Footer.SortChildren += LayFooterLines;
            UiPartySwitcher party = Footer.Party;
            if (party != null)
            {
                party.SortChildren += LayFooterLines;
                party.VisibilityChanged += LayFooterLines;
            }
        }
        LayFooter();
    }

    void LayHeader()
    {
        if (Window == null || TabName == null)
        {
            return;
        }
        UiTabStrip strip = Tabs;
        bool stripShown = strip != null && strip.Visible;

        // The snapshot's H rule is six pixel rows - at x 27..30 - the H rule, between the band's bottom line at y 66 and the
        // footer frame at 85 (design-docs/ui.md &#167;Menu header).
        if (Tabs != null)
        {
            // In strip mode the tabs sit on the window's header band, so they drop their own
            // frame.
            Tabs.Framed = !_headerTabs;
        }
        Window.Radius = _headerTabs ? 10f : _windowRadius;

        if (!_headerTabs)
        {
            Window.SetHeaderTabs(-1, 0);
            // This restores what strip mode overrides: the authored alignment and rect.
            TabName.Align = _tabNameAlign;
            Place(TabName, _tabNameRect);
            if (_centredTitle)
            {
                // For a menu that centres its title: the name sits at its author value, so
                // the group lands on the band's centre - left edge shared with the tabs.
                TabName.AnchorRight = 1;
                // With the right anchor at 1, mirroring the left offset centres the title's box on
                // the window. OffsetLeft 40 ends it 40 in from the right edge.
                TabName.OffsetRight = -TabName.OffsetLeft;
            }
            if (Tabs != null)
            {
                Place(Tabs, _tabsRect);
            }
            if (_saveSpinner != null)
            {
                Place(_saveSpinner, _spinnerRect);
            }
            return;
        }

        // The band's corner cut is a one-block staircase starting at the flat, so the title's block
        // is offset right of the band's flat edge by how far the cut has retreated at its own height
        // (design-docs/ui.md &#167;Menu header - the cut is the staircase's kind).
        const float tabsY = 62;
        float titleW = TabName.GetCombinedMinimumSize().X;
        float titleH = _tabNameRect.Size.Y;
        TabName.Align = HorizontalAlignment.Left;
        // A zero right anchor makes OffsetRight an absolute x again, undoing the centred-title
        // anchor.
        TabName.AnchorRight = 0;
        const float titleY = 72;
        // For example, titleH 24 spans y 60..84, centred on y 72, starting at x 32.
        Place(TabName, new Rect2(TitleInset, titleY - titleH / 2, titleW, titleH));

        // First tab's flat: a gap after the title at its corner height.
        float tabsLeft = TitleInset + titleW + TitleTail;
        float winW = 0;

        if (Tabs != null && stripShown)
        {
            float tabsW = Tabs.GetCombinedMinimumSize().X;
            float tabsH = _tabsRect.Size.Y;
            // The glyphful frame's right inset (design-docs/ui.md &#167;Menu header) - the arrows
            // draw outside the rule's end.
            PromptGlyphs glyphs = Tabs.Glyphs;
            // A null glyph set counts as non-controller and takes the 10 inset.
            float rightInset = glyphs is { Mode: InputModeKind.Pad } ? GlyphInset : StripInset;
            // For example, a keyboard strip 200 wide spans -210..-10 and winW becomes 220.
            Tabs.OffsetLeft = -(rightInset + tabsW);
            Tabs.OffsetRight = -rightInset;
            Tabs.OffsetTop = tabsY - tabsH / 2;
            Tabs.OffsetBottom = tabsY + tabsH / 2;
            // This stays 0 when the strip is missing or hidden, so no tab width is reserved.
            winW = rightInset + tabsW + rightInset;
        }
        Window.SetHeaderTabs(tabsLeft, winW);

        if (_saveSpinner != null)
        {
            // One gap after the last tab's flat, left-centred on the band's text line; the fill hides
            // itself when the spinner is hidden, so the slot stays reserved while a save is pending.
            Vector2 size = UiSaveSpinner.ReferenceSize;
            // The left edge is not rounded. tabsLeft 164 puts the spinner at 192.3.
            float left = tabsLeft + 14.3f + SpinnerGap;
            float top = 41 - size.Y / 2;
            Place(_saveSpinner, new Rect2(left, top, size.X, size.Y));
        }
    }

    static Rect2 Offsets(Control control)
    {
        // Offsets and Place are inverses, so a rect snapshotted with Offsets restores the control
        // exactly.
        return new Rect2(control.OffsetLeft, control.OffsetTop,
            control.OffsetRight - control.OffsetLeft, control.OffsetBottom - control.OffsetTop);
    }

    static void Place(Control control, Rect2 rect)
    {
        control.OffsetLeft = rect.Position.X;
        control.OffsetTop = rect.Position.Y;
        control.OffsetRight = rect.End.X;
        control.OffsetBottom = rect.End.Y;
    }

    /// <summary>Growth of the content region's bottom edge past the post-swap bottom line. Negative:
    /// the content ends in the band above the bottom line (resource stats menus), the name corner's
    /// footprint already reserved.</summary>
    public float NameBlockRise
    {
        // For example, name band 113 over FooterHeight 105 gives 8. It is zero outside the step
        // footer.
        get { return StepFooter ? _nameBand - FooterHeight : 0; }
    }

    /// <summary>
    /// True only in strip mode with a visible footer.
    /// </summary>
    bool StepFooter { get { return _headerTabs && Footer is { Visible: true }; } }

    /// <summary>Lay the party surface as the gapped two-band corner block (design-docs/races.md &#167;Party
    /// footer, image 50). Only makes sense while the party footer is showing.</summary>
    public bool FooterPortrait
    {
        get { return _footerPortrait; }
        set
        {
            // Unchanged values skip both Compact and the relayout.
            if (_footerPortrait == value)
            {
                return;
            }
            _footerPortrait = value;
            if (Footer != null)
            {
                Footer.Compact = value;
            }
            LayFooter();
        }
    }

    /// <summary>
    /// Whether the card header shows a subtitle line (journal). Turning it off deletes the Header band
    /// and shifts the content up over the space it left (design-docs/ui.md &#167;Menu header).
    /// </summary>
    public bool SubtitleBand
    {
        get { return _subtitleBand; }
        set
        {
            _subtitleBand = value;
            if (Header != null)
            {
                Header.BottomLine = value;
                if (!value)
                {
                    Header.Title = "";
                }
            }
            if (Content != null)
            {
                // For example, HeaderHeight 30 and _contentTop 80 move the top to 52.
                Content.OffsetTop = value ? _contentTop : _contentTop - (HeaderHeight - 2);
            }
        }
    }

    bool _subtitleBand = true;

    /// <summary>Height of the card header band; zero when the shell has none (menus built on it).</summary>
    float HeaderHeight
    {
        // The larger of the authored height and the minimum size, so a header grown by its content
        // counts in full.
        get { return Header != null ? MathF.Max(Header.OffsetBottom - Header.OffsetTop, Header.GetCombinedMinimumSize().Y) : 0; }
    }

    /// <summary>
    /// Re-hang <paramref name="control"/> from the corner-block stack on the card header, taking the
    /// header's place (view switch, save spinner). The footer reads the stack's position at its next
    /// layout pass, so the party surface's top edge tracks the header's.
    /// </summary>
    public void PlaceInHeader(Control control)
    {
        // The prompt side is set even when there is no header band.
        if (control is UiViewSwitch switchControl)
        {
            switchControl.PromptAtRight = true;
        }
        if (Header == null)
        {
            return;
        }
        // y is relative to the content's top. Header top 80, _contentTop 80 and HeaderHeight 30
        // give 2..28.
        float y = Header.OffsetTop - _contentTop;
        control.OffsetTop = y + 2;
        control.OffsetBottom = y + HeaderHeight - 2;
    }

    /// <summary>
    /// Reused on every layout pass, so laying out allocates no new array.
    /// </summary>
    readonly Vector2[] _stepPoints = new Vector2[4];

    /// <summary>
    /// Re-lay the content bottom and the footer/header frame lines from the shown band's height (the
    /// prompt bar's measured height when the party footer is (not yet) visible, resets take the prompts
    /// region's natural height, design-docs/ui.md &#167;Footer). Lines read their anchors and track the band
    /// height. Idempotent.
    /// </summary>
    void LayFooter()
    {
        if (Window == null)
        {
            return;
        }
        // Five bands, three of them prompt bars, each measuring its own height (design-docs/ui.md &#167;Footer):
        // the tabbed party strip (image 50), the tabbed step footer (image 94), the frameless-dialog band, the
        // tabbed statistic-page footer (formation, image 48), and the 105 design floor elsewhere.
        bool promptBand = Footer == null || !Footer.Visible;
        bool step = StepFooter;
        if (Footer != null)
        {
            // The footer grows with its lines only in strip mode.
            Footer.GrowsWithLines = _headerTabs;
        }
        // The prompt band passes 105 to Band, the step footer measures the prompts alone, and any
        // other visible footer takes the fixed 105.
        float band = promptBand ? UiHintsFooter.Band(Prompts, FooterBand)
            : step ? UiHintsFooter.Band(Prompts) : FooterBand;
        // Name-stats menus (equip, magic, use) keep the prompt-only 105 band - their two-band corner
        // block rises past it (image 76); the footer itself knows which band it draws into.
        _nameBand = step ? MathF.Max(band, MathF.Ceiling(Footer.TextBlock().Y) + 40) : 0;
        if (step && _footerPortrait)
        {
            // The portrait card needs room for its compact size plus the glyph inset.
            _nameBand = MathF.Max(_nameBand, UiPartySwitcher.CompactShownSize.Y + GlyphInset);
        }
        // This is set before the lines are laid, since LayFooterLines, ContentGrow and
        // NameBlockRise all read it.
        FooterHeight = band;

        if (Content != null)
        {
            // Offsets here are measured up from the window's bottom. Band 105 ends the content at
            // -107.
            Content.OffsetBottom = -(band + 2);
        }
        if (_footerLine != null)
        {
            // A 4 high line sitting right on the band's top: -109..-105 for band 105.
            _footerLine.OffsetTop = -(band + 4);
            _footerLine.OffsetBottom = -band;
        }
        if (_footerLineRight != null)
        {
            // This stays at PartyBand whatever the measured band is: -123..-119.
            _footerLineRight.OffsetTop = -(PartyBand + 4);
            _footerLineRight.OffsetBottom = -PartyBand;
        }
        if (Prompts != null)
        {
            Prompts.OffsetTop = -band;
            Prompts.OffsetBottom = 0;
        }
        if (Footer != null && _footerPortrait)
        {
            // The two-band corner block grown to the compact footprint (image 124): the compact card
            // sits centred in the name band's height.
            float nameH = (step ? _nameBand + 2 : band) - 2;
            float cardY = MathF.Round((nameH - UiPartySwitcher.CompactShownSize.Y) / 2);
            Footer.Lay(nameH, cardY);
            Footer.OffsetBottom = -2;
            Footer.OffsetTop = -2 - nameH;
        }
        else if (Footer != null && step)
        {
            // Lay the party band over its name band (image 94) - the corner block's bands share their
            // width, pad clear of the rim, and sit in the content child's gap (design-docs/ui.md
            // &#167;Windows > character footer). The card protects its own corner cut, so the panel edge stays
            // square (image 76).
            float namePad = MathF.Round(NamePadding);
            Footer.Lay(_nameBand + 2 - 2, namePad);
            Footer.OffsetBottom = -2;
            Footer.OffsetTop = -2 - MathF.Max(namePad + 150, _nameBand + 2);
        }
        else if (Footer != null)
        {
            // Prompt-only 105 band: the band's second rule at y 25 - OffsetBottom row - sits at the
            // panel's own right bottom corner (x band + 75), so the panel's right edge aligns with it
            // and both run exactly to the window's edge (image 27).
            float footerPad = MathF.Round(NamePadding);
            // For example, band 105 and padding 20 give Lay(124, 20) and OffsetTop -172.
            Footer.Lay(band + 1 + 2 + footerPad - 4, footerPad);
            Footer.OffsetBottom = -2;
            Footer.OffsetTop = -2 - footerPad - 150;
        }
        // The swap is placed before the lines, because the lines read the shown frame's position
        // after the swap gap changes.
        PlaceSwap(step);
        LayFooterLines();
        // Raised last, so listeners see the finished footer and line positions.
        FooterLaid?.Invoke();
    }

    /// <summary>A menu's prompt bar can hang off the footer's panel edge; buttons listen so the
    /// lines that start at the panel edge follow.</summary>
    public event Action FooterLaid;

    /// <summary>
    /// Grow/unwind the party footer for its slot button (image 126): unpended, the slot lands in the
    /// button's own pocket at the designer's right edge (unchanged); with points, the footer is widened
    /// to fit the button plus the glyph inset, and the slot gap is split evenly around the button.
    /// </summary>
    void PlaceSwap(bool step)
    {
        UiPartySwitcher party = Footer?.Party;
        if (party == null)
        {
            return;
        }
        float width = party.SwapWidth;
        // With no step footer or no swap width, the gap is cleared and the designer's right edge
        // is restored.
        if (!step || width <= 0)
        {
            party.SetSwapGap(null);
            Footer.OffsetRight = _footerRight;
            return;
        }
        // The width stays at least the designer's own right offset, taken as a magnitude. For
        // example, _footerRight -60 and width 40 give width0 66, gap floor((66-2-40)/2) = 12 and
        // OffsetRight -14.
        float width0 = MathF.Max(-_footerRight, width + GlyphInset + 2);
        float scale = MathF.Floor((width0 - 2 - width) / 2);
        party.SetSwapGap(scale);
        Footer.OffsetRight = -width0 + scale + width;
    }

    /// <summary>
    /// Relayout the footer's lines after a swap, a collapse or a height change (design-docs/races.md
    /// &#167;Swapping): the top line ends at the slot button's anchor region's left edge, the post-swap bottom
    /// line spans that edge to the footer's right frame line (alignment carried over without redesign),
    /// and the header's stats outline rides the same post-swap line while a character footer shows.
    /// Idempotent, so re-running on minimum-size changes is safe.
    /// </summary>
    void LayFooterLines()
    {
        if (Window == null || _footerLine == null)
        {
            return;
        }
        UiCharacterFooter footer = Footer;
        Control shown = footer is { Visible: true } ? footer.Party?.ShownFrame : null;
        // The compact portraits widen the panel past the block's pad, so its signature post-swap line
        // is drawn at any width - gaps included (image 50, design-docs/races.md &#167;Party footer). The step footer ends its own
        // top line with its rule's foot (design-docs/ui.md &#167;Windows &gt; character footer).
        bool line = !_footerPortrait && shown != null && shown.IsVisibleInTree();
        // A menu's prompt bar row collapses to zero height while everything is hidden (navigation) and
        // would collapse the lines anchored at its corners with it - hide the line with the view instead.
        if (_footerLineRight != null)
        {
            _footerLineRight.Visible = line;
        }
        // The points are the labels' frames full stop - one red line in or out, visible only while a
        // step rule shows (images 94, 76, 124); _footerLine keeps its anchor meaning between.
        bool stepLine = StepFooter && (line || _footerPortrait);
        _footerLine.Visible = !stepLine;
        if (_footerStep != null)
        {
            _footerStep.Visible = stepLine;
        }
        // The default end is the window's right frame. A visible post-swap line moves it to endX.
        float windowRight = Window.Size.X - 2;
        // Reset on every pass, so an end point left by an earlier swap never survives a pass where
        // the line is off. This keeps re-runs idempotent.
        _footerLine.OffsetRight = 0;
        if (line)
        {
            // Post-swap frame (image 89): ends at the button's anchor region (the footers.swap rect, a
            // failsafe where the slot is unreachable), the rule's from-right inset makes the whole-number
            // point - the y 431 / 429 edge.
            Transform2D toWindow = Window.GetGlobalTransformWithCanvas().AffineInverse() * shown.GetGlobalTransformWithCanvas();
            // The top line stops at the frame's left edge and the right line starts at its right
            // edge. Both are rounded to whole pixels.
            float endX = MathF.Round(toWindow.Origin.X);
            float swapLeft = MathF.Round(toWindow.Origin.X + shown.Size.X);
            // OffsetRight is measured from the window's right edge, so subtracting Size.X puts the
            // line's end at window x endX. For example, endX 200 in a 330 wide window gives -130.
            _footerLine.OffsetRight = endX - Window.Size.X;
            if (_footerLineRight != null)
            {
                _footerLineRight.OffsetLeft = swapLeft;
            }
            windowRight = endX;
        }
        if (stepLine && _footerStep != null)
        {
            // The rule runs from the text block's right edge (the panel's right inset, authored)
            // through the window's right frame line up to the slot's rule foot - its top end is its
            // own headspace above the foot. A slot with no live pocket, or none yet (failsafe), ends
            // at the name band.
            Control textBox = Footer?.TextBox;
            if (textBox != null)
            {
                float x0 = (Window.GetGlobalTransformWithCanvas().AffineInverse()
                    * textBox.GetGlobalTransformWithCanvas()).Origin.X + textBox.Size.X - Footer.TextBlock().X;
                float top = Window.Size.Y - (FooterHeight + 2);
                float nameTop = Window.Size.Y - (_nameBand + 2);
                // Half headspace, the rule's feet: left foot at the line, right foot half a rule's
                // height above it (images 94, 76, 124).
                float footX = MathF.Round(x0 - NameInset);
                // The slope moves left by 0.65 of the rise. For example, a 330 tall window with
                // band 105 and name band 113 gives top 223, nameTop 215 and footX0 5.2 left of
                // footX.
                float footX0 = footX - (top - nameTop) * 0.65f;
                // The outline runs along the band's top line from x 2, steps up to the name band's
                // top line, then runs right to windowRight.
                _stepPoints[0] = new Vector2(2, top);
                _stepPoints[1] = new Vector2(footX0, top);
                _stepPoints[2] = new Vector2(footX, nameTop);
                _stepPoints[3] = new Vector2(windowRight, nameTop);
                _footerStep.SetPoints(_stepPoints);
            }
        }
    }

    /// <summary>Hand the same prompt glyph set to the tab strip and the prompt bar.</summary>
    public void UseGlyphs(PromptGlyphs glyphs)
    {
        if (Tabs != null)
        {
            Tabs.Glyphs = glyphs;
        }
        if (Prompts != null)
        {
            Prompts.Glyphs = glyphs;
        }
    }
}
