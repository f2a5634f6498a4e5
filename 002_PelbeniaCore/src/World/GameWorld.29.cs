/*
 * Nested helper types for GameWorld: an attack outcome record that deconstructs into a flat tuple,
 * small row records, disposable scopes that put a world field back on Dispose, and a struct
 * enumerator that walks the object dictionary while skipping destroyed entries. The scopes capture
 * only a world reference and, for two of them, a saved value, so their Dispose calls must run in
 * reverse order of creation for nested scopes to unwind correctly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelbenia.Core.Anim;
using Pelbenia.Core.Data;
using Pelbenia.Core.Data.Protos;
using Pelbenia.Core.Items;
using Pelbenia.Core.Spells;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    internal readonly partial record struct AttackOutcome
    {
        public string Line { get; init; }
        public IReadOnlyList<Effect> OnHit { get; init; }
        public IReadOnlyList<HitFeedbackLine> DamageLines { get; init; }
        public bool OffHand { get; init; }
        public string DeflectionLine { get; init; }
        public int[] DamageList { get; init; }
        public CombatRules.AttackRoll Roll { get; init; }
        public IReadOnlyList<string> Breakdowns { get; init; }
        public int LandedState { get; init; }
        public string DamageTerms { get; init; }
        public bool CoupDeGrace { get; init; }
        public bool SneakAttack { get; init; }

        /// <summary>
        /// The out order is fixed, with Result, Damage and Feedback first, and callers' positional
        /// patterns depend on it; adding a property means adding an out parameter and its
        /// assignment.
        /// </summary>
        public void Deconstruct(out int Result, out int Damage, out int[] Feedback, out string Line,
            out IReadOnlyList<Effect> OnHit, out IReadOnlyList<HitFeedbackLine> DamageLines,
            out bool OffHand, out string DeflectionLine, out int[] DamageList,
            out CombatRules.AttackRoll Roll, out IReadOnlyList<string> Breakdowns,
            out int LandedState, out string DamageTerms, out bool CoupDeGrace, out bool SneakAttack)
        {
            Result = this.Result; Damage = this.Damage; Feedback = this.Feedback;
            Line = this.Line; OnHit = this.OnHit; DamageLines = this.DamageLines;
            OffHand = this.OffHand; DeflectionLine = this.DeflectionLine; DamageList = this.DamageList;
            Roll = this.Roll; Breakdowns = this.Breakdowns; LandedState = this.LandedState;
            DamageTerms = this.DamageTerms; CoupDeGrace = this.CoupDeGrace; SneakAttack = this.SneakAttack;
        }
    }
    private readonly record struct UnsentSwing(CreatureObject Attacker, int Serial,
        bool Grunt, bool Visual, int Feat, int WeaponClass, bool Ranged, bool Ended);
    private readonly record struct OnHitRow(bool Timed, int SaveKind, int SaveType);
    internal readonly struct SimulationScope : IDisposable
    {
        private readonly GameWorld _world;
        public SimulationScope(GameWorld world) => _world = world;
        /// <summary>
        /// Dispose only decrements the counter, and because the struct can be copied, disposing two
        /// copies of one scope decrements twice.
        /// </summary>
        public void Dispose() => _world._simulating--;
    }
    /// <summary>Enumerates live objects without Values.Where's closure, iterator
    /// state machine, and delegate invoke.</summary>
    public readonly struct LiveObjects : IEnumerable<GameObject>
    {
        private readonly Dictionary<uint, GameObject> _objects;
        public LiveObjects(Dictionary<uint, GameObject> objects) => _objects = objects;
        /// <summary>
        /// Returning the concrete struct lets foreach bind to it directly without boxing; the
        /// interface implementations below box it for LINQ or interface callers.
        /// </summary>
        public Enumerator GetEnumerator() => new(_objects.Values.GetEnumerator());
        IEnumerator<GameObject> IEnumerable<GameObject>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public struct Enumerator : IEnumerator<GameObject>
        {
            private Dictionary<uint, GameObject>.ValueCollection.Enumerator _values;
            public Enumerator(Dictionary<uint, GameObject>.ValueCollection.Enumerator values) => _values = values;
            /// <summary>
            /// Only meaningful after MoveNext has returned true.
            /// </summary>
            public readonly GameObject Current => _values.Current;
            readonly object IEnumerator.Current => Current;
            /// <summary>
            /// Advances the underlying dictionary enumerator until it finds an object that is not
            /// destroyed, so values A, B (destroyed), C yield A then C; the Dictionary enumerator
            /// throws InvalidOperationException if the dictionary is modified during the walk.
            /// </summary>
            public bool MoveNext()
            {
                while (_values.MoveNext())
                    if (!_values.Current.Destroyed)
                        return true;
                return false;
            }
            /// <summary>
            /// Restarting needs a fresh GetEnumerator call instead.
            /// </summary>
            public void Reset() => throw new NotSupportedException();
            public void Dispose() => _values.Dispose();
        }
    }
    internal readonly struct HandChangeScope : IDisposable
    {
        private readonly GameWorld _world;
        private readonly HandChange _previous;
        public HandChangeScope(GameWorld world, HandChange previous)
        { _world = world; _previous = previous; }
        /// <summary>
        /// Restores the context captured at construction, so the caller must pass the value that
        /// was current before overwriting it.
        /// </summary>
        public void Dispose() => _world.HandChangeContext = _previous;
    }
    internal readonly struct DestroyedItemScope : IDisposable
    {
        private readonly GameWorld _world;
        private readonly ItemObject _previous;
        public DestroyedItemScope(GameWorld world, ItemObject previous)
        { _world = world; _previous = previous; }
        /// <summary>
        /// Same pattern as HandChangeScope: the saved item is written back on Dispose.
        /// </summary>
        public void Dispose() => _world.DestroyedHandItem = _previous;
    }
    private readonly record struct BodyHooks(bool Right, bool Left, bool SupermodelHooks);
    public readonly partial record struct DetectionTerms(
        int Awareness, int Roll, int StealthRank, int StealthRoll,
        int PerceiverStill, int TargetStill, int Distance, int RearArc,
        int Combat, int Area, int Size, int Wall = 0);
}
