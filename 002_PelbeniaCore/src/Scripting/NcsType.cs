/*
 * Byte-sized type codes with fixed explicit values.
 */
namespace Pelbenia.Core.Scripting;

public enum NcsType : byte {
    None = 0,
    Direct = 1,
    Int = 3,
    Float = 4,
    String = 5,
    Object = 6,
    Effect = 16,
    Event = 17,
    Location = 18,
    Talent = 19,
    /// <summary>
    /// The paired codes start at 32, apart from the single types, which all stay below 20.
    /// </summary>
    IntInt = 32,
    FloatFloat = 33,
    ObjectObject = 34,
    StringString = 35,
    StructStruct = 36,
    IntFloat = 37,
    FloatInt = 38,
    EffectEffect = 48,
    EventEvent = 49,
    LocationLocation = 50,
    TalentTalent = 51,
    VectorVector = 58,
    VectorFloat = 59,
    FloatVector = 60,
}
