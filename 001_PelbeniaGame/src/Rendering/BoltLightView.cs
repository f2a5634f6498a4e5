using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>The living bolt lights are entries in the frame's light list, like every other light. Each slot
/// carries a creature light and a swept room light, both <see cref="ModelLight"/> children of the slot's
/// node, re-coloured and re-placed from the slot's own Move/Leg/SetShare calls.</summary>
public sealed partial class BoltLightView : Node3D
{
    private sealed class Slot(Node3D node, SceneLight creature, SceneLight room)
    {
        public Node3D Node { get; } = node;

        public SceneLight Creature { get; } = creature;

        public SceneLight Room { get; } = room;

        /// <summary>
        /// Lit decides FreeSlot and guards SetShare and Release.
        /// </summary>
        public bool Lit;

        public Vector3 Hue;

        public Vector3 Position;

        /// <summary>
        /// -1 is never a value a caller passes, so it marks that no colour has been written yet.
        /// </summary>
        public float Share = -1f;
    }

    private readonly Slot[] _slots;

    /// <summary>Names the bolt lights' list entries apart from the scene's own lights.</summary>
    private const string LightPrefix = "bolt:";

    public BoltLightView()
    {
        Name = "BoltLights";
        // Presumably read by lighting code elsewhere through this metadata key; its meaning is not
        // shown here.
        SetMeta("pelbenia_lit_model", 0f);
        // Six slots is a fixed limit: Positions writes exactly this many entries, so its span must
        // hold at least six.
        _slots = new Slot[6];
        BoltLightParameters parameters = BoltLightView.Parameters;
        for (int i = 0; i < _slots.Length; i++)
        {
            var parent = new Node3D { Name = $"Bolt{i}" };
            var creature = new SceneLight
            {
                Name = $"{LightPrefix}{i}",
                Radius = parameters.Radius,
                Priority = 5,
                DynamicType = 2,
                CreaturesOnly = true,
            };
            var room = new SceneLight
            {
                Name = $"{LightPrefix}{i}^room",
                Radius = parameters.Radius,
                Priority = 5,
                DynamicType = 2,
                RoomLamp = true,
                MovingLamp = true,
                SweptLamp = true, // walks its leg, set by Leg
            };
            parent.AddChild(new ModelLight { Light = creature, Name = "Light" });
            parent.AddChild(new ModelLight { Light = room, Name = "RoomLight" });
            AddChild(parent);
            _slots[i] = new Slot(parent, creature, room);
        }
    }

    public override void _EnterTree()
    {
        // The registry feeds Count across every view in the tree; adding and removing are paired
        // with entering and leaving it.
        _ = Live.Add(this);
        foreach (Slot slot in _slots)
        {
            // Only the room lights are registered with EmitterLighting; the creature lights reach
            // the scene through their ModelLight children alone.
            EmitterLighting.Add(slot.Room);
        }
    }

    public override void _ExitTree()
    {
        _ = Live.Remove(this);
        foreach (Slot slot in _slots)
        {
            EmitterLighting.Remove(slot.Room);
        }
    }

    /// <summary>A slot with no light on it — the first — or -1 when all are lit.</summary>
    public int FreeSlot()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (!_slots[i].Lit)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Copies every slot's last position into <paramref name="positions"/>.</summary>
    public void Positions(Span<Vector3> positions)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            positions[i] = _slots[i].Position;
        }
    }

    /// <summary>Turns a slot on with the bolt's hue, position, leg and charge.</summary>
    public void Light(int index, Vector3 hue, Vector3 at, Vector3 to, float share)
    {
        Slot slot = _slots[index];
        BoltLightParameters parameters = BoltLightView.Parameters;
        slot.Lit = true;
        slot.Hue = hue;
        // The -1 makes the equality check in SetShare fail, so the colour is always written even
        // when the new charge matches the previous bolt's.
        slot.Share = -1f; // forces the first colour out whatever the value is

        slot.Creature.Radius = parameters.Radius;
        slot.Room.Radius = parameters.Radius;
        Move(index, at);
        Leg(index, at, to);
        SetShare(index, share);
    }

    /// <summary>Re-colours a lit slot to the bolt's charge, off its hue and the strengths in
    /// <see cref="Parameters"/>.</summary>
    public void SetShare(int index, float share)
    {
        Slot slot = _slots[index];
        // An unchanged charge skips the colour work and the LightTable write; an unlit slot is
        // never coloured.
        if (!slot.Lit || share == slot.Share)
        {
            return;
        }

        slot.Share = share;
        BoltLightParameters parameters = BoltLightView.Parameters;
        slot.Creature.Color = BoltLights.Colour(slot.Hue, parameters.Creature, share);
        slot.Room.Color = BoltLights.Colour(slot.Hue, parameters.Object, share);
        // The pulse colour uses full strength rather than the charge, so it stays the same as the
        // charge changes.
        slot.Room.PulseRoomColour = BoltLights.Colour(slot.Hue, parameters.Room, 1f);
        slot.Room.ParticleColour = BoltLights.Colour(slot.Hue, parameters.Smoke, share);
        LightTable.Write(slot.Room);
    }

    /// <summary>Carries a lit slot's node to the bolt's position. <c>Leg</c> is what feeds the room
    /// light.</summary>
    public void Move(int index, Vector3 at)
    {
        Slot slot = _slots[index];
        slot.Position = at;
        slot.Node.Position = GameSpace.V(at);
    }

    /// <summary>Sets the room light's swept leg and bumps its version.</summary>
    public void Leg(int index, Vector3 from, Vector3 to)
    {
        SceneLight light = _slots[index].Room;
        light.SweepFrom = from;
        light.SweepTo = to;
        // The version bump is how readers of the light notice the new leg, even when the endpoints
        // repeat.
        light.SweepVersion++;
    }

    /// <summary>Puts a slot's light back down.</summary>
    public void Release(int index)
    {
        Slot slot = _slots[index];
        if (!slot.Lit)
        {
            return;
        }

        slot.Lit = false;
        // Reset so the next Light always writes its colour.
        slot.Share = -1f;
        slot.Creature.Color = Vector3.Zero;
        slot.Room.Color = Vector3.Zero;
        slot.Room.PulseRoomColour = Vector3.Zero;
        slot.Room.ParticleColour = Vector3.Zero;
        // The zeroed room colours are written out so the table drops the light now rather than
        // keeping the last bolt's colour.
        LightTable.Write(slot.Room);
    }

    /// <summary>Whether a light is one of the bolts' entries in the frame's list.</summary>
    public static bool IsBoltLight(SceneLight light) => light.Name.StartsWith(LightPrefix, StringComparison.Ordinal);

    public static BoltLightParameters Parameters { get; set; } = BoltLightParameters.Default;

    /// <summary>Whether the blasters light the scene at all.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>The slots of every live view, how many are lit, and the hue of the first lit one.</summary>
    public static (int Capacity, int Lit, Vector3? Hue) Count()
    {
        int capacity = 0;
        int lit = 0;
        Vector3? hue = null;
        foreach (BoltLightView view in Live)
        {
            foreach (Slot slot in view._slots)
            {
                capacity++;
                if (slot.Lit)
                {
                    lit++;
                    // Only the first lit slot seen sets the hue; set order is not fixed, so which
                    // one it is may vary.
                    hue ??= slot.Hue;
                }
            }
        }

        return (capacity, lit, hue);
    }

    /// <summary>Every view in the tree, kept for the tally's sake.</summary>
    private static readonly HashSet<BoltLightView> Live = [];
}
