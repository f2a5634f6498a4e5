using Pelbenia.Core.Game;

namespace Pelbenia.Core.Install;

public static class GameLaunch
{
   public const string AudioDriverArgument = "--audio-driver";

   public static readonly IReadOnlyList<string> LauncherAudioArguments = [AudioDriverArgument, "Dummy"];

   // Options the launcher consumes itself; they are never passed on to the game.
   public static readonly IReadOnlySet<string> LauncherOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
   {
      "launcher", "nodetect", "updatecheck", "launcherfont", "launchericons", "launcherscale",
      "probe", "control", "screenshot", "quitafter", "delay", "gameprobe", "gamecontrol",
      "game-path", "game", "inplace", "installoverride", "installprint", "unverified", "from-launcher", "userdir", "module", "scenario", "load"
   };

   // The engine's own arguments go first, without any log file or audio driver; the game's log file, the "--"
   // marker and the game's options follow.
   public static List<string> Arguments(
      IEnumerable<string> engineArguments, IReadOnlyDictionary<string, string> launcherOptions,
      GameKind game, string path, string? release, InstallFingerprint? fingerprint, int changedFiles,
      string linkDirectory, string logFile, string? userDirectory)
   {
      var arguments = new List<string>();
      var engineArgumentList = engineArguments.ToList();
      for (var argument = 0; argument < engineArgumentList.Count; argument++)
      {
         var engineArgument = engineArgumentList[argument];
         // The value after --log-file or --audio-driver is skipped too; a trailing flag with no
         // value just ends the loop.
         if (engineArgument is "--log-file" or AudioDriverArgument) { argument++; continue; }
         // The joined form --audio-driver=X is one token, so only that token is dropped.
         if (engineArgumentList[argument].StartsWith("--audio-driver=", StringComparison.Ordinal)) { continue; }

         arguments.Add(engineArgumentList[argument]);
      }

      // Everything after "--" is read by the game, so the log file must be added before the
      // marker.
      arguments.Add("--log-file"); arguments.Add(logFile);
      arguments.Add("--");
      arguments.Add("--game-path=" + path);
      // GameKind is formatted by its enum name.
      arguments.Add($"--game={game}");
      if (release is not null) { arguments.Add("--inplace=" + release); }

      // The fingerprint travels in its encoded text form and is decoded by the game.
      if (fingerprint is not null) { arguments.Add("--installprint=" + fingerprint.Encode()); }

      // Zero changed files adds no option, so absence means none were found.
      if (changedFiles > 0) { arguments.Add($"--unverified={changedFiles}"); }

      arguments.Add("--from-launcher=" + linkDirectory);
      if (userDirectory is { Length: > 0 }) { arguments.Add("--userdir=" + userDirectory); }

      // The launcher's own flags are consumed by this process and must not be re-read by its child.
      // gameprobe and gamecontrol reach the game as its probe and control options.
      foreach (var (name, value) in launcherOptions)
      {
         // A launcher-only option must not reach the game, where it would be read as a launcher
         // option again.
         if (LauncherOnly.Contains(name)) { continue; }

         // An empty value becomes a bare flag, such as --nodetect rather than --nodetect=.
         arguments.Add(value.Length > 0 ? "--" + name + "=" + value : "--" + name);
      }
      // An empty gameprobe value is dropped, while an empty gamecontrol value still gives a bare
      // --control.
      if (launcherOptions.TryGetValue("gameprobe", out var probeFile) && probeFile.Length > 0)
      {
         arguments.Add("--probe=" + probeFile);
      }
      if (launcherOptions.TryGetValue("gamecontrol", out var controlFile))
      {
         arguments.Add(controlFile.Length > 0 ? "--control=" + controlFile : "--control");
      }

      return arguments;
   }

   // An explicit --log-file gives the game its own log beside it; otherwise the default log is used.
   public static string LogFile(IEnumerable<string> engineArguments, string defaultLog)
   {
      var arguments = engineArguments.ToList();
      // Only the separate form "--log-file path" is found; "--log-file=path" falls back to the
      // default log.
      var index = arguments.IndexOf("--log-file");
      // Example: logs/run.txt becomes logs/run-game.log.
      return index >= 0 && index + 1 < arguments.Count ? System.IO.Path.ChangeExtension(arguments[index + 1], null) + "-game.log" : defaultLog;
   }
}
