using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Every global declared by <c>GLOBALCAT.2DA</c> and the TSL layer, with the type it binds.
///
/// A write to an undeclared name or through the wrong type is ignored, and a read of a
/// name that holds no value returns zero.
/// </summary>
public sealed class GlobalVariables
{
    /// <summary>The longest name that is declared; longer names are skipped.</summary>
    public const int MaxNameLength = 21;

    /// <summary>
    /// Maps each declared name to its type string; every store only ever gains names declared here.
    /// </summary>
    private readonly Dictionary<string, string> _declared = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All tables ignore case, so names differing only in case share one slot.
    /// </summary>
    private readonly Dictionary<string, bool> _booleans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _numbers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Vector3 Position, Vector3 Facing)> _locations =
        new(StringComparer.OrdinalIgnoreCase);

    public GlobalVariables(GameData data)
    {
        foreach (var (name, type) in Declarations(data))
        {
            // First declaration wins: a repeated name does not overwrite the earlier binding.
            if (name.Length <= MaxNameLength)
            {
                // TryAdd keeps the first binding, so a later row for the same name never changes
                // its type.
                _declared.TryAdd(name, type);
            }
        }
    }

    /// <summary>
    /// Every declaration, in order: the 2DA's rows, then the declarations the TSL layer
    /// adds, given the names already on the table.
    /// </summary>
    public static List<(string Name, string Type)> Declarations(GameData data)
    {
        var list = new List<(string, string)>();
        var onTable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows missing either a name or a type are skipped rather than failing the load.
        var table = data.Get2DA("globalcat");
        for (var i = 0; i < table.RowCount; i++)
        {
            if (table.GetString(i, "name") is { } name && table.GetString(i, "type") is { } type)
            {
                list.Add((name, type));
                onTable.Add(name);
            }
        }
        // Without a TSL layer only the 2DA rows are declared.
        var tsl = data.Resources.TslLayer;
        if (tsl != null)
        {
            // The layer gets a lookup of the table's names so it can decide which declarations to
            // add around them.
            list.AddRange(tsl.GlobalDeclarations(onTable.Contains));
        }
        return list;
    }

    /// <summary>How many names are declared.</summary>
    public int DeclaredCount => _declared.Count;

    /// <summary>
    /// A name declared with another type fails this check, which is what makes a wrong-typed write
    /// a no-op.
    /// </summary>
    public bool IsDeclared(string name, string type) =>
        _declared.TryGetValue(name, out var t) && t.Equals(type, StringComparison.OrdinalIgnoreCase);

    // Accessors. A name that holds no value returns NWScript's zero.

    public bool GetBoolean(string name) => _booleans.GetValueOrDefault(name);

    public void SetBoolean(string name, bool value)
    {
        // Writes go through IsDeclared but reads do not, so a read of any undeclared name simply
        // finds no value.
        if (IsDeclared(name, "Boolean")) _booleans[name] = value;
    }

    public int GetNumber(string name) => _numbers.GetValueOrDefault(name);

    /// <summary>A Number is a signed byte; the write keeps only the low byte.</summary>
    public void SetNumber(string name, int value)
    {
        // The cast wraps rather than clamps: 200 is stored as -56, and 256 as 0.
        if (IsDeclared(name, "Number")) _numbers[name] = (sbyte)value;
    }

    /// <summary><c>IncrementNumber</c>: clamped at the top of the signed byte range.</summary>
    public bool IncrementNumber(string name, int amount)
    {
        if (!IsDeclared(name, "Number")) return false;
        // Summed in int first so the overflow can be seen; at 120 plus 10 the sum 130 is clamped
        // to 127.
        var v = GetNumber(name) + amount;
        // Only the top is clamped; a negative amount that goes below -128 still wraps through the
        // cast.
        _numbers[name] = v > sbyte.MaxValue ? sbyte.MaxValue : (sbyte)v;
        return true;
    }

    /// <summary><c>DecrementNumber</c>: clamped at the bottom of the signed byte range.</summary>
    public bool DecrementNumber(string name, int amount)
    {
        if (!IsDeclared(name, "Number")) return false;
        // At -120 minus 10 the difference -130 is clamped to -128; a negative amount past 127
        // wraps instead.
        var v = GetNumber(name) - amount;
        _numbers[name] = v < sbyte.MinValue ? sbyte.MinValue : (sbyte)v;
        return true;
    }

    /// <summary>A String is empty when unset, never null.</summary>
    public string GetString(string name) => _strings.GetValueOrDefault(name) ?? "";

    public void SetString(string name, string value)
    {
        if (!IsDeclared(name, "String"))
        {
            return;
        }
        // A null value can be stored; GetString still returns empty for it.
        _strings[name] = value;
    }

    // A Location stores (position, facing) as given.

    /// <summary>An undeclared name or a non-Location read returns NWScript's zero location.</summary>
    public (Vector3 Position, Vector3 Facing) GetLocation(string name) =>
        IsDeclared(name, "Location") ? _locations.GetValueOrDefault(name) : default;

    public void SetLocation(string name, Vector3 position, Vector3 facing)
    {
        // Unlike the other getters, GetLocation also checks the declaration, so a stale entry is
        // hidden from reads.
        if (IsDeclared(name, "Location")) _locations[name] = (position, facing);
    }

    /// <summary>The stored Locations.</summary>
    public IReadOnlyDictionary<string, (Vector3 Position, Vector3 Facing)> Locations => _locations;

    /// <summary>The type a declared name carries, or null.</summary>
    public string? TypeOf(string name) => _declared.GetValueOrDefault(name);

    /// <summary>The stored values.</summary>
    public IReadOnlyDictionary<string, bool> Booleans => _booleans;
    public IReadOnlyDictionary<string, int> Numbers => _numbers;
    public IReadOnlyDictionary<string, string> Strings => _strings;
}
