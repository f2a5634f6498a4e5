using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// The GFF form of a suspended script situation: its running program with the VM at the
/// instruction a delayed action or sleep resumes, and its complete stack. The running
/// program travels as its compiled code with InstructionPtr resume semantics; the stack
/// is a struct whose Stack list mirrors the VM, one slot per Type 3–6 and 16–19 value,
/// globals first, then locals, and whose GameDefinedStrct carries an engine structure's
/// saved form.
/// </summary>
public static class ScriptSituations
{
    public const uint EventDataStruct = 30583;
    public const uint ActionParameterStruct = 2;

    /// <summary><c>EVENT_USER_DEFINED_EVENT</c>'s <c>PARAM_INT_LIST[0] = EVENT_PARAM_USER_DEFINED_EVENT_NUMBER</c>.</summary>
    public const int UserDefinedEventType = 11;

    /// <summary><c>EVENT_SPELL_CAST_AT</c> and its <c>INT LIST = { spell, harmful }</c>,
    /// <c>OBJ LIST = { caster }</c>.</summary>
    public const int SpellCastAtEventType = 2;

    public static GffStruct Write(GameWorld world, ScriptClosure closure, uint structType)
    {
        var program = closure.Program;
        var s = new GffStruct(structType);
        var code = program.CodeBytes;
        s.Set("CodeSize", GffFieldType.Int, code.Length);
        if (code.Length != 0) s.Set("Code", GffFieldType.Binary, code);
        // Zero is always written because Read drops any situation whose CRC is nonzero.
        s.Set("CRC", GffFieldType.DWord, 0u);     // a set CRC is deleted unrun on load
        // The saved pointer sits 13 below the VM resume address; Read adds the 13 back.
        s.Set("InstructionPtr", GffFieldType.Int, closure.ResumeAddress - 13);
        s.Set("SecondaryPtr", GffFieldType.Int, 0);
        // The name is lowercased so it matches the case-insensitive program cache and script
        // lookup on load.
        s.Set("Name", GffFieldType.String, program.Name.ToLowerInvariant());
        s.Set("StackSize", GffFieldType.Int, closure.StackSize);

        int globalCount = closure.Globals.Length;
        int slotCount = globalCount + closure.Locals.Length;
        // BasePointer marks where globals end and locals begin; Read splits the slots at this
        // point.
        var stack = new GffStruct(0)
            .Set("BasePointer", GffFieldType.Int, slotCount == 0 ? 0 : globalCount)
            .Set("StackPointer", GffFieldType.Int, slotCount)
            .Set("TotalSize", GffFieldType.Int, slotCount == 0 ? 0 : slotCount + 16);
        // An empty stack gets no Stack list, and Read treats a missing list as zero slots.
        if (slotCount > 0)
        {
            var slots = new GffList();
            for (int i = 0; i < slotCount; i++)
                slots.Add(WriteSlot(world, i < globalCount ? closure.Globals[i] : closure.Locals[i - globalCount], i));
            stack.Set("Stack", GffFieldType.List, slots);
        }
        s.Set("Stack", GffFieldType.Struct, stack);
        return s;
    }

