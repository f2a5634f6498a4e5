using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Updates;

namespace Pelbenia.Core.Install;

/// <summary>
/// The launcher's own state: the game it was last on, the Manager channel and the language,
/// or <c>null</c> for the system language. Kept apart from sources.json, which is a source list.
/// Lives in launcher.json.
/// </summary>
public sealed record LauncherSettings
{
    /// <summary>
    /// Null means no game has been recorded yet.
    /// </summary>
    public GameKind? LastGame { get; init; }

    /// <summary>
    /// The chosen Manager channel, or <c>null</c> when none was chosen, which gets the channel of
    /// the build (<see cref="UpdateChannels.BuildDefault"/>).
    /// </summary>
    public UpdateChannel? Channel { get; init; }

    /// <summary>
    /// Null means the system language is used.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>
    /// The channel that applies, the build's default when the record carries none.
    /// </summary>
    [JsonIgnore]
    public UpdateChannel EffectiveChannel => UpdateChannels.Effective(Channel, UpdateChannels.BuildDefault);

    /// <summary>
    /// Whether the channel was chosen on this machine.
    /// </summary>
    [JsonIgnore]
    public bool ChannelPicked => UpdateChannels.Honours(Channel);

    public static LauncherSettings Load(string path)
    {
        try
        {
            // A missing file, a file holding the JSON literal null, unreadable JSON, an I/O error
            // or a denied read all give default settings. Any other exception propagates.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), GameSourceRecord.Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    /// <summary>
    /// The parent directory is created first, so a first save into a fresh user directory works.
    /// The file is overwritten whole and is not written atomically.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // This uses the same serializer options as source records, so both files share one JSON
        // shape.
        File.WriteAllText(path, JsonSerializer.Serialize(this, GameSourceRecord.Json));
    }
}
