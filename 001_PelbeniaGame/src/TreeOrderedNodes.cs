using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game;

// A list of nodes kept in scene tree order, so they update in the order their own _Process
// would have run. While a pass walks it, a node that leaves only empties its slot and one that
// joins waits; both are settled when the pass ends.
public sealed class TreeOrderedNodes<T> where T : Node
{
    readonly List<T> _nodes = new();
    readonly List<T> _joining = new();
    bool _inPass;

    public int Count => _nodes.Count - Empty() + _joining.Count;

    // null where the node left during the pass.
    public T this[int index] => _nodes[index];

    public void Add(T node)
    {
        if (_inPass)
        {
            if (!_joining.Contains(node))
                _joining.Add(node);
            return;
        }
        if (!_nodes.Contains(node))
            Insert(node);
    }

    public void Remove(T node)
    {
        if (_joining.Remove(node) || !_inPass)
        {
            _nodes.Remove(node);
            return;
        }
        int at = _nodes.IndexOf(node);
        if (at >= 0)
            _nodes[at] = null;
    }

    // Starts a pass: the number of slots it walks.
    public int BeginPass()
    {
        _inPass = true;
        return _nodes.Count;
    }

    public void EndPass()
    {
        _inPass = false;
        _nodes.RemoveAll(n => n == null);
        foreach (T node in _joining)
            Insert(node);
        _joining.Clear();
    }

    int Empty()
    {
        int empty = 0;
        foreach (T node in _nodes)
            if (node == null)
                empty++;
        return empty;
    }

    // Before the first node that comes later in the tree.
    void Insert(T node)
    {
        int at = _nodes.Count;
        for (int i = 0; i < _nodes.Count; i++)
            if (!node.IsGreaterThan(_nodes[i]))
            {
                at = i;
                break;
            }
        _nodes.Insert(at, node);
    }
}
