using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// The GFF form of an <see cref="Effect"/>, the saved effect struct a script situation
/// carries along, and the decoder for that form on the way back in.
/// <para>
/// The writer takes the captured <see cref="Effect.Saved"/>, overridden by the effect's
/// current state: the duration, ints, position and objects, while the unmodeled saved
/// fields (the skip flag, the strings, extra list entries) ride through unchanged.
/// The duration type rides in Subtype's low bits beside the effect's subtype, while the
/// captured subtype's other bits ride untouched.
/// </para>
/// </summary>
internal static class EffectForm
{
    /// <summary>
    /// The module clock's day and millisecond at <paramref name="worldSeconds"/>, as a
    /// poison effect's saved ints hold them; zero for a time that isn't finite.
    /// </summary>
    private static (int Day, int Ms) PoisonStamp(GameWorld world, double worldSeconds)
    {
        if (!double.IsFinite(worldSeconds)) return default;
        var now = world.ModuleClock.Now(ModuleClock.WorldMs(worldSeconds));
        // Day and millisecond are narrowed to int because the saved ints slots are 32-bit.
        return ((int)now.Day, (int)now.Ms);
    }

    /// <summary>
    /// The campaign time a loading poison effect's day + millisecond stamp means, counted
    /// against the module clock's current day and time. 0/0 is the unset stamp and reads null.
    /// </summary>
    public static double? PoisonTime(GameWorld world, int day, int ms)
    {
        // A 0/0 stamp is what PoisonStamp writes for a non-finite time, so it must not read back
        // as campaign time zero.
        if (day == 0 && ms == 0) return null;
        var module = world.ModuleClock;
        var now = module.Now(ModuleClock.WorldMs(world.Time));
        // The gap to the stamp is counted in module-clock milliseconds and can be negative for a
        // stamp already past; for example, one day ahead plus 500 ms against the same time of day
        // today adds MsPerDay + 500 ms, as seconds, to the campaign time.
        long remaining = day * module.MsPerDay + ms
                       - (now.Day * module.MsPerDay + now.Ms);
        return world.CampaignTime + remaining / 1000.0;
    }

    /// <summary>
    /// The nWScript-unset form every saved slot keeps an empty value in (Effect() itself:
    /// Id 0, Type 0, SubType 0, Duration 0, SkipOnLoad 0, ExpireDay/ExpireTime 0,
    /// CreatorId 0x7F000000, SpellId -1, IsExposed 0, NumIntegers 8, Int 8 × 0, Float
    /// 4 × 0, String 6×"", Object 4 × 0x7F000000) under <paramref name="structType"/>.
    /// </summary>
    public static GffStruct Unset(uint structType)
    {
        // The field order and the list widths of 8, 4, 6 and 4 match the layout Write produces, so
        // an unset slot and a written one share a shape.
        var s = new SaveFields(null, structType)
            .DWord64("Id", 0).Word("Type", 0).Word("SubType", 0).Float("Duration", 0)
            .Byte("SkipOnLoad", 0).DWord("ExpireDay", 0).DWord("ExpireTime", 0)
            .DWord("CreatorId", 0x7F000000).DWord("SpellId", uint.MaxValue)
            .Int("IsExposed", 0).Int("NumIntegers", 8);
        s.List("IntList", new GffList(Enumerable.Range(0, 8).Select(_ =>
            new GffStruct(3)
                .Set("Value", GffFieldType.Int, 0))));
        s.List("FloatList", new GffList(Enumerable.Range(0, 4).Select(_ =>
            new GffStruct(4).Set("Value", GffFieldType.Float, 0f))));
        s.List("StringList", new GffList(Enumerable.Range(0, 6).Select(_ =>
            new GffStruct(5).Set("Value", GffFieldType.String, ""))));
        s.List("ObjectList", new GffList(Enumerable.Range(0, 4).Select(_ =>
            new GffStruct(6).Set("Value", GffFieldType.DWord, 0x7F000000u))));
        return s.Struct;
    }

