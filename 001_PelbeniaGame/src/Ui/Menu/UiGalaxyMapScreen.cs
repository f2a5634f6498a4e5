using System.Text;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.CharGen;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

// ── Galaxy Map ───────────────────────────────────────────────────────
// The destination browser — a node over Ui/Menu/GalaxyMapScreen.tscn: a list of
// destinations, the sector chart with its markers, a preview of the selected
// destination (framed by UiFramedView), its description and the prompt bar.
public partial class UiGalaxyMapScreen : Control
{
    /// <summary>The scene this node is; <see cref="Create" /> loads it.</summary>
    public const string ScenePath = "res://Ui/Menu/GalaxyMapScreen.tscn";

    /// <summary>The preview's camera bulge.</summary>
    public const float PreviewBulge = 36f;

    UiText _title = null!;
    readonly List<Prompt> _shown = new(2);

    public UiItemList List { get; private set; } = null!;
    public Control ChartHost { get; private set; } = null!;
    public UiGalaxyMarkers Markers { get; private set; } = null!;
    public Control PreviewHost { get; private set; } = null!;
    public UiDescriptionPanel Description { get; private set; } = null!;
    public UiPromptBar Prompts { get; private set; } = null!;

    /// <summary>Loads the screen from its scene.</summary>
    public static UiGalaxyMapScreen Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiGalaxyMapScreen>();

    public override void _Ready()
    {
        _title = GetNode<UiText>("Window/Title");
        List = GetNode<UiItemList>("Window/List");
        ChartHost = GetNode<Control>("Window/Chart");
        Markers = GetNode<UiGalaxyMarkers>("Window/Markers");
        PreviewHost = GetNode<Control>("Window/Preview");
        Description = GetNode<UiDescriptionPanel>("Window/Description");
        Prompts = GetNode<UiPromptBar>("Window/PromptsBox/Prompts");
        // The prompt bar is looked up first, since it has to exist before it can be handed to the
        // footer.
        UiHintsFooter.Attach(GetNode<Control>("Window"), GetNode<Control>("Window/PromptsBox"), Prompts, null, null);
        Prompts.Clickable = true;
        List.ScreenFocus = true;
        List.Interactive = true;
    }

    public override void _ExitTree()
    {
        // Godot calls this as the node leaves the tree, and it drops the glyph source from both
        // the prompt bar and the description panel, so neither keeps pointing at it once the
        // screen is gone.
        Prompts.Glyphs = null;
        Description.Glyphs = null;
    }

    internal PromptGlyphs Glyphs
    {
        set
        {
            Prompts.Glyphs = value;
            Description.Glyphs = value;
        }
    }

    internal void SetTitle(string title) => _title.Text = title;
    internal string Title => _title.Text;

    /// <summary>The framed view the screen renders into, filling the host.</summary>
    internal static UiFramedView AddView(Control host, float bulge)
    {
        var view = new UiFramedView(null, bulge, 14f) { Name = "View" };
        host.AddChild(view);
        view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return view;
    }

    /// <summary>The prompt bar's entries, replacing the ones shown before.</summary>
    internal void SetPrompts(IReadOnlyList<Prompt> prompts)
    {
        // The bar gets this screen's own list and not the caller's, so PromptsText always lists
        // exactly what was last handed to the bar, even if the caller later changes its list.
        _shown.Clear();
        _shown.AddRange(prompts);
        Prompts.SetPrompts(_shown);
    }

    /// <summary>The prompt bar's shown words, in order, greyed out ones as "(greyed)".</summary>
    internal string PromptsText
    {
        get
        {
            var builder = new StringBuilder();
            foreach (var prompt in _shown)
                builder.Append(builder.Length > 0 ? ", " : "").Append(prompt.Label).Append(prompt.Disabled ? "(greyed)" : "");

            return builder.ToString();
        }
    }

    /// <summary>A control's rectangle on screen.</summary>
    internal static Rect2 WindowRect(Control control)
    {
        // The transform here includes the canvas, so both the origin and the size come out in
        // screen pixels. At scale 2, a 100×50 control is reported as 200×100.
        var transform = control.GetGlobalTransformWithCanvas();
        return new(transform * Vector2.Zero, transform.Scale * control.Size);
    }

    /// <summary>
    /// Invariant formatting with no decimals. A rect at (10.4, 20.6) of size 300×200 reads
    /// "10,21,300,200" in any culture.
    /// </summary>
    internal static string Rect(Rect2 r) =>
        FormattableString.Invariant($"{r.Position.X:0},{r.Position.Y:0},{r.Size.X:0},{r.Size.Y:0}");
}
