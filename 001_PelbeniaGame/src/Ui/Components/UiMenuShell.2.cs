using System;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>The frame a full-screen menu is built on: the window with its tab label and header band, the content area, the button prompt strip, the character footer and a save spinner beside the tab label. A menu without subtitles moves the content up into the header band. The footer is laid out differently in portrait mode. When the footer is hidden, only the prompt band is kept at the bottom.</summary>
[Tool, GlobalClass]
public partial class UiMenuShell : Control
{
    public const string ScenePath = "res://Ui/Components/MenuShell.tscn";

    /// <summary>The height of the bottom band while the character footer is shown.</summary>
    public const float FooterBand = 105f;

    /// <summary>The height above the bottom edge of the footer rule to the right of the party frame.</summary>
    public const float PartyBand = 119f;

    private Control _footerLine;
    private Control _footerLineRight;
    private UiSaveSpinner _saveSpinner;
    private const float SaveSpinnerLeft = 44f;
    private bool _footerPortrait;
    private float _contentTop;

    public UiPanel Window { get; private set; }
    public UiText TabName { get; private set; }
    public UiTabStrip Tabs { get; private set; }
    public UiHeaderBand Header { get; private set; }
    public Control Content { get; private set; }
    public UiPromptBar Prompts { get; private set; }
    public UiCharacterFooter Footer { get; private set; }

    public float FooterHeight { get; private set; } = FooterBand;

    public static UiMenuShell Create() => GD.Load<PackedScene>(ScenePath).Instantiate<UiMenuShell>();

    /// <summary>Centre the tab label across the window.</summary>
    public void CentreTabName()
    {
        if (TabName == null)
            return;

        TabName.AnchorRight = 1f;
        TabName.OffsetRight = -TabName.OffsetLeft;
    }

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

        // In the editor, nothing is wired or added, so the scene stays as authored.
        if (Engine.IsEditorHint() || Window == null)
            return;

