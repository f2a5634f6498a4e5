using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Which auto-pause triggers are on, one flag a trigger in the order of the options' Autopause tab,
/// and the strings an auto-pause shows.
/// </summary>
public sealed class AutoPauseOptions
{
    /// <summary>The plain "paused" reason every other pause shows.</summary>
    public const int PausedStrRef = 1508;

    /// <summary>The token the pause control stands under in a pause line.</summary>
    public const string PauseControlToken = "<Pause>";

    private readonly bool[] _enabled = AutopauseSettings.Keys.Select(k => k.Default != 0).ToArray();

    /// <summary>The triggers as the options file holds them.</summary>
    public static AutoPauseOptions Load(GameOptions options)
    {
        var loaded = new AutoPauseOptions();
        for (int i = 0; i < loaded._enabled.Length; i++)
            loaded._enabled[i] = options.Autopause.Get(AutopauseSettings.Keys[i]);
        return loaded;
    }

    public bool IsEnabled(AutoPauseTrigger trigger) => _enabled[(int)trigger];

    public void SetEnabled(AutoPauseTrigger trigger, bool enabled) => _enabled[(int)trigger] = enabled;

    /// <summary>A K1 string reference as the game uses it (<see cref="OptionsStrings.StrRef"/>); 0 where it has none.</summary>
    public static int ForGame(GameKind game, int k1StrRef) => OptionsStrings.StrRef(game, k1StrRef) ?? 0;

    /// <summary>
    /// The reason an auto-pause shows. The code base names no string of its own for a trigger, so
    /// each shows the plain paused reason.
    /// </summary>
    public static int ReasonStrRef(AutoPauseTrigger trigger, GameKind game) => ForGame(game, PausedStrRef);

    /// <summary>Where a pause line names the pause control, found without regard to case.</summary>
    public static bool FindPauseControl(string raw, out int index, out int length)
    {
        index = raw.IndexOf(PauseControlToken, StringComparison.OrdinalIgnoreCase);
        length = index < 0 ? 0 : PauseControlToken.Length;
        return index >= 0;
    }

    /// <summary>
    /// A pause line without the pause control it names, the brackets around it included; the line
    /// as it is where it names none.
    /// </summary>
    public static string WithoutKeyHint(string raw)
    {
        if (!FindPauseControl(raw, out int start, out int length))
            return raw;
        int end = start + length;
        if (start > 0 && end < raw.Length && raw[start - 1] is '(' or '[' && raw[end] is ')' or ']')
        {
            start--;
            end++;
        }
        return (raw[..start].TrimEnd() + " " + raw[end..].TrimStart()).Trim();
    }

    /// <summary>Whether the pause shows the line telling how to unpause: the plain paused reason does.</summary>
    public static bool ShowsPressLine(int reason) => reason == PausedStrRef;
}
