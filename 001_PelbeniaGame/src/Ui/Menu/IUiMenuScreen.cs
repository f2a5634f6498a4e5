using System;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

// One page of the menu as the menu shell sees it.
internal interface IUiMenuScreen
{
    /// <summary>
    /// The root node the shell shows and hides for this page.
    /// </summary>
    Control Control { get; }

    /// <summary>
    /// Called when the page becomes the active one, handing it the owning menu.
    /// </summary>
    void Opened(PelbeniaMenu menu);

    // Rebuilds the screen from the current state.
    void Refresh();

    // The screen was switched away from.
    void Left();

    // The party leader changed; by default the screen refreshes.
    void LeaderChanged() => Refresh();

    // Whether a key press has been handled by this screen.
    bool HandleKey(InputEventKey key, Func<string, bool> isAction);

    // Whether a navigation command has been handled by this screen.
    bool HandleNav(UiNavCommand command);

    // Mouse-wheel scroll, in reference pixels.
    void Scroll(float referencePixels);

    // A party panel was pressed.
    void PartyPressed(int index);

    // Whether a prompt press is handled by this screen; by default it is not.
    bool PromptActs(int index) => false;

    // And only when <see cref="PromptActs"/> agreed.
    void PromptPressed(int index) { }

    // A plain-words description of what the screen currently shows.
    string Describe();

    /// <summary>
    /// Whether the footer shows a portrait while this page is open; off unless a page overrides it.
    /// </summary>
    bool FooterPortrait => false;
}
