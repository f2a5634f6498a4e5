namespace Pelbenia.Game.Ui.Components;

/// <summary>How a table draws its backdrop: a bordered panel behind the rows, or a bare pane (see <see cref="UiTable.Background"/>).</summary>
public enum UiTableLook
{
    Panel,
    Pane,
}
