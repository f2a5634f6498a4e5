using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>One destination's marker on the chart: its map row, where it sits in the chart's plane, and what displays it.</summary>
public readonly record struct UiGalaxyMarker(int Row, Vector2 At, Texture2D Icon, string Name, bool Pickable);
