/*
 * Pairs an integer type code with a boxed value so that action and scheduled-event arguments of
 * several kinds share one struct. The factories keep Type and the value's runtime type together;
 * Object, for example, stores its id as a uint.
 */
namespace Pelbenia.Core.World;

/// <summary>
/// A typed argument of an object action or of a scheduled script event.
/// </summary>
public readonly record struct ActionParameter(int Type, object? Value)
{
    public const int NoType = 0;
    public const int IntType = 1;
    public const int FloatType = 2;
    public const int ObjectType = 3;
    public const int StringType = 4;
    public const int SituationType = 5;

    public static ActionParameter None => new(NoType, null);
    public static ActionParameter Int(int value) => new(IntType, value);
    public static ActionParameter Float(float value) => new(FloatType, value);
    public static ActionParameter Object(uint id) => new(ObjectType, id);
    public static ActionParameter String(string value) => new(StringType, value);
    public static ActionParameter Situation(object? value) => new(SituationType, value);
}
