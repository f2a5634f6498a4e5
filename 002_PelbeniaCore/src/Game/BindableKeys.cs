using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>
/// The rows of bindablekeys.2da: the physical keys the player can rebind, by key id and name.
/// </summary>
public sealed class BindableKeys
{
    private readonly Dictionary<int, BindableKey> _byId = new();
    /// <summary>
    /// Names match case-insensitively, so IdOf finds "KEYBOARD_A" and "a" alike; the full form is
    /// tried first.
    /// </summary>
    private readonly Dictionary<string, int> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Row label <c>keyN</c> is key id <c>N + 6</c>.</summary>
    public const int FirstId = 6;

    /// <summary>Key id of the escape key.</summary>
    public const int Escape = 31;

    public IReadOnlyCollection<BindableKey> All => _byId.Values;

    public BindableKey? Get(int id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Key id for a key name: the full <c>KEYBOARD_x</c> form or the short <c>x</c>.
    /// </summary>
    public int? IdOf(string keyName)
        => _byName.TryGetValue(keyName, out int id) || _byName.TryGetValue("KEYBOARD_" + keyName, out id)
            ? id
            : null;

    public bool IsBindable(int id) => Get(id)?.Bindable ?? false;

    public static BindableKeys Load(GameData data) => FromTable(data.Get2DA("bindablekeys"));

    public static BindableKeys FromTable(TwoDATable table)
    {
        var result = new BindableKeys();
        for (int row = 0; row < table.RowCount; row++)
        {
            // The row label is "keyN".
            string label = table.RowLabels[row];
            // Rows not labelled "key" plus a number are skipped. "key25" gives id 25 + 6 = 31, the
            // Escape id.
            if (!label.StartsWith("key", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(label.AsSpan(3), out int index))
                continue;

            var key = new BindableKey(
                Id: index + FirstId,
                KeyName: table.GetString(row, "keyname") ?? "",
                NameStrRef: table.GetInt(row, "keynamestrref") ?? 0,
                Bindable: table.GetInt(row, "bindable") == 1);

            // A repeated row number overwrites the earlier key, but TryAdd keeps the first id for
            // a repeated name. Keys with an empty name are reachable by id only.
            result._byId[key.Id] = key;
            if (key.KeyName.Length > 0)
                result._byName.TryAdd(key.KeyName, key.Id);
        }

        return result;
    }
}
