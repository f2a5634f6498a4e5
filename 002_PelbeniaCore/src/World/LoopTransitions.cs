namespace Pelbenia.Core.World;

/// Entry rules for the looping poses (knockdown, set-state lifts, death, sit, collapse):
/// the intro rows leading into a pose, the ids that count as transition loops, and
/// which clip a pose id carries.
public static class LoopTransitions
{
        // The knockdown loop ids and the prone pose.
        public const int Knockdown = 10005;
        public const int Knockdown1 = 10007;
        public const int Prone = 10139;

        // The humanoid fall, get-up and death rows.
        public const int FallRow = 85;
        public const int GetUpRow = 86;
        public const int Die3Row = 374;

        // The non-humanoid fall and get-up rows, and the set-state loops.
        public const int OtherFallRow = 272;
        public const int OtherGetUpRow = 273;
        public const int KnockedBack = 10400;

        public const int WhirlwindLift = 10117;

        // The entry rows into sitting and collapsing.
        public const int SitRow = 456;
        public const int SitDownRow = 20;
        public const int CollapseRow = 559;

        public static bool IsKnockdownLoop(int? id)
        {
            return id is Knockdown or Knockdown1;
        }

        /// <summary>The knockdown loop's clip (Prone for humanoids), only while the model
        /// carries it.</summary>
        public static string KnockdownLoopClip(GameWorld world, CreatureObject creature)
        {
            var clip = CombatRules.Clip(world, creature,
                VisualTurning.IsHumanoid(world, creature) ? Prone : 10006);
            return clip != null && world.CreatureHasAnimation(creature, clip) ? clip : null;
        }

        /// <summary>The looping state's id for the highest applied state, if any.</summary>
        public static int? SetStateLoop(int highestState)
        {
            return highestState switch
            {
                9 => KnockedBack,
                10 => WhirlwindLift,
                _ => null,
            };
        }

        public static bool IsSetStateLoop(int? id) => id is WhirlwindLift or KnockedBack;

        /// <summary>The id a request carries: the id (or -1) when a clip is given or the id
        /// is a transition loop, otherwise none.</summary>
        public static int? RequestId(string clip, int? id)
        {
            // A transition loop keeps its id even without a clip; a clip with no id carries -1.
            return clip != null || IsTransitionLoop(id) ? id ?? -1 : null;
        }

        /// <summary>The pose ids that are transition loops.</summary>
        public static bool IsTransitionLoop(int? id)
        {
            return id is (>= Knockdown and <= 10008)
                or WhirlwindLift or Prone or 10156 or KnockedBack;
        }

        /// <summary>The intro row leading from one pose into another, or none when the
        /// poses need no transition.</summary>
        public static LoopTransition? LeadIn(int? from, int? to, bool humanoid = true)
        {
            // Poses whose entries resolve to the same row need no transition between them;
            // SamePose recurses only with a null source, so it ends.
            if (from == to || SamePose(from, to, humanoid))
            {
                return null;
            }

            // Into death: a humanoid already prone plays only the death row, otherwise it falls
            // then dies; non-humanoids only fall.
            if (to == 10156)
            {
                return humanoid
                    ? (from == Prone ? new LoopTransition(Die3Row) : new LoopTransition(FallRow, Die3Row))
                    : new LoopTransition(OtherFallRow);
            }

            // Leaving a set-state lift always drops and gets up, before any of the dead-loop rows
            // below are checked.
            if (IsSetStateLoop(from))
            {
                return humanoid
                    ? new LoopTransition(FallRow, GetUpRow)
                    : new LoopTransition(OtherFallRow, OtherGetUpRow);
            }

            // The dead-loop entries and exits come before the knockdown and entry-row checks, so
            // 10006 and 10008 never take the generic get-up or fall rows.
            if (to == 10006)
            {
                return new LoopTransition(10221);
            }

            if (to == 10008)
            {
                return new LoopTransition(10222);
            }

            if (from == 10006)
            {
                return new LoopTransition(10223);
            }

            if (from == 10008)
            {
                return new LoopTransition(10224);
            }

            // Leaving a knockdown loop or the death pose: the get-up row.
            if (IsKnockdownLoop(from))
            {
                return new LoopTransition(humanoid ? GetUpRow : OtherGetUpRow);
            }

            if (from == 10156)
            {
                return new LoopTransition(humanoid ? GetUpRow : OtherGetUpRow);
            }

            // Entry rows into sitting or collapsing win over the prone get-up, so prone to sit
            // plays the sit row, not the get-up row.
            if (EntryRow(to) is { } entry)
            {
                return entry;
            }

            // Off the prone pose, the get-up row.
            if (from == Prone)
            {
                return new LoopTransition(GetUpRow);
            }

            // Into a knockdown loop or the prone pose, the falling row.
            return to is Knockdown or Knockdown1
                ? new LoopTransition(humanoid ? FallRow : OtherFallRow)
                : to == Prone ? new LoopTransition(FallRow) : null;
        }

        /// <summary>Two different poses whose entries from no pose resolve to the same
        /// transition.</summary>
        public static bool SamePose(int? from, int? to, bool humanoid)
        {
            // A null on either side or an equal pair never counts as the same pose, which also
            // stops the recursion on identical ids.
            if (from is not int a || to is not int b || a == b)
            {
                return false;
            }

            return LeadIn(null, a, humanoid) is { } first && LeadIn(null, b, humanoid) is { } second && first == second;
        }

        private static LoopTransition? EntryRow(int? to)
        {
            switch (to)
            {
                case 10418:
                    return new LoopTransition(SitRow);
                // Every id from 10424 to 10428 inclusive enters through the same sit-down row.
                case >= 10424 and <= 10428:
                    return new LoopTransition(SitDownRow);
                case 10501:
                    return new LoopTransition(CollapseRow);
                default:
                    return null;
            }
        }

        public static string ClipOf(GameWorld world, CreatureObject creature, int value)
        {
            // Values under 10000 are row numbers read by name; higher values are pose ids resolved
            // per creature.
            return value < 10000 ? CombatRules.AnimationName(world, value) : CombatRules.Clip(world, creature, value);
        }

        /// <summary>Whether a pose change enters one of the two dead loops.</summary>
        public static bool EntersDeadLoop(int? from, int? to)
        {
            // The pattern binds only to; a move from 10006 to 10008 still counts as entering.
            return from != to && to is 10006 or 10008;
        }
}
