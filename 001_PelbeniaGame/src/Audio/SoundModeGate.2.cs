using System.Collections.Generic;
using Godot;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Pauses (and resumes) each tracked player as its group leaves (and re-enters) the sounds the
/// current mode plays, its playback position kept. One-shots held too long are cut instead.
/// </summary>
public partial class SoundModeGate : Node {
   private sealed class Entry {
      public required Node Player;
      public required SoundGroup Group;
      public required SoundModes Modes;
      public required SoundModeHold Hold;
      public string Label;
   }
   /// <summary>
   /// Static: every gate node and every caller share one tracked list.
   /// </summary>
   private static readonly List<Entry> Tracked = [];
   /// <summary>
   /// Kept between frames and cleared after each pass, so a cut allocates no new list.
   /// </summary>
   private static readonly List<Entry> ToCut = [];

   /// <summary>
   /// Gates a player by its group until it leaves the tree.
   /// </summary>
   public static void Track(Node player, SoundGroup group, SoundModes modes,
      bool oneShot = false, string label = null) {
      var entry = new Entry { Player = player, Group = group, Modes = modes, Hold = new SoundModeHold { OneShot = oneShot }, Label = label };
      Tracked.Add(entry);
      // Nothing else removes this entry until the player leaves or is freed.
      player.TreeExiting += () => Tracked.Remove(entry);
      Apply(entry);
   }

   /// <summary>
   /// As Track, but tracked until untracked: for pooled players, which never leave their parents.
   /// </summary>
   public static void TrackUntilUntracked(Node player, SoundGroup group, SoundModes modes,
      bool oneShot = false, string label = null) {
      var entry = new Entry { Player = player, Group = group, Modes = modes, Hold = new SoundModeHold { OneShot = oneShot }, Label = label };
      Tracked.Add(entry);
      // Pooled players never leave the tree, so without Untrack the entry would stay and keep
      // gating the player's next use.
      Apply(entry);
   }

   /// <summary>
   /// Drops every tracked entry for a player.
   /// </summary>
   public static void Untrack(Node player) {
      for (int i = Tracked.Count - 1; i >= 0; i--) if (Tracked[i].Player == player) Tracked.RemoveAt(i);
   }

   /// <summary>
   /// Notes a (re)start of a gated player: an entry already tracked for it has its group updated and its
   /// hold reset and re-applied; otherwise the player is tracked.
   /// </summary>
   public static void Started(Node player, SoundGroup group, SoundModes modes,
      bool oneShot = false, string label = null) {
      // With no modes there is nothing to gate against, so the player is neither tracked nor
      // updated.
      if (modes == null) return;
      var entry = FindEntry(player);
      if (entry != null) {
         entry.Group = group;
         // A fresh start clears the old hold, so time already held doesn't count toward cutting
         // the new play.
         entry.Hold.Reset();
         Apply(entry);
      } else Track(player, group, modes, oneShot, label);
   }

   private static Entry FindEntry(Node player) {
      foreach (var entry in Tracked) if (entry.Player == player) return entry;
      return null;
   }

   public override void _Ready() =>
      // Keeps gating while the tree is paused.
      ProcessMode = ProcessModeEnum.Always;

   public override void _Process(double delta) {
      using var profile = Profiler.Scope("SoundModeGate");
      ApplyAll();
      CutHeldOneShots();
   }

   /// <summary>
   /// Re-evaluates every tracked player now, dropping the freed ones.
   /// </summary>
   public static void ApplyAll() {
      // Freed players are dropped first, since Apply would touch them.
      Tracked.RemoveAll(e => !GodotObject.IsInstanceValid(e.Player));
      foreach (var entry in Tracked) Apply(entry);
   }

   private static void Apply(Entry entry) {
      bool audible = entry.Modes.Plays(entry.Group);
      switch (entry.Player) {
         case AudioStreamPlayer audio:
            bool paused = entry.Hold.Apply(audible, audio.Playing, audio.StreamPaused);
            // Writes only on change, so an unchanged pause state isn't set again every frame.
            if (paused == audio.StreamPaused) break;
            audio.StreamPaused = paused;
            break;
         case AudioStreamPlayer3D positioned:
            bool pausedHere = entry.Hold.Apply(audible, positioned.Playing, positioned.StreamPaused);
            if (pausedHere != positioned.StreamPaused) positioned.StreamPaused = pausedHere;
            break;
      }
   }

   /// <summary>
   /// Stops the one-shot players whose hold says to cut them, clears their pause and signals them
   /// finished: a one-shot isn't resumed.
   /// </summary>
   private static void CutHeldOneShots() {
      // Collected first because emitting Finished can free the player and remove its entry from
      // Tracked while the list is being walked.
      foreach (var entry in Tracked) if (entry.Hold.Cut) ToCut.Add(entry);
      if (ToCut.Count == 0) return;
      foreach (var entry in ToCut) {
         // Reset before the validity check, so a freed player's hold doesn't ask for a cut again.
         entry.Hold.Reset();
         var player = entry.Player;
         if (!GodotObject.IsInstanceValid(player)) continue;
         switch (player) {
            case AudioStreamPlayer audio:
               audio.Stop();
               // Stop doesn't clear the pause.
               audio.StreamPaused = false;
               break;
            case AudioStreamPlayer3D positioned:
               positioned.Stop();
               positioned.StreamPaused = false;
               break;
            default:
               // Other node types are skipped without a trace and without a Finished signal.
               continue;
         }
         if (Samples.TraceSample is { } trace)
            trace($"{entry.Label ?? player.Name.ToString()} ({entry.Group}) cut by sound mode {(int)entry.Modes.Current} " +
               $"({entry.Modes.Current}): a one-shot isn't resumed");
         // Emitted by hand because Stop doesn't emit Finished; this is what lets Bind release the
         // voice and free the player.
         player.EmitSignal(AudioStreamPlayer.SignalName.Finished);
      }
      ToCut.Clear();
   }
}
