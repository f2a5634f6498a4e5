using System;
using Godot;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;

namespace Pelbenia.Game.Audio;

// Plays sample entities, gained by where they are: full volume close, a rolloff, silent beyond the
// silent distance.
public static class Samples {
   /// <summary>
   /// Receives each obstructed 3D sample's name and the share of it held out by obstructions.
   /// </summary>
   public static Action<string, float> TraceObstruction { get; set; }

   /// <summary>
   /// Receives a line for each sample started, dropped, cut off or ended.
   /// </summary>
   public static Action<string> TraceSample { get; set; }

   private static readonly Random Random = new Random();

   /// <summary>
   /// The mixer for a player not given one.
   /// </summary>
   private static readonly SoundMixer Fallback = new(16, 24, null, null);

   /// <summary>
   /// A sample entity played where it is, on an unpooled player that is freed when its voice ends.
   /// Nothing (null) when the sample's format isn't playable or no voice can be had. A range
   /// (min, max) replaces the group's distances for that source.
   /// </summary>
   public static LevelledPlayer3D Play3D(Node3D parent, SoundFile sound, Vector3 position, SoundMixer mixer,
      SoundGroup group, int volume = 127, string name = null, bool loop = false, bool retraced = false,
      (float Min, float Max)? range = null) =>
      Start3D(parent, sound, position, mixer, group, volume, name, loop, pooled: false, retraced: retraced, range: range);

   /// <summary>
   /// A one-shot sample played where it is, on a pooled player.
   /// </summary>
   public static void PlayOneShot3D(Node3D parent, SoundFile sound, Vector3 position, SoundMixer mixer,
      SoundGroup group, int volume = 127, string name = null) =>
      Start3D(parent, sound, position, mixer, group, volume, name, loop: false, pooled: true, retraced: false, range: null);

   private static LevelledPlayer3D Start3D(Node3D parent, SoundFile sound, Vector3 position,
      SoundMixer mixer, SoundGroup group, int volume, string name, bool loop, bool pooled, bool retraced,
      (float Min, float Max)? range) {
      // A format SoundStreams can't make gives no voice and no trace line: the caller just gets
      // null.
      if (!SoundStreams.CanMake(sound)) return null;
      mixer ??= Fallback;
      // Read before the voice is taken, so the trace reports whether the mode would hold this
      // sample from its start.
      bool modePaused = mixer.Modes.StartsPaused(group);
      var gr = mixer.Group(group);
      // A range overrides both distances together; without one, the group's own distances apply.
      float near = range?.Min ?? gr.FullVolumeDistance, far = range?.Max ?? gr.SilentDistance;
      float pitch = SoundMixer.PitchFactor(sound.SampleRate, gr.PlaybackVariance, SoundMixer.Rand(Random));
      var pos = parent.ToGlobal(position);
      float dist = 0f;
      // With no listener found the distance stays 0, so the sample counts as right at the listener
      // and is never dropped for being too far.
      if (AudioListener.TryGet(parent, out var _, out var lp)) dist = lp.DistanceTo(pos);
      if (SoundVoices.CanStart3D(sound.Channels, dist, far)) {
         // Unpooled players ask for a voice differently from pooled ones; the pooled flag is
         // passed negated.
         var voice = mixer.Voices.TryStart(group, true, !pooled, false);
         if (voice != null) {
            var sample = pooled ? LevelledPlayer3D.Rent(parent) : new LevelledPlayer3D();
            sample.Stream = loop ? SoundStreams.Looping(sound) : SoundStreams.OneShot(sound);
            sample.Gain = mixer.SampleGain(group, volume, true, 1f);
            sample.FullVolumeDistance = near; sample.SilentDistance = far; sample.PitchScale = pitch;
            // Trace is cleared because a pooled player may still carry the trace of its previous
            // use.
            sample.OneShot = !loop; sample.Trace = null;
            // Only a new player is added here; a rented one already has its parent.
            if (!pooled) parent.AddChild(sample);
            sample.Source = pos;
            // The handler is captured once, so lines for this sample keep going to the same
            // receiver even if TraceSample is changed later.
            var trace = TraceSample;
            if (trace != null) {
               string label = $"{name ?? "sample"} ({group}, listener {dist:0.0} m)";
               sample.Trace = what => trace(label + " " + what);
               voice.Stopped += () => trace(label + " cut off: its voice was taken");
            }
            // A pooled player goes back to its pool on release; an unpooled one is freed on its voice's end.
            if (pooled) sample.Hold(mixer.Voices, voice);
            else Bind(sample, mixer.Voices, voice, free: true);

            // Obstruction begins before UpdateLevel so the first level and channel gains already
            // include it.
            float obstructed = sample.BeginObstruction(mixer.Obstruction, retraced, null);
            if (obstructed > 0f) TraceObstruction?.Invoke(name ?? "sample", obstructed);
            sample.UpdateLevel();
            var mode = TraceSample;
            if (mode != null) mode(
               $"{name ?? "sample"} ({group}, listener {dist:0.0} m) started{(modePaused ? " paused" : "")} " +
               $"({mixer.Voices.Playing3D}/{mixer.Voices.Capacity3D} 3D voices; gain {sample.Gain:0.000}, " +
               $"left {sample.Channels.Item1:0.000}, right {sample.Channels.Item2:0.000})");
            // Reverb has to see the sample before Play, so the first audible frame carries it.
            EnvironmentReverbPlayer.SampleStarting(sample);
            sample.Play(0.0f);
            // Untracked on release (a pooled player), or else when it leaves the tree.
            if (pooled) SoundModeGate.TrackUntilUntracked(sample, group, mixer.Modes, oneShot: !loop, label: name);
            else SoundModeGate.Track(sample, group, mixer.Modes, oneShot: !loop, label: name);
            return sample;
         }
      }
      // The reason checks run in order: channel count first, then distance, and only then the
      // voice limits.
      TraceSample?.Invoke($"{name ?? "sample"} ({group}, listener {dist:0.0} m) dropped: " +
         (sound.Channels != 1 ? "not mono" : dist > far ? $"beyond {far:0} m"
          : $"no voice ({mixer.Voices.PlayingIn(group)}/{gr.MaxPlaying} in its group, {mixer.Voices.Playing3D}/{mixer.Voices.Capacity3D} 3D)"));
      return null;
   }