    public static ScriptClosure? Read(GffStruct s, uint caller, Func<string, NcsProgram?> scriptByName, uint area, out string? error,
        Func<string, EngineFunctionTable?>? functionsByName = null)
    {
        error = null;
        string name = s.GetString("Name", "");
        // A nonzero CRC drops the situation before any code is decoded.
        if (s.GetInteger("CRC", 0) != 0)
        {
            error = $"'{name}': CRC set, deleted unrun (10.3)";
            return null;
        }
        int codeSize = s.GetInt("CodeSize", 0);
        NcsProgram program;
        try
        {
            byte[]? saved;
            // Embedded code is preferred so the resume address points into the exact bytes that
            // were suspended; the named script is used only when no code was saved.
            program = codeSize > 0 && (saved = s.Get<byte[]>("Code", null)) != null
                ? SavedProgram(saved, name, functionsByName?.Invoke(name))
                : scriptByName(name)!;
        }
        catch (InvalidDataException badCode)
        {
            // The saved code won't decode: this situation drops with a log line and
            // the load goes on.
            error = $"'{name}': saved code doesn't decode ({badCode.Message})";
            return null;
        }
        if (program == null) { error = $"'{name}': no code and no script by that name"; return null; }
        int resume = s.GetInt("InstructionPtr", 0) + 13;     // RESUME = ptr + 13
        // A resume address that is not the start of an instruction would make the VM run from
        // inside an instruction, so the situation is dropped.
        if (program.IndexOf(resume) < 0)
        { error = $"'{name}': resume address {resume} is not an instruction"; return null; }

        var stack = s.GetStruct("Stack");
        int bp = stack?.GetInt("BasePointer", 0) ?? 0, sp = stack?.GetInt("StackPointer", 0) ?? 0;
        var slots = stack?.GetList("Stack") ?? new GffList();
        // Slots past StackPointer are ignored; fewer slots than SP, or a BP outside 0..SP, cannot
        // rebuild the split into globals and locals.
        if (bp < 0 || sp < bp || slots.Count < sp)
        { error = $"'{name}': stack BP {bp}, SP {sp} with {slots.Count} slots"; return null; }

        var values = new ScriptValue[sp];
        // Locations on the stack take the caller's current area, because the saved location struct
        // holds no area.
        for (int i = 0; i < sp; i++) values[i] = ReadSlot(slots[i], area);
        return new ScriptClosure(program, resume, values[..bp], values[bp..], caller, s.GetInt("StackSize", 0));
    }

    public static ScriptClosure? Read(GameWorld world, GffStruct s, uint caller)
    {
        // With no current area, locations bind to 0x7F000000, the empty object id.
        var closure = Read(s, caller, world.Program, world.Area?.Id ?? GameWorld.Invalid, out string? error,
            world.ScriptFunctionsOf);
        if (error != null) world.Log("script situation dropped: " + error);
        return closure == null ? null : world.WithModDrops(closure);
    }

    /// <summary>The programs saved situations carried, by name: one per distinct code and
    /// function table, so a restore hands the VM the exact program its resume address
    /// belongs to, compiled once.</summary>
    private static readonly Dictionary<string, List<NcsProgram>> Programs = new(
        StringComparer.OrdinalIgnoreCase);
    private static NcsProgram SavedProgram(byte[] code, string name, EngineFunctionTable? functions)
    {
        // The lock is needed because this static cache is shared by every load that calls it.
        lock (Programs)
        {
            if (!Programs.TryGetValue(name, out var forms)) Programs[name] = forms = [];
            foreach (var form in forms)
                if ((object?)form.Functions == (object?)functions && form.CodeBytes.AsSpan().SequenceEqual(code))
                    return form;
            var program = NcsProgram.FromCode(code, name, functions);
            forms.Add(program);
            return program;
        }
    }

