using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The options hub shown while a game is in progress. It offers loading and saving, the build buttons, a
/// report-a-problem button and quitting to the main menu after a confirmation.
/// </summary>
public sealed class InGameOptionsHub : OptionsHubPanel
{
    // The buttons we modify, in their original order; the quit button sits below the last of them.
    private static readonly string[] Column = ["BTN_LOADGAME", "BTN_SAVEGAME", "BTN_GAMEPLAY", "BTN_FEEDBACK", "BTN_AUTOPAUSE", "BTN_GRAPHICS", "BTN_SOUND"];

    private readonly GameMenu _menu;

    public InGameOptionsHub(GameMenu menu)
    {
        _menu = menu;
    }

    protected override string GuiName => "optionsingame";

    /// <summary>
    /// A hovered button is kept as the starting selection, except BTN_EXIT. Otherwise Load Game is
    /// selected.
    /// </summary>
    protected override GuiControlNode InitialSelection =>
        View.Controls.FirstOrDefault(c => c.Hovered && c.Selectable && c.Definition.Type == GuiControlType.Button && c.Definition.Tag != "BTN_EXIT")
        ?? Find("BTN_LOADGAME");

    protected override void Build()
    {
        foreach ((string tag, int descriptionStrRef) in OptionsHubs.InGameButtons)
        {
            Describe(Find(tag), descriptionStrRef);
        }

        BuildLoadSave();

        // With the whole column and the quit button present, the column is squeezed into even rows so that the
        // build buttons, the report button and the quit button fit below it.
        List<GuiControlNode> column = [.. Column.Select(Find)];
        // The layout below uses fixed indices and the quit extent, so every button in the column
        // and quit must be present.
        if (!column.Any(b => b is null) && Find("BTN_QUIT") is { } quit)
        {
            // Row pitch example: if the column's first Top is 100, quit's Bottom is 400 and the
            // gap is 10, then (400 - 100 - 10) / (7 + 3) = 29. The three extra rows are the build
            // buttons, the report button and quit.
            GuiRect first = column[0].Definition.Extent, last = column[^1].Definition.Extent, q = quit.Definition.Extent;
            // If quit overlaps the last column button, the gap is clamped to 0 so the pitch is not
            // inflated.
            int gap = Math.Max(0, q.Top - last.Bottom);
            int pitch = (q.Bottom - first.Top - gap) / (column.Count + 3);
            for (int i = 0; i < column.Count; i++)
            {
                View.Move(column[i], column[i].Definition.Extent with { Top = first.Top + i * pitch, Height = pitch });
            }

            // The build buttons follow the column, then the report button, and the quit button keeps its gap
            // below them.
            int buttonsBottom = first.Top + column.Count * pitch;
            // The build buttons start right under the squeezed column.
            BuildOptionButtons(buttonsBottom);
            if (PelbeniaButton is { } pelbenia)
            {
                View.Move(pelbenia, pelbenia.Definition.Extent with { Height = pitch });
            }

            // The report row sits one pitch below the build buttons. Report may come back null
            // when Sound is missing; the navigation below then links straight to quit.
            GuiControlNode? report = AddReportButton(buttonsBottom + pitch, pitch);
            // Quit keeps its original gap, below the build buttons' row and the report row.
            View.Move(quit, q with { Top = buttonsBottom + 2 * pitch + gap, Height = pitch });
            // Navigation chain: build button, then report, then quit. A null end stops movement in
            // that direction.
            SetMoveTo(PelbeniaButton, null, report ?? quit);
            SetMoveTo(report, PelbeniaButton, quit);
            SetMoveTo(quit, report ?? PelbeniaButton, null);
            quit.Clicked += _ => Quit();
        }
        else
        {
            // Nothing to rearrange around: the build buttons simply follow Sound.
            BuildOptionButtons(Find("BTN_SOUND") is { } sound ? sound.Definition.Extent.Bottom : 355);
            if (Find("BTN_QUIT") is { } exit)
            {
                exit.Clicked += _ => Quit();
            }
        }
    }

