namespace Pelbenia.Core.Install;

// A directory shared by the launcher and a running game. The launcher writes directory/launcher (its own PID);
// each signal is a file named after the signal that holds the UTC ticks of the moment it was raised. Every
// parse below falls back to null rather than failing, so a torn or missing file is acted on by the next poll.
public sealed class LauncherLink
{
   private LauncherLink(string directory) => Directory = directory;

   public string Directory { get; }

   public static LauncherLink Create(int launcherProcessId, string? root = null)
   {
      var parent = root ?? System.IO.Path.GetTempPath();
      // The GUID fragment keeps two launches by the same process, or a reused PID, from sharing
      // one directory.
      var directory = System.IO.Path.Combine(parent, $"pelbenia-launch-{launcherProcessId}-{Guid.NewGuid().ToString("N").Substring(0, 8)}");
      System.IO.Directory.CreateDirectory(directory);
      // The PID is written before the link is returned, so a game handed this directory can always
      // find the launcher file unless it is removed.
      System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "launcher"), launcherProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
      return new LauncherLink(directory);
   }

   /// <summary>
   /// Open creates nothing; the game side uses it on a directory the launcher already made.
   /// </summary>
   public static LauncherLink Open(string directory) => new(directory);

   public int? LauncherProcessId
   {
      get
      {
         try
         {
            return int.TryParse(System.IO.File.ReadAllText(System.IO.Path.Combine(Directory, "launcher")), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid) ? pid : null;
         }
         catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
      }
   }

   /// <summary>
   /// Signal files are named by the lower-cased enum name, so renaming a LauncherSignal member
   /// changes the file both sides must agree on.
   /// </summary>
   private string FileOf(LauncherSignal signal) => System.IO.Path.Combine(Directory, signal.ToString().ToLowerInvariant());

   public bool Signal(LauncherSignal signal)
   {
      // Raising a signal again overwrites the file, so When reports only the latest time.
      try { System.IO.File.WriteAllText(FileOf(signal), DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)); return true; }
      catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return false; }
   }

   /// <summary>
   /// Existence alone counts here; an empty or half-written file still reads as raised.
   /// </summary>
   public bool Has(LauncherSignal signal) => System.IO.File.Exists(FileOf(signal));

   public DateTime? When(LauncherSignal signal)
   {
      try
      {
         return long.TryParse(System.IO.File.ReadAllText(FileOf(signal)), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ticks) ? new DateTime(ticks, DateTimeKind.Utc) : null;
      }
      catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
   }

   public void Delete()
   {
      // Failure to remove the directory is ignored, for example while the game still holds a file
      // open.
      try { System.IO.Directory.Delete(Directory, recursive: true); }
      catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
   }
}
