/*
 * Defines an immutable value record for one HUD slot's display and declares the partial Hud node
 * type that implements IHudPadSource.
 */
using System.Numerics;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Ui;
using Pelbenia.Game.World;
using Godot;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Gui;
/// <summary>
/// Zoom defaults to 1 and Tint to UiColorRole.None, so callers may omit both when building a slot
/// state.
/// </summary>
public readonly record struct HudSlotState(int Count, Texture2D? Icon, float Alpha, string Label, bool Usable, float Zoom = 1f, UiColorRole Tint = UiColorRole.None);
public partial class Hud : Node, IHudPadSource
{
}
