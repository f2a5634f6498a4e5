using Godot;

namespace Pelbenia.Game
{
    /// <summary>
    /// The game's start: the main scene (res://Main.tscn) is one node with this script
    /// (res://Main.cs), and Godot finds a C# script only by a file that bears its class's name.
    /// The class itself stands in the Main.*.cs pieces the csproj builds; the numbered Main.N.cs
    /// files and Main.SaveLoad.cs are left out (Repeats).
    /// </summary>
    public partial class Main : Node3D
    {
    }
}
