using System;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The hover panel the launcher shows for words, states, labels and buttons.
/// <para>
/// A Control's own <c>TooltipText</c> is a <em>one-line</em> <c>Tooltip</c> — raising Godot's wrap
/// width never reached it, because the tool tip path sizes itself to its ideal width rather than
/// wrapping to the viewport. So a tooltip only beats that when it is built in
/// <c>_MakeCustomTooltip</c>, which is Godot's documented hook. <see cref="Make"/> builds the
/// panel: the first line is the bright title, any further line is the body.
/// <para>
/// Godot's tooltip colours are read from the <b>owning window's</b> theme — which for a
/// <c>PopupPanel</c> is <c>ThemeDB.ProjectTheme</c>, not ours. Anything not coloured here
/// rendered dark navy on black.
/// </para>
/// </para>
/// </summary>
public static class LauncherTooltip
{
    /// <summary>Widest the panel grows before the text wraps.</summary>
    public const int MaxWidth = 440;

    const int TitleSize = 15;
    const int BodySize = 14;

    /// <summary>
    /// Marks a body line as a warning: it is drawn amber and the sign itself is not shown.
    /// </summary>
    public const string WarningSign = "⚠ ";

    public static Control Make(string text)
    {
        // An empty or whitespace-only text returns a hidden control instead of null, so the hook
        // always hands Godot a node and no empty panel appears.
        if (string.IsNullOrWhiteSpace(text)) return new Control { Visible = false };

        var panel = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddThemeConstantOverride("separation", 4);

        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Blank lines are dropped; even so, line 0 stays the title, so a text that starts with
            // a newline has no title row.
            if (lines[i].Length == 0) continue;

            var title = i == 0;
            // Ordinal comparison matches the sign exactly, whatever the culture; only the prefix
            // including its trailing space counts as a warning.
            var warning = lines[i].StartsWith(WarningSign, StringComparison.Ordinal);
            var line = warning ? lines[i][WarningSign.Length..] : lines[i];
            var size = title ? TitleSize : BodySize;
            var font = LauncherAssets.Font(title ? 600 : 400);

            // Wide enough to set the line on its own, never past MaxWidth: a box that reserved
            // all of it would only ever hold one sentence
            var label = LauncherTheme.Label(line, size,
                title ? LauncherTheme.Text : warning ? LauncherTheme.Warn : LauncherTheme.Muted, wrap: true);
            // Replaces the default-weight font that Label() set, so the title and body can use
            // weights 600 and 400.
            label.AddThemeFontOverride("font", font);
            label.MouseFilter = Control.MouseFilterEnum.Ignore;

            // The 2px slack stops a line measured at its exact width from wrapping its last word.
            // Longer lines are capped at MaxWidth and wrap inside it.
            var width = font.GetStringSize(line, fontSize: size).X + 2f;
            label.CustomMinimumSize = new Vector2(Mathf.Min(width, MaxWidth), 0f);

            panel.AddChild(label);
        }
        return panel;
    }
}

/// <summary>
/// A mod's On switch, which wears its description as a tooltip when it has one, built by
/// <see cref="LauncherTooltip.Make"/>.
/// </summary>
public partial class ModToggle : CheckButton
{
    public override GodotObject _MakeCustomTooltip(string forText) => LauncherTooltip.Make(forText);
}

/// <summary>
/// A caption that shows its hover text in the same panel as <see cref="ModToggle"/>.
/// </summary>
public partial class TooltipLabel : Label
{
    public override GodotObject _MakeCustomTooltip(string forText) => LauncherTooltip.Make(forText);
}

/// <summary>
/// An icon that shows its hover text in the same panel as <see cref="ModToggle"/>.
/// </summary>
public partial class TooltipIcon : TextureRect
{
    public override GodotObject _MakeCustomTooltip(string forText) => LauncherTooltip.Make(forText);
}
