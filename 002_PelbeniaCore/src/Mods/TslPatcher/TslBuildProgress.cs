using System.Collections.Concurrent;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>What <see cref="TslPatchRun.BuildAsync"/> is doing, for whatever's watching.</summary>
public sealed record TslBuildProgress(string ModId, string Title, int Number, int Total, int Step) {
   /// <summary>Done-ish, counting the step inside the current mod.</summary>
   public double Fraction {
      // Number counts from 1 and a negative Step counts as 0. With 4 steps, mod 2 of 4 at step 2
      // gives (1 + 0.5) / 4 = 0.375.
      get => Math.Clamp(((Number - 1) + Math.Max(0, Step) / (double)TslPatchRun.Steps.Count) / Total, 0d, 1d);
   }
}
