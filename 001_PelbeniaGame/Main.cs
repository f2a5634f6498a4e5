using Godot;

namespace Pelbenia.Game
{
    /// <summary>
    /// The game's start: project.godot autoloads this script (res://Main.cs), and Godot finds a
    /// C# script only by a file that bears its class's name. The class itself stands in the
    /// src/Main.*.cs pieces; src/Main.cs is another version's piece and is not built.
    /// </summary>
    public partial class Main : Node3D
    {
    }
}