    /// <summary>
    /// With applied false, the expiry stays as captured in Saved and is not recomputed from
    /// ExpiresAt.
    /// </summary>
    public static GffStruct Write(GameWorld world, Effect effect, uint structType, bool applied = true)
    {
        var saved = effect.Saved;
        // Without a saved struct the expiry starts at 0/0, the unset stamp.
        long day = saved?.GetInteger("ExpireDay", 0) ?? 0;
        long ms = saved?.GetInteger("ExpireTime", 0) ?? 0;
        // An unapplied effect keeps its saved expiry; an applied temporary one writes
        // its expiry on the module clock.
        if (applied && effect.DurationType == EffectDuration.Temporary && world != null
            && (saved == null || effect.ExpiresAt != 0))
        {
            (day, ms) = world.ModuleClock.Now(ModuleClock.WorldMs(effect.ExpiresAt));
        }
        // Subtype for a round trip: the captured value's bits above the low five, with the
        // duration type and the effect's subtype in the low bits.
        int subtype = (int)effect.DurationType | effect.Subtype
            | (saved == null ? 0 : saved.GetInt("SubType", 0) & ~0x1F);
        // The Id is cast unchecked, so a negative Id keeps its bits as a large unsigned value
        // rather than throwing.
        var s = new SaveFields(null, structType)
            .DWord64("Id", unchecked((ulong)effect.Id)).Word("Type", effect.Type)
            .Word("SubType", subtype).Float("Duration", effect.Duration)
            .Byte("SkipOnLoad", saved?.GetInt("SkipOnLoad", 0) ?? 0)
            .DWord("ExpireDay", day).DWord("ExpireTime", ms)
            .DWord("CreatorId", effect.Creator).DWord("SpellId", effect.SpellId)
            .Int("IsExposed", effect.Exposed == false ? 0 : 1);
        // Saved ints past the live array are read by index, so this list must be at least as long
        // as width whenever width exceeds the live count, which the Max below guarantees.
        var savedInts = saved?.GetList("IntList");
        // The width is the larger of the live ints and the saved list; ints past the
        // live ones ride through from the save.
        int width = Math.Max(effect.Ints.Length, savedInts?.Count ?? 0);
        var ints = effect.Ints;
        // A temporary poison with a real expiry stores its applied and last-tick times in ints 1
        // through 4 as module-clock day/ms pairs; PoisonTime turns those pairs back into campaign
        // time on load.
        if (effect.Type == EffectTypes.Poison && world != null && ints.Length >= 5 // poison
            && effect.DurationType == EffectDuration.Temporary && effect.ExpiresAt != 0)
        {
            // The clone keeps the live effect's ints unchanged while the saved form takes the
            // stamps.
            ints = (int[])ints.Clone();
            (ints[1], ints[2]) = PoisonStamp(world, effect.AppliedAt);
            (ints[3], ints[4]) = PoisonStamp(world, effect.LastTickAt);
        }
        // NumIntegers must equal the written IntList length, or a reader stopping at the count
        // would lose the saved tail.
        s.Int("NumIntegers", width);
        s.List("IntList", new GffList(Enumerable.Range(0, width).Select(i =>
            new GffStruct(3)
                .Set("Value", GffFieldType.Int,
                    i < ints.Length ? ints[i] : savedInts![i].GetInt("Value", 0)))));
        var savedFloats = saved?.GetList("FloatList");
        // Floats 0 to 2 always hold the current position; any slot after those takes the saved
        // value, or 0 when nothing was saved there.
        int floatWidth = Math.Max(4, savedFloats?.Count ?? 0);
        s.List("FloatList", new GffList(Enumerable.Range(0, floatWidth).Select(i =>
            new GffStruct(4).Set("Value", GffFieldType.Float,
                i == 0 ? effect.Position[0] : i == 1 ? effect.Position[1] : i == 2 ? effect.Position[2]
                : savedFloats != null && i < savedFloats.Count ? savedFloats[i].GetFloat("Value", 0) : 0f))));
        // Strings ride through as saved; without a saved list, six empty ones.
        s.List("StringList", saved?.GetList("StringList") is { } strings
            ? new GffList(strings.Select(t =>
                new GffStruct(5).Set("Value", GffFieldType.String, t.GetString("Value", ""))))
            : new GffList(Enumerable.Range(0, 6).Select(_ =>
                new GffStruct(5).Set("Value", GffFieldType.String, ""))));
        var savedObjects = saved?.GetList("ObjectList");
        // Objects past the live array fall back to the saved value, then to 0x7F000000, the same
        // empty object id Unset uses.
        int objectWidth = Math.Max(4, savedObjects?.Count ?? 0);
        s.List("ObjectList", new GffList(Enumerable.Range(0, objectWidth).Select(i =>
            new GffStruct(6).Set("Value", GffFieldType.DWord, i < effect.Objects.Length
                ? effect.Objects[i]
                : savedObjects != null && i < savedObjects.Count
                    ? (uint)savedObjects[i].GetInteger("Value", 0) : 0x7F000000u))));
        return s.Struct;
    }

    /// <summary>The decoder; the read struct stays on the effect as <see cref="Effect.Saved"/>.</summary>
    public static Effect Read(GffStruct e)
    {
        // The low three bits hold the duration type and bits 3 and 4 the subtype; Write rebuilds
        // the higher bits from Saved, so they are not kept here.
        int subtype = e.GetInt("SubType", 0);
        var effect = new Effect(e.GetInt("Type", 0))
        {
            DurationType = (EffectDuration)(subtype & 0x7),
            Subtype = subtype & 0x18,
            Duration = e.GetFloat("Duration", 0), Id = e.GetInteger("Id", 0),
            Exposed = e.GetInt("IsExposed", 1) != 0,
            SpellId = (int)e.GetInteger("SpellId", -1),
            Creator = (uint)e.GetInteger("CreatorId", 0x7F000000),
            Saved = e,
        };
        var ints = e.GetList("IntList");
        // Only as many ints and objects are copied as the effect's fixed arrays hold; the rest
        // stay reachable through Saved.
        for (int i = 0; i < Math.Min(ints.Count, effect.Ints.Length); i++)
            effect.Ints[i] = ints[i].GetInt("Value", 0);
        var floats = e.GetList("FloatList");
        // Fewer than three floats leaves Position at its default rather than reading a partial
        // vector.
        if (floats.Count >= 3)
            effect.Position = new Vector3(floats[0].GetFloat("Value", 0), floats[1].GetFloat("Value", 0), floats[2].GetFloat("Value", 0));
        var objects = e.GetList("ObjectList");
        for (int i = 0; i < Math.Min(objects.Count, effect.Objects.Length); i++)
            effect.Objects[i] = (uint)objects[i].GetInteger("Value", 0);
        return effect;
    }
}
