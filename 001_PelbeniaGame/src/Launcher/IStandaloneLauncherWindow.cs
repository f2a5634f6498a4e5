using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// A launcher window shown on its own, without the launcher screen (the Linux setup and uninstall
/// prompts): the dev host finds, lists and describes its controls as it does the launcher's.
/// </summary>
public interface IStandaloneLauncherWindow
{
    /// <summary>The control registered under <paramref name="name"/>, or null.</summary>
    Control? Find(string name);

    /// <summary>The names of the controls that are shown now.</summary>
    IEnumerable<string> ShownControls();

    /// <summary>The window's state, a line each.</summary>
    void Describe(List<string> lines);
}
