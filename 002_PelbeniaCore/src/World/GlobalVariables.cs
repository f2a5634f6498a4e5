using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The engine's global-variable store, typed and name-keyed. Only names
/// declared in globalcat.2da (and, for TSL, the extra declarations of the
/// TSL resource layer) can be written.
/// </summary>
public sealed class GlobalVariables
{
    /// <summary>Declarations with a longer name are skipped.</summary>
    public const int MaxNameLength = 21;

    /// <summary>
    /// Every map ignores case, so "Foo" and "FOO" are one variable. A name has one declared type.
    /// </summary>
    private readonly Dictionary<string, string> _declared =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _booleans =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _numbers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _strings =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Vector3 position, Vector3 facing)> _locations =
        new(StringComparer.OrdinalIgnoreCase);

    public GlobalVariables(GameData data)
    {
        foreach (var (name, type) in Declarations(data))
        {
            // Declared names longer than 21 characters are dropped, so they can never be set and
            // always read as unset.
            if (name.Length > MaxNameLength) continue;
            // TryAdd keeps the first declaration, so a globalcat.2da row wins over a TSL-layer
            // entry of the same name.
            _declared.TryAdd(name, type);
        }
    }

    /// <summary>
    /// Every declared (name, type) pair, in order: globalcat.2da's rows that
    /// have both a name and a type, then the TSL layer's own declarations
    /// (which are given the names already declared).
    /// </summary>
    public static List<(string Name, string Type)> Declarations(GameData data)
    {
        var list = new List<(string, string)>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var file = data.Get2DA("globalcat");
        for (int i = 0; i < file.RowCount; i++)
        {
            var name = file.GetString(i, "name");
            // Rows missing either name or type are skipped and never declared.
            if (name == null) continue;
            var type = file.GetString(i, "type");
            if (type == null) continue;
            list.Add((name, type));
            names.Add(name);
        }
        // The layer is given the names already declared so it can tell which of its own are new.
        // With no TSL layer, only globalcat.2da counts.
        foreach (var declaration in data.Resources.TslLayer?.GlobalDeclarations(names.Contains)
                                     ?? [])
            list.Add(declaration);
        return list;
    }

    /// <summary>How many declarations were installed.</summary>
    public int DeclaredCount => _declared.Count;

    /// <summary>Whether <paramref name="name"/> was declared with this
    /// type (the type is compared case-insensitively).</summary>
    public bool IsDeclared(string name, string type) =>
        _declared.TryGetValue(name, out var declared)
        && declared.Equals(type, StringComparison.OrdinalIgnoreCase);

    /// <summary>GetBoolean — false for an unknown or unset name.</summary>
    public bool GetBoolean(string name) => _booleans.GetValueOrDefault(name);

    public void SetBoolean(string name, bool value)
    {
        if (IsDeclared(name, "Boolean")) _booleans[name] = value;
    }

    /// <summary>GetNumber — 0 for an unknown or unset name.</summary>
    public int GetNumber(string name) => _numbers.GetValueOrDefault(name);

    /// <summary>SetNumber — truncated to sbyte.</summary>
    public void SetNumber(string name, int value)
    {
        // The cast wraps rather than clamps, so SetNumber(n, 200) stores -56. IncrementNumber and
        // DecrementNumber clamp instead.
        if (IsDeclared(name, "Number")) _numbers[name] = (sbyte)value;
    }

    /// <summary>Adds to a number, clamped at <see cref="sbyte.MaxValue"/>.
    /// False if the name is not a declared number.</summary>
    public bool IncrementNumber(string name, int amount)
    {
        if (!IsDeclared(name, "Number")) return false;
        int v = GetNumber(name) + amount;
        // Example: 120 plus 20 gives 140, which is stored as 127.
        _numbers[name] = v > sbyte.MaxValue ? sbyte.MaxValue : (sbyte)v;
        return true;
    }

    /// <summary>Subtracts from a number, clamped at <see cref="sbyte.MinValue"/>.
    /// False if the name is not a declared number.</summary>
    public bool DecrementNumber(string name, int amount)
    {
        if (!IsDeclared(name, "Number")) return false;
        int v = GetNumber(name) - amount;
        // Example: -120 minus 20 gives -140, which is stored as -128.
        _numbers[name] = v < sbyte.MinValue ? sbyte.MinValue : (sbyte)v;
        return true;
    }

    /// <summary>GetString — "" for an unknown or unset name.</summary>
    public string GetString(string name) => _strings.GetValueOrDefault(name) ?? "";

    public void SetString(string name, string value)
    {
        if (IsDeclared(name, "String")) _strings[name] = value;
    }

    /// <summary>GetLocation — the stored position and facing; the default
    /// value for an undeclared or unset name.</summary>
    public (Vector3 position, Vector3 facing) GetLocation(string name)
    {
        // Unlike the other getters, this also checks the declared type before returning a stored
        // value.
        return IsDeclared(name, "Location") ? _locations.GetValueOrDefault(name) : default;
    }

    /// <summary>Stores the position and facing of a declared location global.</summary>
    public void SetLocation(string name, Vector3 position, Vector3 facing)
    {
        if (IsDeclared(name, "Location")) _locations[name] = (position, facing);
    }

    /// <summary>The stored locations.</summary>
    public IReadOnlyDictionary<string, (Vector3 position, Vector3 facing)> Locations =>
        _locations;

    /// <summary>The declared type of <paramref name="name"/> (null if
    /// undeclared).</summary>
    public string TypeOf(string name) =>
        _declared.GetValueOrDefault(name);

    public IReadOnlyDictionary<string, bool> Booleans => _booleans;
    public IReadOnlyDictionary<string, int> Numbers => _numbers;
    public IReadOnlyDictionary<string, string> Strings => _strings;
}
