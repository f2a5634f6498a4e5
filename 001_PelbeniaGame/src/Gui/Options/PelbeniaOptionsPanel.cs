using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The Pelbenia upper menu listing the current game's option groups: each row opens
/// the group's lower panel (PelbeniaGroupOptionsPanel) where its switches act. A
/// credits button is added to the control bar between Default and Back.
/// </summary>
public sealed class PelbeniaOptionsPanel : CheckListPanel
{
    /// <summary>
    /// Re-read on every access, so OpenOnInterface and CreateRows each query the groups again.
    /// </summary>
    private IReadOnlyList<PelbeniaOptionGroup> Groups => PelbeniaOptionGroups.For(Gui.Data.Install.Game, PelbeniaOptionsView.Original);

    protected override IReadOnlyList<Row> CreateRows() => Groups.Select(g => Link(
        Fit(() => g.DisplayLabel),
        () => string.Join("\n", g.Keys.Select(k => Fit(() => k.DisplayLabel))),
        () => Host.Push(new PelbeniaGroupOptionsPanel(g)))).ToList();

    /// <summary>
    /// Opens the menu and, when there is any group, the first group's panel on top of it.
    /// </summary>
    public static void OpenOnInterface(OptionsHost host)
    {
        var top = new PelbeniaOptionsPanel();
        host.Push(top);
        if (top.Groups.Count > 0)
        {
            // Pushed after the menu so Back from the group panel returns to the menu.
            host.Push(new PelbeniaGroupOptionsPanel(top.Groups[0]));
        }
    }

    protected override void Build()
    {
        base.Build();
        if (Find("LBL_TITLE") is { } title)
        {
            title.Text = Fit(() => OptionsHubs.PelbeniaScreenTitle);
        }
        AddCreditsButton(); // the upper menu only
    }

    private GuiControlNode? _credits;

    /// <summary>
    /// Adds the credits button to the control bar: Default and Back each shrink to a
    /// third of the bar's span less the gaps, moved to its left and right ends, and
    /// the credits button, a copy of Default, fills the space between them.
    /// </summary>
    private void AddCreditsButton()
    {
        // Without both buttons the bar is left unchanged and no credits button exists, so the
        // credits key handling never runs.
        if (Find("BTN_DEFAULT") is not { } defaultButton || Find("BTN_BACK") is not { } returnButton)
        {
            return;
        }
        var d = defaultButton.Definition.Extent;
        var b = returnButton.Definition.Extent;
        var xa = Math.Min(d.Left, b.Left);
        var xb = Math.Max(d.Left + d.Width, b.Left + b.Width);
        // Example: a span of 600 gives (600 - 36) / 3 = 188 for each button.
        var half = (xb - xa - 36) / 3; // a third of the span less the two 18-column gaps
        // Whichever button sits further left keeps the left end, so the layout works in either
        // order.
        var (init, move) = d.Left > b.Left ? (returnButton, defaultButton) : (defaultButton, returnButton);
        View.Move(init, init.Definition.Extent with { Left = xa, Width = half });
        View.Move(move, move.Definition.Extent with { Left = xb - half, Width = half });
        // One past the highest existing id, so the new control never collides with another id.
        var id = View.Controls.Max(n => n.Definition.Id) + 1;
        // StrRef -1 makes the button show the given text instead of a string-table lookup.
        var text = defaultButton.Definition.Text is { } t ? t with { Text = Fit(() => PelbeniaCreditsText.ButtonText), StrRef = -1 } : null;
        // The width is the gap between the outer buttons, less 18 on each side; with xa 0 and a
        // span of 600 it runs from 206 to 394.
        var extent = d with { Left = xa + half + 18, Width = xb - half - 18 - (xa + half + 18) };
        _credits = View.AddControl(defaultButton.Definition.CopyAs("BTN_BROTORCREDITS", id, extent, text,
            new GuiMoveTo(-1, -1, -1, -1)));
        Wire(_credits);
        Describe(_credits, () => Fit(() => PelbeniaCreditsText.Description));
        _credits.Clicked += _ =>
        {
            Host.Push(new PelbeniaCreditsPanel());
        };
    }

    public override bool HandleKey(InputEventKey key)
    {
        // Only Up/Down while the credits button exists; everything else goes to the row handling.
        if (!key.Echo && _credits is { } credits && key.Keycode is Godot.Key.Up or Godot.Key.Down)
        {
            // Down past the last row reaches the credits button; Up from it returns to the last row.
            if (key.Keycode == Godot.Key.Down && SelectedRow == RowCount - 1 && RowCount > 0)
            {
                Select(credits, true);
                return true;
            }
            if (Selected == credits)
            {
                if (key.Keycode == Godot.Key.Up)
                {
                    SelectRowByKey(RowCount - 1);
                }
                // Down on the credits button is consumed, so focus stays on the bottom control.
                return true;
            }
        }
        return base.HandleKey(key);
    }

    protected override void Default()
    {
        // Also resets the extended keys, which the group panels' Default leaves alone.
        Options.Pelbenia.SetDefaults(); // the profile switches
        foreach (var key in OptionsSchema.ExtendedKeys)
        {
            Options.Set(key, Options.DefaultOf(key));
        }
    }
}
