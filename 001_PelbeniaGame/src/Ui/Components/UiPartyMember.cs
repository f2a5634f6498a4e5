using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// One party member as the switcher shows it: the portrait, health and force, and whether the member
/// has force at all, can level up, or is poisoned.
/// </summary>
public sealed record UiPartyMember(Texture2D Portrait, float Health, float Force, bool HasForce = true, bool CanLevelUp = false, bool Poisoned = false);
