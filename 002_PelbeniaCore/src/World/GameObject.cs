using System.Buffers;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

// The common part of every instance the area lists hold - placeable, door, creature,
// waypoint, sound, trigger - everything the runtime can point at: the current creature, a
// target, "self" of a running script.
public class GameObject
{
    private float _facing;
    private string _tag = "";

    public GameObject(uint id, ObjectKind kind, string tag)
    {
        Id = id;
        Kind = kind;
        Tag = tag;
        Actions = new ActionQueue(this);
    }

    /// <summary>The engine's object id.</summary>
    public uint Id { get; }

    public ObjectKind Kind { get; }

    public ActionQueue Actions { get; }

    // Back-reference to the simulation that owns this instance, set when it joins one.
    public GameWorld World { get; internal set; }

    // Stored folded to lower case (see FoldTag).
    public string Tag
    {
        get => _tag;
        set => _tag = FoldTag(value);
    }

    // The fold itself, for a tag arriving before the object exists.
    public static string FoldTag(string tag)
    {
        if (string.IsNullOrEmpty(tag))
            return "";
        // One scan for the first upper-case letter; an all-lower-case tag allocates nothing.
        int first = 0;
        // Only ASCII 'A'..'Z' counts; other letters stay as given, so the fold is
        // culture-independent.
        while (first < tag.Length && (tag[first] < 'A' || tag[first] > 'Z'))
            first++;
        // Returning the input itself when nothing is upper case keeps the common path
        // allocation-free.
        return first == tag.Length
            ? tag
            : string.Create(tag.Length, (tag, first), static (span, state) =>
            {
                state.tag.AsSpan().CopyTo(span);
                for (int i = state.first; i < span.Length; i++)
                    if (span[i] is >= 'A' and <= 'Z') span[i] += (char)32;
            });
    }

    // The instance's template.
    public GffStruct Source { get; internal set; }

    public string Name { get; set; } = "";
    public string TemplateResRef { get; init; } = "";

    // Dialogue settings the behaviours feed the dialogue runner.
    public string Conversation { get; set; } = "";
    public uint DialogLastSpeaker { get; set; } = GameWorld.Invalid;
    public bool PartyInteract { get; set; }
    public bool DialogPrivate { get; set; }
    public int DialogListenPattern { get; set; } = -1;
    public string DialogResRef { get; set; } = "";

    // The in-game conversation running with this instance.
    internal Conversation JoinedDialogue { get; set; }

    public bool ConversationPaused { get; internal set; }

    // The area map's note for this object.
    public bool HasMapNote { get; set; }
    public bool MapNoteEnabled { get; set; }
    public string MapNote { get; set; } = "";
    public bool Commandable { get; set; } = true;

    // Temporary name: shows over the localized one until TemporaryNameUntil.
    public string TemporaryName { get; set; }
    public double TemporaryNameUntil { get; set; }

    // The transient name while one is attached, the localized one otherwise.
    public string DisplayName => ShownTemporaryName ?? Name;
    /// <summary>
    /// Without a World the temporary name never shows, since there is no clock to compare against.
    /// </summary>
    public string ShownTemporaryName => TemporaryName is { } n && World is { } w && w.Time < TemporaryNameUntil ? n : null;

    public Vector3 Position { get; set; }

    /// <summary>The position as the client places the object; a trigger's volume places its own.</summary>
    public virtual Vector3 ClientPosition => Position;

    public float Facing
    {
        get => _facing;
        set
        {
            // Equal values raise no FacingChanged, so listeners only see real turns.
            if (_facing == value)
                return;
            _facing = value;
            FacingChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// Heading changed.
    /// </summary>
    public event Action<GameObject> FacingChanged;

    public uint AreaId { get; set; }

    // The spell context of the running spell script.
    public SpellContext Spell { get; set; }
    public uint LastSpellCaster { get; set; } = GameWorld.Invalid;
    public int LastSpell { get; set; } = -1;
    public int LastSpellForceCost { get; set; }

    public bool LastSpellHarmful { get; set; }
    /// <summary>
    /// Fifteen slots, one per damage type, matching DamageImmunity's length; -1 marks a type not
    /// dealt.
    /// </summary>
    public int[] DamageDealtByType { get; } = [-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1];

    // Local variables, per the scripting interface.
    public Dictionary<int, bool> LocalBooleans { get; } = [];
    public Dictionary<int, int> LocalNumbers { get; } = [];
    public Dictionary<string, object> NamedLocals { get; } = new(StringComparer.Ordinal); // int / float / string

    public sbyte[] DamageImmunity { get; } = new sbyte[15];

    public uint LastLocker { get; set; } = GameWorld.Invalid;
    public uint LastUsedBy { get; set; } = GameWorld.Invalid;
    public uint LastDisturber { get; set; } = GameWorld.Invalid;
    public int LastDisturbType { get; set; }
    public uint LastDisturbedItem { get; set; } = GameWorld.Invalid;
    public uint LastEntered { get; set; } = GameWorld.Invalid;
    public uint LastExited { get; set; } = GameWorld.Invalid;

    public List<Effect> Effects { get; } = [];

    internal Dictionary<int, long> ShownVisuals { get; set; }
    internal bool ScriptLinkUnkept { get; set; }

    public bool Destroyed { get; internal set; }

    // The object's scripts by event: the template's script fields.
    public Dictionary<string, string> Scripts { get; } = new(StringComparer.Ordinal);

    // Returns null for an absent or empty slot.
    public string Script(string evt) =>
        Scripts.TryGetValue(evt, out string resRef) && resRef.Length > 0 ? resRef : null;

    public void LoadScripts(GffStruct template)
    {
        foreach (GffField field in template.Fields)
            if (field.Type == GffFieldType.ResRef && (field.Label.StartsWith("On", StringComparison.Ordinal)
                || field.Label.StartsWith("Script", StringComparison.Ordinal)
                || field.Label.StartsWith("Mod_On", StringComparison.Ordinal)))
                Scripts[field.Label] = (string)field.Value;
    }

    public override string ToString() => $"{Kind} '{Tag}' #{Id:X}";
}

public readonly record struct PerceptionState(bool Seen, bool Heard, bool Invisible = false);
