/*
 * Declares four enums nested in the partial GameWorld class for its other members to use; only
 * SecurityResult gives its members explicit numeric values.
 */
using System.Buffers;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Generic;
using Pelbenia.Core.Formats.Ltr;
using Pelbenia.Core.Formats.Mlk;
using Pelbenia.Core.Formats.Lip;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Media;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Movies.Bik;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDa;
using Pelbenia.Core.Graphics;
using Pelbenia.Core.Materials;
using Pelbenia.Core.Scripting.Nwscript;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld {
  private enum LeaderAfterRound {
    Stop,
    Attack,
    Search
  }

  internal enum ObjectArrival {
    None,
    Blocked,
    Complete
  }

  public enum SaveBase { Fortitude, Reflex, Will }

  /// <summary>
  /// The values are explicit and skip 2 and 4, so casting to int yields 0, 1, 3 or 5 rather than
  /// declaration positions.
  /// </summary>
  public enum SecurityResult {
    FailedInCombat = 0, // SECURITY_RESULT_FAILED_IN_COMBAT
    Success = 1,
    SkillTooLow = 3,    // SECURITY_RESULT_FAILED_SKILL_TOO_LOW
    Impossible = 5      // SECURITY_RESULT_IMPOSSIBLE
  }
}
