using System.IO;

namespace Pelbenia.Core.World;

/// <summary>A save built in memory, written to its folder by <see cref="Commit"/>.</summary>
public sealed class PreparedSave
{
    private readonly System.DateTime _now;
    private readonly System.Func<string> _folder;

    /// <summary>
    /// The folder is taken as a factory and resolved only at Commit, so it reflects state at write
    /// time.
    /// </summary>
    internal PreparedSave(SaveFiles files, System.DateTime now, System.Func<string> folder)
    {
        Files = files;
        _now = now;
        _folder = folder;
    }

    public SaveFiles Files { get; }

    public byte[]? Screen { get; set; }

    /// <summary>Finish the files, replace the folder's contents with them and return the folder.</summary>
    public string Commit(System.Action<int>? progress = null)
    {
        SaveGameWriter.FinishFiles(Files, _now, Screen, progress);
        var folder = _folder();
        // Runs after FinishFiles so the folder is only touched once the in-memory files are
        // complete; an empty folder from the factory would resolve against the working directory.
        Directory.CreateDirectory(folder);
        // Every existing file is deleted, not just those being rewritten, so names absent from
        // Files do not survive; subfolders are left alone.
        foreach (var old in Directory.GetFiles(folder))
            File.Delete(old);
        foreach (var (name, bytes) in Files.Files)
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
        // Reported here because FinishFiles's progress ends before the disk writes.
        progress?.Invoke(100);
        return folder;
    }
}
