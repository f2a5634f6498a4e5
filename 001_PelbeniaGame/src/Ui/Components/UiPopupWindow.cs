/*
 * Builds the popup chrome around an existing panel. Attach first hooks up the hints footer and a
 * window header, then lays the header once to find its top edge and uses that to lift the panel.
 * It lays the header again afterwards, and again on every header Changed event. SetPrompts later
 * swaps the footer's prompts and trailing count.
 */
using System.Collections.Generic;
using Pelbenia.Core.Input;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// The chrome a set of action menus pops up in: a header with title, mode
/// switch and filter laid above the content, the panel raised by half of the
/// header's top, and a prompts footer.
public sealed class UiPopupWindow {
    private readonly UiPanel _window;
    private readonly UiWindowHeader _header;
    private readonly UiPromptBar _prompts;
    private readonly float _contentTop;

    private UiPopupWindow(
        UiPanel window, UiWindowHeader header, UiPromptBar prompts, UiHintsFooter footer,
        float contentTop) {
        _window = window;
        _header = header;
        _prompts = prompts;
        Footer = footer;
        _contentTop = contentTop;
    }

    public UiHintsFooter Footer { get; }

    public static UiPopupWindow Attach(
        UiPanel window, UiText title, UiViewSwitch modes, UiViewSwitch filter,
        float contentTop, Control promptsBox, UiPromptBar prompts,
        Control[] move = null, Control[] own = null, Control leading = null) {
        prompts.CentreVertically = true;
        var footer = UiHintsFooter.Attach(window, promptsBox, prompts, move, own);
        var header = new UiWindowHeader(
            window, title, modes, filter, UiWindowHeader.ModePlace.Dip, leading);
        var shell = new UiPopupWindow(window, header, prompts, footer, contentTop);
        // With contentTop 40 and a header 24 high, LayHeader returns 16, so the panel moves up 8.
        // Top and bottom offsets shift together, so the panel keeps its height.
        var half = MathF.Round(shell.LayHeader() / 2);
        window.OffsetTop -= half;
        window.OffsetBottom -= half;
        header.Changed += () => shell.LayHeader();
        shell.LayHeader();
        return shell;
    }

    /// <summary>
    /// Places the header so its bottom meets contentTop, spanning the panel's current offset width,
    /// and returns that top edge.
    /// </summary>
    private float LayHeader() {
        var top = _contentTop - _header.Height;
        _header.Lay(top, _window.OffsetRight - _window.OffsetLeft);
        return top;
    }

    public void SetPrompts(IEnumerable<Prompt> prompts, int trailing = 0) {
        _prompts.SetPrompts(prompts);
        _prompts.TrailingCount = trailing;
    }
}