    /// <summary>Types 16–19 carry their engine structure's saved form in
    /// <c>GameDefinedStrct</c>.</summary>
    private static GffStruct WriteSlot(GameWorld world, ScriptValue v, int index)
    {
        // Each slot's struct type is its stack index.
        var s = new GffStruct((uint)index);
        switch (v.Type)
        {
            case NwType.Int: s.Set("Type", GffFieldType.Char, (sbyte)3).Set("Value", GffFieldType.Int, v.Int); break;
            case NwType.Float: s.Set("Type", GffFieldType.Char, (sbyte)4).Set("Value", GffFieldType.Float, v.Float); break;
            case NwType.String: s.Set("Type", GffFieldType.Char, (sbyte)5).Set("Value", GffFieldType.String, v.String); break;
            case NwType.Object: s.Set("Type", GffFieldType.Char, (sbyte)6).Set("Value", GffFieldType.DWord, v.Object); break;
            case NwType.Effect:
                // An effect slot with no effect held writes the unset form, so the slot never
                // lacks its struct.
                s.Set("Type", GffFieldType.Char, (sbyte)16).Set("GameDefinedStrct", GffFieldType.Struct,
                    v.Engine is Effect held ? EffectForm.Write(world, held, 0) : EffectForm.Unset(0));
                break;
            case NwType.Event: s.Set("Type", GffFieldType.Char, (sbyte)17).Set("GameDefinedStrct", GffFieldType.Struct, WriteEvent(v.Engine)); break;
            case NwType.Location: s.Set("Type", GffFieldType.Char, (sbyte)18).Set("GameDefinedStrct", GffFieldType.Struct, WriteLocation(v.Engine as ScriptLocation)); break;
            case NwType.Talent: s.Set("Type", GffFieldType.Char, (sbyte)19).Set("GameDefinedStrct", GffFieldType.Struct, WriteTalent(v.Engine as Talent)); break;
            // Only the eight slot types above can be saved; any other value type stops the whole
            // write.
            default: throw new InvalidOperationException($"A {v.Type} can't be in a script stack.");
        }
        return s;
    }

    private static ScriptValue ReadSlot(GffStruct s, uint area)
    {
        int type = (int)s.GetInteger("Type", 0);
        var payload = s.GetStruct("GameDefinedStrct");
        return type switch
        {
            3 => ScriptValue.FromInt(s.GetInt("Value", 0)),
            4 => ScriptValue.FromFloat(s.GetFloat("Value", 0)),
            5 => ScriptValue.FromString(s.GetString("Value", "")),
            6 => ScriptValue.FromObject((uint)s.GetInteger("Value", 0)),
            16 => ScriptValue.FromEngine(NwType.Effect, payload == null ? null : EffectForm.Read(payload)),
            17 => ScriptValue.FromEngine(NwType.Event, payload == null ? null : ReadEvent(payload)),
            18 => ScriptValue.FromEngine(NwType.Location, payload == null ? null : ReadLocation(payload, area)),
            19 => ScriptValue.FromEngine(NwType.Talent, payload == null ? null : ReadTalent(payload)),
            _ => throw new System.IO.InvalidDataException($"Script stack slot {s.StructType} has type {type}.")
        };
    }

    /// <summary>An event's <c>GameDefinedStrct</c>. An event read from a save writes back
    /// the struct it came from; a spell-cast event writes <c>INT LIST = { spell, harmful }</c>
    /// and <c>OBJ LIST = { caster }</c>; anything else writes an <c>EventType</c> of 0.</summary>
    private static GffStruct WriteEvent(object? value)
    {
        GffStruct Event(int type, int[] ints, uint[] objects)
        {
            // Parameters are stored under the field name Parameter, which is what ReadEvent reads
            // back.
            var e = new GffStruct(1)
                .Set("EventType", GffFieldType.Word, (ushort)type);
            // An empty list is left out rather than written empty.
            if (ints.Length != 0)
                e.Set("IntList", GffFieldType.List, new GffList(ints.Select(i =>
                    new GffStruct(105).Set("Parameter", GffFieldType.Int, i))));
            if (objects.Length != 0)
                e.Set("ObjectList", GffFieldType.List, new GffList(objects.Select(o =>
                    new GffStruct(105).Set("Parameter", GffFieldType.DWord, o))));
            return e;
        }
        return value switch
        {
            // Saved bytes ride through unchanged.
            ScriptEvent { Saved: { } saved } => saved,
            SpellCastAtEvent { Saved: { } saved } => saved,
            ScriptEvent user => Event(UserDefinedEventType, [user.UserDefinedNumber], []),
            SpellCastAtEvent cast => Event(SpellCastAtEventType, [cast.Spell, cast.Harmful ? 1 : 0], [cast.Caster]),
            _ => new GffStruct(1).Set("EventType", GffFieldType.Word, (ushort)0),
        };
    }

