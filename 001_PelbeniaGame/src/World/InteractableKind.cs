namespace Pelbenia.Game.World;

/// <summary>What an <see cref="Interactable"/> stands for.</summary>
public enum InteractableKind
{
    Creature,
    Door,
    Placeable,
    Mine,
}
