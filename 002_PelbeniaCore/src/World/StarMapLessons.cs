namespace Pelbenia.Core.World;

/// <summary>Teaches the Force forms due at each Star Map: each new form is granted to the main character and announced in a message box
/// once no conversation, dialog or other message box is open.</summary>
public sealed class StarMapLessons
{
    private GameWorld _world;
    private int? _seen;                       // the state already reconciled, so that the work waits for it to change
    private readonly List<int> _pending = [];
    public StarMapLessons(GameWorld world) { _world = world; }
    public static string LessonText(int forms) => forms == 1 ? "You have learned a new form" : "You have learned new forms";
    public IReadOnlyList<int> PendingPopup => _pending;
    internal void Update()
    {
        if (!FormLearning.K1Forms(_world.Data))
            return;
        int seen = _world.Globals.GetNumber("K_STAR_MAP");
        // _seen moves only when Teach settles, so a player who does not yet exist is retried on
        // every update until the lesson can be taught.
        if (seen != _seen && Teach(seen))
            _seen = seen;
        // The popup waits while any conversation, dialog or message box is open, and keeps
        // collecting forms meanwhile, so several lessons can share one box.
        if (_pending.Count > 0 && _world.Conversation == null && !_world.DialogState && !_world.MessageBox.IsOpen)
            ShowPopup();
    }
    private bool Teach(int starMap)
    {
        var data = _world.Data;
        int target = FormLearning.LessonsDue(data, starMap);
        if (target == 0)
            return true;                      // nothing taught at this map: settled
        var player = _world.Player;
        if (player == null || !LevelRules.IsMainCharacter(player))
            return false;                     // created later in a new game: retry once the player exists
        int given = FormLearning.LessonsGiven(data, player);
        // Lessons already given are skipped, so reconciling the same Star Map again teaches
        // nothing twice.
        for (int i = given; i < target; i++)
        {
            int form = FormLearning.LessonForm(data, player, i);
            // A missing or refused form stops the loop but still settles the map; later lessons at
            // this map are not retried.
            if (form < 0 || !_world.GrantSpell(player, form))
            {
                _world.Log($"[forms] Star Map {starMap}: no form lesson {i} for {player} (lesson class {FormLearning.LessonClass(data, player)})");
                break;
            }
            _world.Log($"[forms] Star Map {starMap}: {player} learns form {form} (lesson {i})");
            _pending.Add(form);
        }
        return true;
    }
    private void ShowPopup()
    {
        var data = _world.Data;
        var spells = data.Get2DA("spells");
        var text = new System.Text.StringBuilder(LessonText(_pending.Count)); // one blank line, then the names
        text.Append('\n');
        foreach (int id in _pending)
        {
            text.Append('\n');
            if (spells.GetInt(id, "name") is { } name)
                text.Append(data.Tlk.GetString((uint)name));
        }
        // The box shows the icon of the first form learned; a form without an icon gives an empty
        // icon reference.
        string icon = spells.GetString(_pending[0], "iconresref") ?? "";
        // Cleared before showing, so a box that opens another update cannot announce the same
        // forms again.
        _pending.Clear();
        _world.MessageBox.ShowText(-1, text.ToString(), icon);
    }
}
