using System.Buffers.Binary;
using System.Collections;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using Pelbenia.Core.IO;
using Pelbenia.Core.World;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private readonly partial struct OnHitRow : IEquatable<OnHitRow>
    {
        private readonly bool _timed;
        private readonly int _saveKind, _saveType;

        public OnHitRow(bool Timed, int SaveKind, int SaveType) => (_timed, _saveKind, _saveType) = (Timed, SaveKind, SaveType);

        public bool Timed => _timed;
        public int SaveKind => _saveKind;
        public int SaveType => _saveType;
        /// <summary>
        /// Renders as "OnHitRow { Timed = …, SaveKind = …, SaveType = … }". There is a single space
        /// before the closing brace because PrintMembers always reports that it wrote members.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("OnHitRow");
            builder.Append(" { ");
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Timed = ");
            builder.Append(Timed.ToString());
            builder.Append(", SaveKind = ");
            builder.Append(SaveKind.ToString());
            builder.Append(", SaveType = ");
            builder.Append(SaveType.ToString());
            return true;
        }

        public static bool operator !=(OnHitRow left, OnHitRow right) => !(left == right);

        public static bool operator ==(OnHitRow left, OnHitRow right) => left.Equals(right);

        /// <summary>
        /// Combines the three fields with the fixed multiplier -1521134295, in the order Timed,
        /// SaveKind, SaveType. Equal rows always hash alike because Equals compares the same three
        /// fields.
        /// </summary>
        public override int GetHashCode() =>
            (EqualityComparer<bool>.Default.GetHashCode(_timed) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_saveKind)) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(_saveType);

        public override bool Equals(object? obj) => obj is OnHitRow other && Equals(other);

        public bool Equals(OnHitRow other) =>
            EqualityComparer<bool>.Default.Equals(_timed, other._timed)
            && EqualityComparer<int>.Default.Equals(_saveKind, other._saveKind)
            && EqualityComparer<int>.Default.Equals(_saveType, other._saveType);

        /// <summary>
        /// Yields the three values in declaration order, so a positional pattern reads Timed,
        /// SaveKind, SaveType.
        /// </summary>
        public void Deconstruct(out bool Timed, out int SaveKind, out int SaveType)
        {
            Timed = this.Timed;
            SaveKind = this.SaveKind;
            SaveType = this.SaveType;
        }
    }

    internal readonly struct SimulationScope(GameWorld world) : IDisposable
    {
        /// <summary>
        /// Only undoes the one increment taken when the scope opened. Nested scopes unwind in
        /// reverse order, and the world counts as simulating until the count returns to its
        /// starting value.
        /// </summary>
        public void Dispose() => world._simulating--;
    }

    /// <summary>Live (unDestroyed) objects. The backing store still holds destroyed objects simulation expects and
    /// script serials point at, so anything that walks objects or mutates one while it runs — an enchantment toggle
    /// from projectile progress, party progress firing hit scripts that walk every creature — has to step over them;
    /// this is that filter, once. Mutate by enumerating a snapshot (<c>.Where(…).ToList()</c>), or on the dictionary.</summary>
    public readonly struct LiveObjects(Dictionary<uint, GameObject> objects) : IEnumerable<GameObject>
    {
        public Enumerator GetEnumerator() => new(objects.Values.GetEnumerator());
        IEnumerator<GameObject> IEnumerable<GameObject>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// This is a struct enumerator over the dictionary's own value enumerator. Changing the
        /// dictionary while the walk runs makes MoveNext throw, which is why mutation goes through
        /// a snapshot.
        /// </summary>
        public struct Enumerator(Dictionary<uint, GameObject>.ValueCollection.Enumerator values) : IEnumerator<GameObject>
        {
            private Dictionary<uint, GameObject>.ValueCollection.Enumerator _values = values;
            public readonly GameObject Current => _values.Current;
            readonly object IEnumerator.Current => Current;
            public bool MoveNext()
            {
                // Skips destroyed entries without removing them from the dictionary, because
                // simulation and script serials still point at them. An empty dictionary, or one
                // holding only destroyed objects, ends the walk with no items.
                while (_values.MoveNext())
                    if (!_values.Current.Destroyed)
                        return true;
                return false;
            }
            /// <summary>
            /// Resetting is not supported. To walk the live objects again, start a new enumeration
            /// from LiveObjects.
            /// </summary>
            public void Reset() => throw new NotSupportedException();
            public void Dispose() => _values.Dispose();
        }
    }
    internal readonly struct HandChangeScope(GameWorld world, HandChange previous) : IDisposable
    {
        /// <summary>
        /// Puts back the context that was current when the scope opened rather than clearing it, so
        /// a nested hand change hands control back to the one outside it.
        /// </summary>
        public void Dispose() => world.HandChangeContext = previous;
    }

    internal readonly struct DestroyedItemScope(GameWorld world, ItemObject? previous) : IDisposable
    {
        /// <summary>
        /// Restores the previous destroyed hand item instead of clearing it. An outer scope still
        /// sees its own item after an inner scope ends.
        /// </summary>
        public void Dispose() => world.DestroyedHandItem = previous;
    }

    /// <summary>Which encumbrance body hooks a creature happens to have, live. The dominant hook decides; every
    /// encumbrance read of a hooked creature goes through this, so none of the three paths can disagree.</summary>
    private readonly record struct BodyHooks(bool Right, bool Left, bool SupermodelHooks);

    /// <summary>One side's detection terms, plus the combat modifiers layered on top, in formula order:
    /// distance, rear-arc penalty, combat penalty, area, size, wall.</summary>
    public readonly record struct DetectionTerms(int Awareness, int Roll, int StealthRank, int StealthRoll, int PerceiverStill, int TargetStill, int Distance, int RearArc, int Combat, int Area, int Size, int Wall = 0)
    {
        /// <summary>The sum the comparison reads: positive means detected.</summary>
        public int Score => Awareness + Roll - StealthRank - StealthRoll + PerceiverStill - TargetStill + Distance + RearArc + Combat + Area + Size + Wall;

        /// <summary>The trace's awareness-side total, before the stealth side arrives.</summary>
        public int AwarenessTotal => Roll + Awareness + PerceiverStill + Distance + RearArc + Combat;

        /// <summary>The trace's stealth-side total: the check the awareness total was being read against.</summary>
        public int StealthTotal => StealthRoll + StealthRank + TargetStill;

        /// <summary>What the trace writes beside the score.</summary>
        public string Describe() => $"awareness {Awareness} + roll {Roll} - stealth {StealthRank} - roll {StealthRoll}, still +{PerceiverStill}/-{TargetStill}, " +
            $"distance {Distance}, rear {RearArc}, combat {Combat}, area {Area}, size {Size}, wall {Wall} = {Score}";
    }

    /// <summary>One memoized wall verdict: the column is a pure function of its two endpoints' positions and the state
    /// of the doors.</summary>
    private readonly record struct WallCacheEntry(Vector3 From, Vector3 To, long DoorVersion, int Term);

    /// <summary>As <see cref="WallCacheEntry"/>, for the full line-of-sight trace of the same two endpoints under the
    /// same doors.</summary>
    private readonly record struct SightCacheEntry(Vector3 From, Vector3 To, long DoorVersion, bool Clear);

    /// <summary>Calculating a rule must not set a character talking, running script 673, or firing a way door's
    /// TRIGGER.</summary>
    internal readonly struct RuleCalculation(GameWorld world) : IDisposable
    {
        /// <summary>
        /// Ending the calculation is left to the world, so every way out of a using block closes
        /// it. That includes an exception thrown partway through.
        /// </summary>
        public void Dispose() => world.EndRuleCalculation();
    }

    /// <summary>Holds deferred events while a dialogue runs; on release restores the previous hold and, once nothing
    /// holds and no script runs, drains the deferred queue, then the dialogue's equips and jumps.</summary>
    internal readonly struct DialogueEventHold(GameWorld world, bool wasHeld, int equipSerial, int jumpSerial) : IDisposable
    {
        public void Dispose()
        {
            // Restore the held state first, and drain right away if that ends the hold.
            world._holdDeferred = wasHeld;
            // The drain is skipped while an outer hold is still in force or a script is still
            // running. In that case the queued work stays for whoever releases last.
            if (!wasHeld && world._scriptDepth == 0)
            {
                world.RunDeferred();
                // The equip only once the conversation's own queue has drained.
                world.RunDialogueEquips(equipSerial);
                // The mode transition's jump, released only once that queue has drained: a def: queued by the same
                // move must not land first.
                world.ShowDialogueJumps(jumpSerial);
            }
        }
    }
}
