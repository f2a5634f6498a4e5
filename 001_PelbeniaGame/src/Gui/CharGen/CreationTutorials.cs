using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// The tutorial popups of character creation over the game's tutorial window: each row shows
/// at most once per step, and only as the game's options allow.
/// </summary>
public sealed class CreationTutorials(GameData data, TutorialWindow window) : IStepTutorials
{
    private readonly GameData _data = data;
    private readonly TutorialWindow _window = window;
    /// <summary>The tutorial rows the current step has shown.</summary>
    public HashSet<int> Shown { get; } = new();
    public bool IsShowing => _window.IsShowing;

    public void Show(int row, Action closed = null)
    {
        if (!GameWorld.TutorialAllowed(_data, _data.Options.Game.TutorialPopups, Shown, dialog: false, row))
        {
            // A refused popup still runs its follow-up at once, so callers need not know whether
            // it showed.
            closed?.Invoke();
            return;
        }
        Shown.Add(row);
        _window.Show(row);
        if (closed != null) _window.WhenClosed(row, closed);
    }

    public bool Dismiss() => _window.Dismiss();
}

/// <summary>
/// The tutorial popups of a step run in the world, through the world's own tutorial record,
/// over the game's tutorial window where there is one.
/// </summary>
public sealed class WorldTutorials(GameWorld world, TutorialWindow window) : IStepTutorials
{
    private readonly GameWorld _world = world;
    private readonly TutorialWindow _window = window;

    public bool IsShowing => _window?.IsShowing ?? false;

    public void Show(int row, Action closed = null)
    {
        // The world's own record decides; without a window the follow-up runs straight away, so
        // nothing waits on a popup that cannot appear.
        if (!_world.ShowTutorial(row) || _window == null)
        {
            closed?.Invoke();
            return;
        }
        if (closed != null) _window.WhenClosed(row, closed);
    }

    public bool Dismiss() => _window?.Dismiss() ?? false;
}
