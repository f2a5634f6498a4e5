namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Posts the event one subarea change makes: a trigger's or an encounter's enter or exit
    /// handler; a transition door whose footprint the leader enters is crossed.
    /// </summary>
    private void PostSubareaDiff(CreatureObject creature, (GameObject Subarea, bool Entered) change)
    {
        switch (change.Subarea)
        {
            case TriggerObject trigger when change.Entered:
                PostSubareaEvent(() => TriggerEntered(trigger, creature), creature);
                break;
            case TriggerObject trigger:
                PostSubareaEvent(() => TriggerExited(trigger, creature), creature);
                break;
            case EncounterObject encounter when change.Entered:
                PostSubareaEvent(() => EncounterEntered(encounter, creature), creature);
                break;
            case EncounterObject encounter:
                PostSubareaEvent(() => EncounterExited(encounter, creature), creature);
                break;
            case DoorObject door when change.Entered:
                PostSubareaEvent(() =>
                {
                    door.LastEntered = creature.Id;
                    if (!door.Destroyed && door.IsAreaTransition) HandleTransitionEvent(door, door.Link, creature);
                }, creature);
                break;
        }
    }
}