    /// <summary>An event read from its saved struct.</summary>
    internal static object? ReadScriptEvent(GffStruct s)
    {
        return ReadEvent(s);
    }

    private static object? ReadEvent(GffStruct s)
    {
        var ints = s.GetList("IntList");
        int Int(int i) => i < ints.Count ? ints[i].GetInt("Parameter", 0) : 0;
        // Missing parameters read as 0, and a missing caster reads as 0x7F000000.
        if (s.GetInt("EventType", 0) == SpellCastAtEventType)
        {
            var objects = s.GetList("ObjectList");
            return new SpellCastAtEvent(objects.Count > 0 ? (uint)objects[0].GetInteger("Parameter", 0) : GameWorld.Invalid,
                Int(0), Int(1) != 0) { Saved = s };
        }
        // Any other event reads as a user-defined event with its number.
        return new ScriptEvent(Int(0)) { Saved = s };
    }

    private static GffStruct WriteLocation(ScriptLocation? location)
    {
        // A location read from a save writes back the struct it came from.
        if (location?.Saved is { } saved) return saved;
        // A null location writes a zero position and the facing vector of Vector3.Zero.
        var facing = location == null ? Vector3.Zero : WorldFunctions.FacingVector(location.Facing);
        var position = location?.Position ?? Vector3.Zero;
        return new GffStruct(2)
            .Set("OrientationX", GffFieldType.Float, facing.X).Set("OrientationY", GffFieldType.Float, facing.Y)
            .Set("OrientationZ", GffFieldType.Float, facing.Z).Set("PositionX", GffFieldType.Float, position.X)
            .Set("PositionY", GffFieldType.Float, position.Y).Set("PositionZ", GffFieldType.Float, position.Z);
    }

    private static ScriptLocation ReadLocation(GffStruct s, uint area)
    {
        var facing = new Vector3(s.GetFloat("OrientationX", 0), s.GetFloat("OrientationY", 0), s.GetFloat("OrientationZ", 0));
        return new ScriptLocation(new Vector3(s.GetFloat("PositionX", 0), s.GetFloat("PositionY", 0), s.GetFloat("PositionZ", 0)),
            WorldFunctions.FacingFromVector(facing), area) { Saved = s };
    }

    private static GffStruct WriteTalent(Talent? talent)
    {
        // A talent read from a save writes back the struct it came from.
        if (talent?.Saved is { } saved) return saved;
        // A null talent is written as Talent.None, with ID and Type of -1.
        talent ??= Talent.None;
        bool none = ReferenceEquals(talent, Talent.None);
        return new GffStruct(3)
            .Set("ID", GffFieldType.Int, none ? -1 : talent.Id)
            .Set("Type", GffFieldType.Int, none ? -1 : talent.Type)
            .Set("MultiClass", GffFieldType.Byte, (byte)(talent.ClassSlot == 0xFF ? 0 : talent.ClassSlot))
            .Set("Item", GffFieldType.DWord, talent.Item)
            .Set("ItemPropertyInde", GffFieldType.Int, talent.PropertyIndex)
            .Set("CasterLevel", GffFieldType.Byte, (byte)talent.CasterLevel)
            .Set("MetaType", GffFieldType.Byte, (byte)0xFF);
    }

    /// <summary>
    /// The field name ItemPropertyInde is used as written on both write and read; changing it on
    /// one side alone breaks the round trip.
    /// </summary>
    private static Talent ReadTalent(GffStruct s) => new(s.GetInt("Type", 0), s.GetInt("ID", 0),
        (uint)s.GetInteger("Item", 0x7F000000), s.GetInt("ItemPropertyInde", -1))
    {
        ClassSlot = s.GetInt("MultiClass", 0) is 0 ? 0xFF : s.GetInt("MultiClass", 0),
        CasterLevel = s.GetInt("CasterLevel", 0xFF),
        Saved = s,
    };
}
