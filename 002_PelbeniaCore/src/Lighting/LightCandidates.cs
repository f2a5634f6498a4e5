using System;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The pool the lights are scored into before selection.
///
/// A plain array rather than a list: the pool is refilled rather than
/// created anew. <see cref="Clear"/> resets the size and keeps the storage,
/// and storage grows only to its high-water mark.
/// </summary>
public sealed class LightCandidates
{
    /// <summary>
    /// Only the first Count entries of the backing array are candidates; entries past it are
    /// default values left by Clear.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>The candidate at <paramref name="index"/>. The array may be longer; <see cref="Count"/> is the length that means anything.</summary>
    public LightCandidate this[int index] => _items[index];

    /// <summary>
    /// Forget the pool apart from its capacity. Entries are cleared so a
    /// candidate the pool held last stops being a reason to keep its light.
    /// </summary>
    public void Clear()
    {
        Array.Clear(_items, 0, Count);
        Count = 0;
    }

    /// <summary>Add a candidate, keeping the pool ordered by the lights' pool index.</summary>
    public void Add(SceneLight light, float score) => Add(light, score, light.PoolIndex);

    /// <summary>
    /// Add a candidate after every candidate whose light's pool index is at
    /// most <paramref name="rank"/>, shifting the later ones up.
    /// </summary>
    public void Add(SceneLight light, float score, int rank)
    {
        // Doubling from an initial sixteen never reaches zero, so growth always makes room; a pool
        // of 16 grows to 32, then 64.
        if (Count == _items.Length)
            Array.Resize(ref _items, Count * 2);

        var i = Count++;
        // Strictly greater, so a candidate whose light has the same pool index as an earlier one
        // goes after it, keeping insertion order among equals.
        while (i > 0 && _items[i - 1].Light.PoolIndex > rank)
        {
            _items[i] = _items[i - 1];
            i--;
        }

        _items[i] = new LightCandidate(light, score);
    }

    /// <summary>
    /// Add a candidate at the end, in no particular order.
    /// <see cref="Sort"/> before relying on the order.
    /// </summary>
    public void Append(SceneLight light, float score)
    {
        if (Count == _items.Length)
            Array.Resize(ref _items, Count * 2);

        _items[Count++] = new LightCandidate(light, score);
    }

    /// <summary>
    /// Put the candidates into <see cref="LightSort.Compare"/> order.
    /// </summary>
    public void Sort() => LightSort.Sort(_items, Count);

    /// <summary>
    /// The index of the candidate holding <paramref name="light"/>, or -1.
    /// A linear scan: these pools are small.
    /// </summary>
    public int IndexOf(SceneLight light)
    {
        for (int i = 0; i < Count; i++)
            if (ReferenceEquals(_items[i].Light, light))
                return i;

        // Matching is by reference, so two distinct light objects never match each other even if
        // they compare alike.
        return -1;
    }

    private LightCandidate[] _items = new LightCandidate[16];
}
