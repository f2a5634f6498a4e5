using System;
using System.Collections.Generic;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The named inputs a rule hook fires with (inline, at the caller's own
/// fire point).</summary>
public sealed class RuleInputs
{
    private readonly List<(string Name, int Value)> _ints = new();
    private readonly List<(string Name, float Value)> _floats = new();
    private readonly List<(string Name, uint Id)> _objects = new();

    /// <summary>A string input (a 2da row's name, say).</summary>
    public RuleInputs String(string name, string value)
    {
        (_strings ??= new()).Add((name, value));
        return this;
    }

    private List<(string Name, string Value)>? _strings;

    /// <summary>The named string input, "" when the hook fired without it.</summary>
    public string GetString(string name) =>
        _strings == null ? "" : Find(_strings, name, "");

    public RuleInputs Int(string name, int value)
    {
        _ints.Add((name, value));
        return this;
    }

    public RuleInputs Float(string name, float value)
    {
        _floats.Add((name, value));
        return this;
    }

    /// <summary>An already-resolved object input.</summary>
    public RuleInputs Object(string name, uint id)
    {
        _objects.Add((name, id));
        return this;
    }

    public int GetInt(string name) => Find(_ints, name, 0);
    public float GetFloat(string name) => Find(_floats, name, 0f);
    public uint GetObject(string name) => Find(_objects, name, GameWorld.Invalid);

    /// <summary>The first fired input the hook point doesn't declare with its
    /// type, or null when all are declared.</summary>
    public string? Undeclared(HookPoint point) =>
        Check(point, _ints, HookType.Int)
        ?? Check(point, _floats, HookType.Float)
        ?? Check(point, _objects, HookType.Object)
        ?? Check(point, _strings, HookType.String);

    internal static string? Check<T>(HookPoint point, List<(string Name, T Value)>? inputs, HookType type)
    {
        if (inputs == null)
        {
            return null;
        }
        foreach (var (name, _) in inputs)
        {
            // An input that is declared but fired with the wrong type is reported just as if it
            // were undeclared.
            if (point.Input(name) is not { } input || input.Type != type)
            {
                return $"{name} ({type.ToString().ToLowerInvariant()})";
            }
        }
        return null;
    }

    private static T Find<T>(List<(string Name, T Value)> inputs, string name, T none)
    {
        foreach (var (inputName, value) in inputs)
        {
            // Names match ignoring case, and when a name was added twice the first entry wins.
            if (inputName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }
        return none;
    }
}

/// <summary>One rule hook firing's state.</summary>
internal sealed class RuleFrame
{
    public RuleFrame(string rule, RuleInputs inputs, bool isFloat)
    {
        Rule = rule;
        Inputs = inputs;
        IsFloat = isFloat;
        ModId = "";
        FixId = "";
    }

    public string Rule { get; }
    public RuleInputs Inputs { get; }
    public bool IsFloat { get; }
    public int IntValue;
    public float FloatValue;
    public string ModId;
    public string FixId;

    /// <summary>The value as an integer: a float value truncates.</summary>
    public int ValueAsInt => IsFloat ? (int)FloatValue : IntValue;

    /// <summary>The value as a float: an integer value converts.</summary>
    public float ValueAsFloat => IsFloat ? FloatValue : IntValue;

    /// <summary>
    /// An event rule: its value setters do nothing.
    /// </summary>
    public bool IsEvent { get; init; }

    public void Set(int value)
    {
        if (IsEvent)
        {
            return;
        }
        if (IsFloat)
        {
            // An integer written to a float rule is stored exactly as a float; a float written to
            // an int rule truncates toward zero.
            FloatValue = value;
        }
        else
        {
            IntValue = value;
        }
    }

    public void Set(float value)
    {
        if (IsEvent)
        {
            return;
        }
        if (IsFloat)
        {
            FloatValue = value;
        }
        else
        {
            IntValue = (int)value;
        }
    }
}