    /// <summary>Adds the Report a Problem button, a copy of Sound placed at the given row.</summary>
    private GuiControlNode? AddReportButton(int top, int height)
    {
        if (Find("BTN_SOUND") is not { } sound)
        {
            return null;
        }

        GuiControl proto = sound.Definition;
        // The new control's id is one above the largest current id, so it cannot collide. Sound
        // was found, so Controls is non-empty and Max does not throw.
        int id = View.Controls.Max(c => c.Definition.Id) + 1;
        // The caption is replaced with fitted text and its StrRef is set to -1.
        GuiText? caption = proto.Text is { } t ? t with { Text = Fit(() => OptionsHubs.ReportButtonText), StrRef = -1 } : null;
        // The copy takes Sound's look and size, with only its row and height changed.
        GuiControl copy = proto.CopyAs("BTN_BROTORREPORT", id, proto.Extent with { Top = top, Height = height }, caption, new GuiMoveTo(proto.Id, -1, -1, -1));
        GuiControlNode report = View.AddControl(copy);
        Wire(report);
        Describe(report, () => Fit(() => OptionsHubs.ReportButtonDescription));
        // If the menu has no ReportProblem handler, the click does nothing.
        report.Clicked += _ => _menu.ReportProblem?.Invoke();
        return report;
    }

    // Load Game and Save Game open the save panel in their mode.
    private void BuildLoadSave()
    {
        OnClick("BTN_LOADGAME", () => OpenSaveLoad(Host, SaveLoadMode.Load));
        OnClick("BTN_SAVEGAME", () => OpenSaveLoad(Host, SaveLoadMode.Save));
    }

    // Confirms before quitting to the main menu.
    private void Quit() => QuitGame(Options, Host.Confirm, Gui, _menu.QuitToMainMenu);

    // The quit confirmation, shared with GameMenu.
    internal static void QuitGame(GameOptions options, ConfirmDialog? confirm, GuiResources gui, Action? quit)
    { OptionsSavePoints.Reached(options, OptionsEvent.QuitGame);
        // With no confirmation dialog, the game quits without asking.
        if (confirm is null)
        {
            quit?.Invoke();
        }
        else
        {
            GuiControlNode.PlaySound(15);
            // The game quits only when the player answers yes.
            confirm.Show(gui.String(OptionsHubs.QuitQuestionStrRef), true, yes => { if (yes) quit?.Invoke(); });
        }
    }

    // The Load Game / Save Game button. Without save services a placeholder is shown instead.
    internal static bool OpenSaveLoad(OptionsHost host, SaveLoadMode mode, Action<SaveLoadServices>? pelbenia = null)
    { OptionsSavePoints.Reached(host.Options, mode == SaveLoadMode.Load ? OptionsEvent.LoadGame : OptionsEvent.SaveGame);
        if (host.SaveLoad is not { } services)
        {
            host.ShowPlaceholder(mode == SaveLoadMode.Load ? "The Load Game screen" : "The Save Game screen");
            return false;
        }

        // Without a continuation the save panel opens directly.
        if (pelbenia is null)
        {
            return SaveLoadPanel.Open(host, mode, false) is not null;
        }

        // MayOpen may refuse. Its message is then shown in the confirm dialog, if there is one,
        // and no continuation runs.
        if (!SaveLoadFlow.MayOpen(services, mode, host.Gui.String, text => { GuiControlNode.PlaySound(15); host.Confirm?.Show(text, false); }))
        {
            return false;
        }

        // The continuation runs only after MayOpen has allowed it.
        pelbenia(services);
        return true;
    }

    public override void Back() => _menu.Close();

    /// <summary>Shows the page again when the menu returns to it.</summary>
    public void Reopened() => Opened();
}