   /// <summary>
   /// A fire-and-forget 2D sample, taken from the mixer's 2D voices and freed when its voice ends.
   /// </summary>
   public static AudioStreamPlayer Play2D(Node parent, SoundFile sound, SoundMixer mixer, SoundGroup group,
      int volume = 127, string name = null) {
      // Built before a voice is taken, so an unplayable sound never holds a 2D voice.
      var stream = SoundStreams.From(sound, false);
      if (stream == null) return null;
      mixer ??= Fallback;
      var gr = mixer.Group(group);
      bool modePaused = mixer.Modes.StartsPaused(group);
      var voice = mixer.Voices.TryStart(group, false, false, false); // unspatialised: 2D
      if (voice == null) {
         TraceSample?.Invoke($"{name ?? "2D sample"} ({group}, 2D) dropped: no voice " +
            $"({mixer.Voices.PlayingIn(group)}/{gr.MaxPlaying} in its group, {mixer.Voices.Playing2D}/{mixer.Voices.Capacity2D} 2D)");
         return null;
      }
      var player = new AudioStreamPlayer {
         Stream = stream,
         VolumeDb = SoundStreams.Db(mixer.SampleGain(group, volume, false, 1f)),
         PitchScale = SoundMixer.PitchFactor(sound.SampleRate, gr.PlaybackVariance, SoundMixer.Rand(Random)),
         // Keeps playing while the tree is paused.
         ProcessMode = Node.ProcessModeEnum.Always,
      };
      // Added to the tree before Bind hooks TreeExiting, so the voice is released if the parent
      // leaves.
      parent.AddChild(player);
      Bind(player, mixer.Voices, voice, free: true);
      player.Play();
      // A 2D sample is always gated as a one-shot, so a long mode hold cuts it rather than
      // resuming it.
      SoundModeGate.Track(player, group, mixer.Modes, oneShot: true, label: name ?? "2D sample");
      if (TraceSample is { } traceAudio) {
         string label = $"{name ?? "2D sample"} ({group}, 2D fire-and-forget)";
         traceAudio($"{label} started{(modePaused ? " paused" : "")} ({mixer.Voices.PlayingIn(group)}/{gr.MaxPlaying} in its group)");
         voice.Stopped += () => traceAudio(label + " cut off: its voice was taken");
         // Finished is also emitted by the gate when it cuts a held one-shot, so that case is
         // traced as ended too.
         player.Finished += () => traceAudio(label + " ended");
      }
      return player;
   }

   /// <summary>
   /// Ties a player's lifetime to its voice: the player is stopped when the voice is taken, the voice is
   /// released when the player finishes or leaves the tree, and the player is freed if asked.
   /// </summary>
   public static void Bind(Node player, SoundVoices voices, SoundVoice voice, bool free) {
      voice.Stopped += () => {
         // The voice can be taken after the player has already been freed.
         if (!GodotObject.IsInstanceValid(player)) return;
         // Called by name so the same binding works for 2D and 3D players, which share no stop
         // method.
         player.Call("stop");
         if (free) player.QueueFree();
      };
      // Release may run twice, once on Finished and again on leaving the tree when the player is
      // freed.
      player.TreeExiting += () => voices.Release(voice);
      player.Connect(AudioStreamPlayer.SignalName.Finished, Callable.From(() => { voices.Release(voice); if (free) player.QueueFree(); }));
   }
}
