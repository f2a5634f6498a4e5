using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Fixed-length logs of displayed messages: the feedback log, its non-combat and combat
/// lists, and the dialogue log. Each holds at most <see cref="Capacity"/> entries; once full,
/// a new message displaces the oldest.
/// </summary>
public sealed class MessageLog
{
    //! The log capacity. A full log drops its oldest entry for each new one.
    public const int Capacity = 64;

    private readonly List<FeedbackMessage> _feedback = new(Capacity);
    private readonly List<DialogMessage>   _dialog   = new(Capacity);
    private readonly List<FeedbackMessage> _combat   = new(Capacity);
    private readonly List<FeedbackMessage> _nonCombat = new(Capacity);

    public IReadOnlyList<FeedbackMessage> Feedback    => _feedback;
    public IReadOnlyList<FeedbackMessage> NonCombatFeedback => _nonCombat;
    public IReadOnlyList<DialogMessage>   Dialog      => _dialog;
    public IReadOnlyList<FeedbackMessage> Combat      => _combat;
    public MessagesView?                  View        { get; set; }

    /// <summary>The category the engine uses for its own messages - category 128
    /// (§7.2).</summary>
    public const uint GameplayCategory = 128;

    public void AddFeedback(string text, bool red = false, uint category = GameplayCategory, bool combat = false)
    {
        var msg = new FeedbackMessage(text, category, red, combat);
        // Every feedback line goes to the full log. Only non-combat ones also go to the non-combat
        // list. The combat list is fed only by AddCombat.
        Add(_feedback, text, msg);
        if (!combat) Add(_nonCombat, text, msg);
    }

    /// <summary>
    /// A line that goes only to the non-combat list.
    /// </summary>
    public void AddNonCombat(string text, bool red, uint category)
        => Add(_nonCombat, text, new FeedbackMessage(text, category, red));

    public void AddCombat(string text, bool red = false, uint category = GameplayCategory)
        => Add(_combat, text, new FeedbackMessage(text, category, red, Combat: true));

    public void AddDialog(string text, string speaker)
        => Add(_dialog, text, new DialogMessage(text, speaker ?? ""));

    private static void Add<T>(List<T> log, string text, T entry)
    {
        // Empty text is dropped for every log. The check is on the text, not the entry.
        if (string.IsNullOrEmpty(text)) return;
        // A full log has no room, so the new line displaces the oldest.
        if (log.Count >= Capacity) log.RemoveAt(0);
        log.Add(entry);
    }
}
