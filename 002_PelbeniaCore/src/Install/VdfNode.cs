namespace Pelbenia.Core.Install;

// Steam account data is KeyValues text. Keys may repeat, so the children
// are kept in order, duplicates included.
public sealed class VdfNode
{
    /// <summary>
    /// A list rather than a dictionary keeps repeated keys and their file order.
    /// </summary>
    private readonly List<(string Key, VdfNode Node)> _children = [];

    public VdfNode(string? value = null)
    {
        Value = value;
    }

    public string? Value { get; }

    public IReadOnlyList<(string Key, VdfNode Node)> Children => _children;

    internal void Add(string key, VdfNode node) => _children.Add((key, node));

    public VdfNode? this[string key]
    {
        get
        {
            foreach (var (name, node) in _children)
            {
                // A repeated key returns its first occurrence.
                if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) return node;
            }
            return null;
        }
    }

    public string? Get(string key) => this[key]?.Value;
}
