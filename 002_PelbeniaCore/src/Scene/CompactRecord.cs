using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Pelbenia.Core.Scene;

// A record in one line of `name=value` pairs, separated by commas: nested records get a
// dot in the name, and whatever isn't there is its default.
//
// Built out of reflection rather than by spelling each record's fields out anywhere.
public static class CompactRecord
{
    public static string Write<T>(T value)
    {
        var into = new List<string>();
        // Each field is compared against a fresh default instance, so `T` needs a parameterless
        // constructor.
        Append(typeof(T), value, Default(typeof(T)), "", into);
        return string.Join(',', into);
    }

    public static T Read<T>(string text)
    {
        object boxed = Default(typeof(T));
        // Empty text is all defaults; splitting it would give one empty name and fail the field
        // lookup.
        if (text.Length == 0) return (T)boxed;        // all defaults
        foreach (var field in text.Split(','))
        {
            var equals = field.IndexOf('=');
            var name = equals < 0 ? field : field[..equals];
            // A name without '=' has no value: for a bool it means true, matching how `Append`
            // writes a true flag as the bare name.
            var raw = equals < 0 ? null : field[(equals + 1)..];
            // "a.b=3" splits to the path ["a","b"] and sets b inside a. A comma inside a value
            // would split that value.
            boxed = Set(typeof(T), boxed, name.Split('.'), 0, raw, text);
        }
        return (T)boxed;
    }

    private static object Default(Type type)
        => Activator.CreateInstance(type)
           ?? throw new InvalidOperationException($"{type} has no default");

    // Public read-write properties in declaration order, without the compiler's
    // EqualityContract.
    private static IEnumerable<PropertyInfo> Fields(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.Name != "EqualityContract")
            .OrderBy(p => p.MetadataToken);

    private static bool IsLeaf(Type type)
    {
        // A nullable leaf is judged by its underlying type, so int? is written in one piece like
        // int.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(decimal)
            || underlying == typeof(string);
    }

    private static void Append(Type type, object value, object defaults, string prefix,
        List<string> into)
    {
        foreach (var field in Fields(type))
        {
            var held = field.GetValue(value);
            var wanted = field.GetValue(defaults);
            // Only what differs from the defaults is written.
            if (Equals(held, wanted)) continue;
            var name = prefix + field.Name;
            if (IsLeaf(field.PropertyType))
            {
                // A true bool is just its name; false needs "=False", since a bare name reads back
                // as true.
                if (held is bool flag) into.Add(flag ? name : name + "=False");
                else into.Add(name + "=" + Format(held));
            }
            else if (held == null) into.Add(name + "=null");
            else Append(field.PropertyType, held, wanted ?? Default(field.PropertyType),
                name + ".", into);
        }
    }

    private static string Format(object v) => v switch
    {
        null => "null",
        // Round-trip formatting, invariantly.
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    private static object Set(Type type, object boxed, string[] path, int index, string raw,
        string text)
    {
        var field = Fields(type).FirstOrDefault(p => p.Name == path[index])
            ?? throw new FormatException($"No field '{string.Join('.', path)}' in {type.Name} ('{text}')");
        if (index < path.Length - 1)              // a nested record: set its field and write it back
        {
            // A nested record still null gets a default instance, so "a.b=1" works before a is
            // set.
            var current = field.GetValue(boxed) ?? Default(field.PropertyType);
            current = Set(field.PropertyType, current, path, index + 1, raw, text);
            // Setting it back is needed because a nested struct is a boxed copy, not a reference.
            field.SetValue(boxed, current);
            return boxed;
        }
        field.SetValue(boxed, Parse(field.PropertyType, raw, text));
        return boxed;
    }

    private static object Parse(Type type, string raw, string text)
    {
        var nullable = Nullable.GetUnderlyingType(type);
        if (raw == "null")
        {
            // `null` only for a field that can hold it.
            if (nullable != null || !type.IsValueType) return null;
        }
        var underlying = nullable ?? type;
        try
        {
            if (underlying == typeof(bool)) return raw == null || bool.Parse(raw);
            if (raw == null) throw new FormatException("No value for a " + underlying.Name);
            if (underlying.IsEnum) return Enum.Parse(underlying, raw);
            if (underlying == typeof(string)) return raw;
            return Convert.ChangeType(raw, underlying, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is not FormatException)
        {
            // Conversion errors become FormatException carrying the whole text; a FormatException
            // already thrown passes through unwrapped.
            throw new FormatException($"Bad value '{raw}' for a {underlying.Name} in '{text}'", e);
        }
    }
}