        // The authored content top is kept so SubtitleBand can raise and restore it repeatedly.
        _contentTop = Content?.OffsetTop ?? 0f;
        if (Prompts != null)
        {
            Prompts.CentreVertically = true;
            Prompts.Vertical = false;
            // A prompt strip whose minimum size changes can change the band height when the footer
            // is hidden.
            Prompts.MinimumSizeChanged += LayFooter;
        }
        if (TabName != null)
        {
            // The spinner is centred on the tab label's vertical middle at its reference size.
            var barTop = (TabName.OffsetTop + TabName.OffsetBottom) / 2f;
            var barSize = UiSaveSpinner.ReferenceSize.Y / 2f;
            _saveSpinner = new UiSaveSpinner
            {
                Name = "SaveSpinner",
                OffsetLeft = SaveSpinnerLeft,
                OffsetRight = SaveSpinnerLeft + UiSaveSpinner.ReferenceSize.X,
                OffsetTop = barTop - barSize,
                OffsetBottom = barTop + barSize,
            };
            Window.AddChild(_saveSpinner);
        }
        if (Footer != null)
        {
            Footer.VisibilityChanged += LayFooter;
            // Rules are laid again whenever the footer or party frame resorts or changes
            // visibility, since the frame position moves.
            Footer.SortChildren += LayFooterLines;
            if (Footer.Party is { } party)
            {
                party.SortChildren += LayFooterLines;
                party.VisibilityChanged += LayFooterLines;
            }
        }
        LayFooter();
    }

    /// <summary>How much taller the content area is than when the character footer is shown.</summary>
    public float ContentGrow => FooterBand - FooterHeight;

    public event Action FooterLaid;

    private void LayFooter()
    {
        if (Window == null)
            return;

        // With the footer hidden, the band shrinks to what the prompt strip needs; otherwise it
        // stays at FooterBand.
        var band = Footer == null || !Footer.Visible ? UiHintsFooter.Band(Prompts, FooterBand) : FooterBand;
        FooterHeight = band;
        if (Content != null)
            Content.OffsetBottom = -(band + 2f);
        if (_footerLine != null)
        {
            // The rule is 4 high and sits directly on top of the band.
            _footerLine.OffsetTop = -(band + 4f);
            _footerLine.OffsetBottom = -band;
        }
        if (_footerLineRight != null)
        {
            _footerLineRight.OffsetTop = -(PartyBand + 4f);
            _footerLineRight.OffsetBottom = -PartyBand;
        }
        if (Prompts != null)
        {
            Prompts.OffsetTop = -band;
            Prompts.OffsetBottom = 0f;
        }
        if (Footer != null && _footerPortrait)
        {
            var lay = band - 2f;
            // In portrait the party frame is centred vertically in the band less its 2-pixel
            // inset.
            var shown = MathF.Round((lay - UiPartySwitcher.CompactShownSize.Y) / 2f);
            Footer.Lay(lay, shown);
            Footer.OffsetBottom = -2f;
            Footer.OffsetTop = -2f - lay;
        }
        else if (Footer != null)
        {
            var shown = MathF.Round(20f);
            // Landscape layout adds the rule, inset and shown height to the band and removes 4;
            // with band 105 and shown 20 that is 124.
            Footer.Lay(band + 1f + 2f + shown - 4f, shown);
            Footer.OffsetBottom = -2f;
            Footer.OffsetTop = -2f - shown - 150f;
        }
        // Rules are placed after the footer so they use its updated position.
        LayFooterLines();
        FooterLaid?.Invoke();
    }

    private void LayFooterLines()
    {
        if (Window == null || _footerLine == null)
            return;

        var frame = Footer is { Visible: true } footer ? footer.Party?.ShownFrame : null;
        var beside = !_footerPortrait && frame != null && frame.IsVisibleInTree();
        if (_footerLineRight != null)
            _footerLineRight.Visible = beside;
        if (!beside)
        {
            _footerLine.OffsetRight = 0f;
            return;
        }
        // Maps the party frame's canvas transform into the window's local space, so the footer
        // rules stop at its left edge and resume at its right.
        var local = Window.GetGlobalTransformWithCanvas().AffineInverse() * frame.GetGlobalTransformWithCanvas();
        var start = MathF.Round(local.Origin.X);
        var end = MathF.Round(local.Origin.X + frame.Size.X);
        // OffsetRight is measured from the window's right edge, so an x of 300 in a 1280-wide
        // window gives -980.
        _footerLine.OffsetRight = start - Window.Size.X;
        if (_footerLineRight != null)
            _footerLineRight.OffsetLeft = end;
    }

    public bool FooterPortrait
    {
        get => _footerPortrait;
        set
        {
            // Unchanged values are skipped so the footer is not relaid needlessly.
            if (_footerPortrait == value)
                return;
            _footerPortrait = value;
            if (Footer != null)
                Footer.Compact = value;
            LayFooter();
        }
    }

    private bool _subtitleBand = true;

    public bool SubtitleBand
    {
        get => _subtitleBand;
        set
        {
            _subtitleBand = value;
            if (Header != null)
            {
                Header.BottomLine = value;
                if (!value)
                    Header.Title = "";
            }
            if (Content != null)
                Content.OffsetTop = value ? _contentTop : _contentTop - (HeaderHeight - 2f);
        }
    }

    /// <summary>
    /// Uses the larger of the authored height and the header's minimum height, so a grown header is
    /// respected.
    /// </summary>
    private float HeaderHeight => Header != null
        ? MathF.Max(Header.OffsetBottom - Header.OffsetTop, Header.GetCombinedMinimumSize().Y)
        : 0f;

    /// <summary>Place a control in the header's band, inset from its top and bottom edges; a view switch shows its prompt on the right.</summary>
    public void PlaceInHeader(Control control)
    {
        if (control is UiViewSwitch side)
            side.PromptAtRight = true;
        if (Header == null)
            return;
        // Offsets are relative to the content area, so the header top is expressed from the stored
        // content top.
        var bandTop = Header.OffsetTop - _contentTop;
        control.OffsetTop = bandTop + 2f;
        control.OffsetBottom = bandTop + HeaderHeight - 2f;
    }

    /// <summary>Draw the prompt strip and tab switches with the given glyph set.</summary>
    public void UseGlyphs(Pelbenia.Game.Gui.Prompts.PromptGlyphs glyphs)
    {
        if (Tabs != null)
            Tabs.Glyphs = glyphs;
        if (Prompts != null)
            Prompts.Glyphs = glyphs;
    }
}
