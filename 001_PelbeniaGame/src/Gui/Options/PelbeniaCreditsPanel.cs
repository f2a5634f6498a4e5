using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// Pelbenia's credits pane: the options frame with its list and Default button hidden,
/// the credits lines shown in the description list, coloured by kind - title and
/// warning lines in the title colour, the watermark footer faded, the rest in GUI
/// blue. Clicking the URL line opens the website in the system browser.
/// </summary>
public sealed class PelbeniaCreditsPanel : OptionsPanel
{
    /// <summary>
    /// Alpha for the watermark footer, so it reads dimmer than the other lines.
    /// </summary>
    private const float FooterAlpha = 0.6f;
    protected override string GuiName => "optfeedback";
    private GuiListBox? List => Find("LB_DESC") as GuiListBox;

    protected override void Build()
    {
        if (Find("LBL_TITLE") is { } title)
        {
            title.Text = Fit(() => PelbeniaCreditsText.ButtonText);
        }
        // The option list and the Default button have no use here.
        foreach (var name in new[] { "LB_OPTIONS", "BTN_DEFAULT" })
        {
            if (Find(name) is { } node)
            {
                // Hidden rather than removed, so lookups by these names still find the controls.
                node.Visible = false;
            }
        }
        if (List is not { } list)
        {
            return;
        }
        var header = Find("LBL_TITLE")?.LayoutTextColor ?? GuiControlNode.HoverYellow; // the title label's text colour, else hover yellow
        var rows = new List<GuiRow>(PelbeniaCreditsText.Lines.Count);
        // Stays -1 when no line is a URL, and then no click opens anything; with several URL lines
        // only the last one is kept.
        var link = -1; // the URL line's row, opened by a click
        foreach (var line in PelbeniaCreditsText.Lines)
        {
            if (line.Kind == CreditsLineKind.Link)
            {
                link = rows.Count;
            }
            Color color = line.Kind switch
            {
                CreditsLineKind.Title or CreditsLineKind.Heading => header,
                CreditsLineKind.Footer => new Color(GuiControlNode.GuiBlue, FooterAlpha),
                _ => GuiControlNode.GuiBlue,
            };
            rows.Add(new GuiRow(line.Text, null, color));
        }
        // Unlike the check lists, this list is filled once here and never rebuilt.
        list.SetRows(rows, false);
        list.RowClicked += index =>
        {
            if (index != link)
            {
                return;
            }
            GuiControlNode.PlaySound(0);
            ConsoleLog.Print("credits: open https://www.viewer-home.example");
            OS.ShellOpen("https://www.viewer-home.example"); // the system browser
        };
    }

    internal override void Opened()
    {
        base.Opened();
        ConsoleLog.Print($"options: credits shown ({PelbeniaCreditsText.Lines.Count} lines)");
    }

    public override bool HandleKey(InputEventKey key)
    {
        // Echo events are let through here, unlike in the check lists, so holding an arrow keeps
        // scrolling.
        if (key.Keycode is Godot.Key.Up or Godot.Key.Down)
        {
            // The arrows scroll the credits list.
            List?.ScrollBy(key.Keycode == Godot.Key.Up ? -1 : +1);
            return true;
        }
        return base.HandleKey(key);
    }
}
