using System;
using System.Linq;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.CharGen;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// The guided level-up over LevelUp.gui, or the Pelbenia window in its place: the session decides each
/// step, and the screens show it.
/// </summary>
public partial class LevelUpGui : Node, IOriginalPadHost
{
    private readonly OriginalPadInput _pad = new();

    private UiLevelUpWindow _pelbenia;

    /// <summary>Whether the open screens are the Pelbenia window rather than the original's.</summary>
    private bool _usePelbenia;

    private GameWorld _world;
    private Func<CreatureObject, Game.World.Creature> _createCreature;
    private GuiResources _gui;
    private CanvasLayer _ui;
    private ConfirmDialog _confirm;
    private Control _root;
    private CharGenContext _context;
    private MainCgScreen _main;
    private AbilitiesScreen _abilities;
    private SkillsScreen _skills;
    private FeatsScreen _feats;
    private PowersScreen _powers;
    private LevelUpSession _session;
    private bool _pausedHere;
    private TutorialWindow _tutorial;
    private SkillInfoPopup _skillInfo;
    private LevelUpClassChoice _choice;
    private double _pointerDelay;

    /// <summary>Whether the Pelbenia window is the one showing the open session.</summary>
    public bool PelbeniaShown => _usePelbenia && _session != null;

    /// <summary>
    /// Whether the level-up uses the Pelbenia window; builds it the first time it is wanted.
    /// </summary>
    private bool UsePelbenia()
    {
        // The Pelbenia window needs the context and skill popup that Build makes, so before Build it
        // is never chosen.
        if (!PelbeniaUi.Uses(UiScreen.LevelUp) || _context == null || _skillInfo == null) return false;
        if (_pelbenia == null)
        {
            var models = _context.Models;
            _pelbenia = UiLevelUpWindow.Create(_world, _gui, _ui, _confirm, _skillInfo, _context.Tutorials, _createCreature,
                () => models.BuildModel("charrec_light"));
            _pelbenia.StepChosen += OpenStep;
            _pelbenia.BackChosen += BackRoutine;
            AddChild(_pelbenia);
        }
        return true;
    }

    /// <summary>The Pelbenia window's step state for <paramref name="step"/>.</summary>
    private static StepScreenState StepFor(LevelUpSession s, LevelUpStep step) => step switch
    {
        LevelUpStep.Attributes => AttributeStep.ForLevelUp(s),
        LevelUpStep.Skills => SkillStep.ForLevelUp(s),
        LevelUpStep.Feats => FeatStep.ForLevelUp(s),
        _ => PowerStep.ForLevelUp(s),
    };

    /// <summary>The Pelbenia window's Back: a step back where there is one, else a cancel where allowed.</summary>
    private void BackRoutine()
    {
        if (_session is not { } session) return;
        if (session.CanGoBack)
        {
            // Back returns true when the session moved to an earlier step; only then is the
            // overview redrawn.
            if (session.Back()) ShowMain();
        }
        else if (session.BackCancels()) Cancel();
    }

    /// <summary>Opens the current step, as its button on the main screen does.</summary>
    private void ChooseCurrent()
    {
        if (_usePelbenia)
        {
            if (_session is { } session) OpenStep(session.Current);
        }
        else _main?.ChooseCurrentStep();
    }

    /// <summary>A pad event for the Pelbenia window; false when it is not up or does not take it.</summary>
    public bool HandlePad(InputEvent e) => _usePelbenia && _pelbenia != null && _pelbenia.HandlePad(e);

    /// <summary>One automation token on the Pelbenia window's step screen; false when not handled there.</summary>
    private bool AutomatePelbenia(string[] kv)
    {
        if (_pelbenia?.Steps is not { } steps) return false;
        // Tokens with no number, or one that does not parse, pass -1 as the argument.
        int arg = kv.Length > 1 && int.TryParse(kv[1], out int n) ? n : -1;
        switch (kv[0].ToLowerInvariant())
        {
            case "recommend":
                steps.Recommend();
                return true;
            case "accept":
                steps.Accept();
                return true;
            case "cancel":
                steps.Back();
                return true;
            case "raise":
                if (kv.Length <= 1) break;
                // The first ability whose name starts with the text, ignoring case, is taken; with
                // no match, FirstOrDefault gives the enum's default value.
                steps.Raise(Enum.GetValues<Ability>().FirstOrDefault(a => a.ToString().StartsWith(kv[1], StringComparison.OrdinalIgnoreCase)));
                return true;
            case "pick":
                steps.Pick(arg);
                return true;
            case "highlight":
            case "press":
                steps.Highlight(arg);
                return true;
            case "dclick":
                steps.Pick(arg);
                return true;
        }
        return false;
    }

    /// <summary>A line on the Pelbenia window's state, for diagnostics.</summary>
    public string DescribePelbenia()
    {
        if (_session == null) return "levelup: shown=0";
        if (!_usePelbenia || _pelbenia == null) return "levelup: shown=0 (the original's screens are up)";
        return _pelbenia.Describe();
    }

    /// <summary>Whether a level-up is open: its session, or the class prompt before it.</summary>
    public bool IsOpen => _session != null || _choice != null;

    /// <summary>The open session, or null.</summary>
    public LevelUpSession Session => _session;

    /// <summary>Raised once the level is taken, with the character to give the new level's abilities.</summary>
    public event Action<CreatureObject> Finished;

    /// <summary>Raised on Cancel, after the session discards its work.</summary>
    public event Action<CreatureObject> Cancelled;

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm,
        Func<CreatureObject, Game.World.Creature> createCreature, TutorialWindow tutorial = null)
    {
        _world = world;
        _gui = gui;
        _ui = ui;
        _confirm = confirm;
        _createCreature = createCreature;
        _tutorial = tutorial;
    }

    /// <summary>
    /// A key for the open screens: the Pelbenia window's, or the front step screen's, else the main screen's.
    /// False while nothing is built or a box is up.
    /// </summary>
    public bool HandleKey(InputEventKey key)
    {
        // A null context also returns false here, so nothing is handled before Build; an open
        // modal box keeps keys away from the screens.
        if (_context is not { ModalOpen: false }) return false;

        // Once the context is built, _usePelbenia is set only by UsePelbenia, which builds the window
        // first, so _pelbenia is not null here.
        if (_usePelbenia) return _pelbenia.HandleKey(key);

        if (_abilities?.HandleKey(key) == true) return true;
        if (_skills?.HandleKey(key) == true) return true;
        if (_feats?.HandleKey(key) == true) return true;
        if (_powers?.HandleKey(key) == true) return true;
        _main?.HandleKey(key);
        // With the original's screens up, every key counts as handled even if the main screen
        // ignored it, so it does not fall through to the world.
        return true;
    }

    /// <summary>
    /// Whether the original's screens are up rather than the Pelbenia window; the pad then works on the
    /// front screen's view.
    /// </summary>
    public bool OriginalShown => _session != null && !_usePelbenia && _context != null;

    private bool PadTakes => OriginalShown && _context is { ModalOpen: false };

    private bool _padShown;

    public void PadFeed(InputEvent e) { if (PadTakes) _pad.Feed(e, this); }

    /// <summary>One frame of the pad: its navigation while it takes the original's screens, otherwise
    /// only the hints (<see cref="OriginalPadInput.UpdateHints"/>).</summary>
    public void PadTick(double realDelta, bool active)
    {
        // The pad drives navigation only while the original's screens take it; otherwise its state
        // is reset once, on the frame it stops taking them.
        var pad = active && PadTakes;
        if (pad) _pad.Tick(realDelta, this);
        else
        {
            if (_padShown) _pad.Reset();
            if (OriginalShown) OriginalPadInput.UpdateHints(this);
        }
        _padShown = pad;
    }

    GuiView IOriginalPadHost.PadView => OriginalShown
        ? _abilities?.IsOpen == true ? _abilities.View
          : _skills?.IsOpen == true ? _skills.View
          : _feats?.IsOpen == true ? _feats.View
          : _powers?.IsOpen == true ? _powers.View
          : _main?.PadView
        : null;

    bool IOriginalPadHost.PadKey(InputEventKey key) => HandleKey(key);

    bool IOriginalPadHost.PadCommand(UiNavCommand command)
    {
        // The panel's own commands do nothing here.
        if (command is UiNavCommand.PrevTab or UiNavCommand.NextTab
            or UiNavCommand.PrevMember or UiNavCommand.NextMember or UiNavCommand.View) return true;

        // On a step screen the command clicks its button when that button can be used; on the main
        // screen two commands are taken here and the rest go on.
        var tag = StepTag(command);
        // With no step screen up, Accept and Cancel are taken here and the other commands go on to
        // the main screen's view.
        if (tag == null) return command is UiNavCommand.Accept or UiNavCommand.Back;
        // Only a selectable, visible button is clicked; the command is still taken, so a disabled
        // button does not pass it through.
        if (((IOriginalPadHost)this).PadView?.Find(tag) is { Selectable: true } button
            && button.IsVisibleInTree()) button.Click();
        return true;
    }

    /// <summary>The front step screen's button tag for a command, or null when no step screen is up.</summary>
    private string StepTag(UiNavCommand command) => _abilities?.IsOpen == true ? AbilitiesScreen.PadButtonTag(command)
        : _skills?.IsOpen == true ? SkillsScreen.PadButtonTag(command)
        : _feats?.IsOpen == true ? FeatsScreen.PadButtonTag(command)
        : _powers?.IsOpen == true ? PowersScreen.PadButtonTag(command) : null;

    string IOriginalPadHost.PadHint(UiNavCommand command) => OriginalShown
        ? _abilities?.IsOpen != true && _skills?.IsOpen != true && _feats?.IsOpen != true && _powers?.IsOpen != true
            ? _main?.PadHintTag(command)
            : StepTag(command)
        : null;

    /// <summary>A step screen is up.</summary>
    private bool StepOpen => _abilities?.IsOpen == true || _skills?.IsOpen == true || _feats?.IsOpen == true
        || _powers?.IsOpen == true;

    ReadOnlySpan<UiNavCommand> IOriginalPadHost.PadHintOrder => StepOpen
        ? OriginalPadHints.StepScreenOrder : OriginalPadHints.DefaultOrder;

    int IOriginalPadHost.PadHintStrRef(UiNavCommand command) => StepOpen
        ? OriginalPadHints.StepScreenWording(command) : -1;

    /// <summary>
    /// One line of the open screen with the pad's focus, for diagnostics.
    /// Null when the original's screens are not up.
    /// </summary>
    internal string PadDescribe()
    {
        if (!OriginalShown) return null;
        var view = ((IOriginalPadHost)this).PadView;
        var selected = _abilities?.IsOpen == true ? _abilities.PadSelected
            : _skills?.IsOpen == true ? _skills.PadSelected
            : _feats?.IsOpen == true ? _feats.PadSelected
            : _powers?.IsOpen == true ? _powers.PadSelected
            : _main?.PadSelected;
        return OriginalPadInput.Describe("levelup", view, _pad.FocusIn(view), selected);
    }

    public override void _ExitTree()
    {
        OpenPrompts.Closed(this);
        _root?.QueueFree();
    }

    private void Build()
    {
        // Built once and kept for later level-ups; _root marks that Build has run.
        if (_root != null) return;

        _root = new Control { Name = "LevelUp", Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(black);
        _ui.AddChild(_root);

        _skillInfo = new SkillInfoPopup { Name = "SkillInfo" };
        AddChild(_skillInfo);
        _skillInfo.Initialize(_gui, _ui);

        // The context is made here, after the root is added to the UI layer, so its screens attach
        // under a parented root.
        _context = new CharGenContext(_world.Data, _gui, _root, _confirm, _skillInfo, new WorldTutorials(_world, _tutorial), new Random());
        _main = new MainCgScreen(_context);
        _abilities = new AbilitiesScreen(_context);
        _skills = new SkillsScreen(_context);
        _feats = new FeatsScreen(_context);
        _powers = new PowersScreen(_context);

        _main.LevelUpStepChosen += OpenStep;
        _main.LevelUpBack += () =>
        {
            if (_session?.Back() == true) ShowMain();
        };
        _main.LevelUpCancel += Cancel;
    }

    /// <summary>
    /// Backs out of the level-up where the session allows it: the session discards its work and the
    /// screens close.
    /// </summary>
    public void Cancel()
    {
        // A session that does not allow a cancel at this point is left open; the call then does
        // nothing.
        if (_session is not { } session || !session.BackCancels()) return;
        session.Cancel();
        var creature = session.Creature;
        ConsoleLog.Print($"level-up: {creature} cancelled, back to level {LevelRules.TotalLevel(creature)}: abilities [{string.Join(", ", creature.Abilities)}], " +
                         $"skills [{string.Join(", ", creature.Skills)}] ({creature.SkillPoints} unspent), feats {creature.Feats.Count}, " +
                         $"vitality {creature.CurrentHitPoints}/{creature.MaxHitPoints}, force {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
        // Close clears the session before Cancelled fires, so handlers see IsOpen false and can
        // open a new level-up.
        Close();
        Cancelled?.Invoke(creature);
    }

    /// <summary>
    /// The prompt list's dismiss: cancels the level-up, unless a step screen or a box is up; then it
    /// says so and leaves it open.
    /// </summary>
    private string DismissPrompt()
    {
        if (_session is not { } session) return "not open";
        // Dismiss cancels only from the overview with no box up. With the Pelbenia window that means
        // its step screen is closed; with the original's screens it means the main screen is still
        // open, which is true only when no step screen has replaced it.
        if (_context?.ModalOpen != true && !(_usePelbenia ? _pelbenia?.Steps.IsOpen == true : _main?.IsOpen != true))
        {
            session.Cancel();
            ConsoleLog.Print($"level-up: {session.Creature} cancelled (dismiss), back to level {LevelRules.TotalLevel(session.Creature)}");
            Close();
            Cancelled?.Invoke(session.Creature);
            return null;
        }
        return "a step screen or box is up: close it first (its Back / dismiss)";
    }

    /// <summary>
    /// Opens the guided level-up; false when one is already open or the creature cannot level up.
    /// </summary>
    /// <param name="creature">The creature to level up.</param>
    /// <param name="pause">Whether to pause the world while it is up.</param>
    /// <param name="fromCharacterScreen">True when opened from the character screen, which the session
    /// returns to when it closes.</param>
    public bool Open(CreatureObject creature, bool pause, bool fromCharacterScreen = false)
    {
        // Only one level-up at a time: a second Open while a session or the class prompt is up
        // returns false and leaves the first untouched.
        if (IsOpen || !LevelRules.CanLevelUp(_world, creature)) return false;

        Build();
        // Pauses only when asked and when no other GUI already holds the GuiActivated pause, so
        // Close unpauses only a pause this screen took itself.
        _pausedHere = pause && !_world.PausedBy.HasFlag(PauseSource.Menu);
        if (_pausedHere) _world.Pause(PauseSource.Menu, GameWorld.PausedStrRef); // UI: level up

        // When the character must choose a class, the session is not built yet; the box answers
        // first and OpenSession runs from its callback, so Open returns true with only the prompt
        // up.
        var choice = LevelUpClassChoice.For(_world, creature);
        if (choice != null)
        {
            _choice = choice;
            AskClass(choice, fromCharacterScreen);
            return true;
        }

        OpenSession(creature, fromCharacterScreen, null);
        return true;
    }

    /// <summary>
    /// Raised once a level-up session has opened and its main screen is up.
    /// </summary>
    public event Action Opened;

    /// <summary>
    /// Asks which class to raise, as a box before the screen builds: the first class on Yes, the others
    /// on No. The screen opens once a class is chosen.
    /// </summary>
    private void AskClass(LevelUpClassChoice choice, bool fromCharacterScreen)
    {
        string Name(int slot) => choice.SlotText(slot, id => AbilityText.ClassName(_world.Data, id));
        var first = Name(choice.First);
        string others = string.Join(" / ", choice.Others.Select(Name));
        var creature = choice.Creature;
        var who = creature.Name.Length > 0 ? creature.Name : creature.Tag.Length > 0 ? creature.Tag : "player";
        ConsoleLog.Print($"level-up: {creature} chooses a class: {first} (yes) or {others} (no)");
        _confirm.Show(_world.Data.Tlk.GetString(LevelRules.LevelUpTitle) + ": " + who, true, ok =>
        {
            // A false answer means the choice is not settled yet, so the same box is asked again
            // with the same arguments rather than closing.
            if (!choice.Answer(ok))
            {
                AskClass(choice, fromCharacterScreen);
                return;
            }

            // The prompt is cleared before the session opens, so IsOpen stays true throughout:
            // first through the choice, then through the session.
            _choice = null;
            ConsoleLog.Print($"level-up: {creature} raises {Name(choice.Chosen.Value)}");
            OpenSession(creature, fromCharacterScreen, choice.Chosen);
        }, first, null, null, "level-up-class", () => true, others);
    }

    /// <summary>
    /// The session, once the class is settled (<paramref name="slot"/> when the character had to choose),
    /// and the main screen.
    /// </summary>
    private void OpenSession(CreatureObject creature, bool fromCharacterScreen, int? slot)
    {
        // The session is created before UsePelbenia runs, because PelbeniaShown and the Pelbenia
        // window's handlers read _session.
        _session = new LevelUpSession(_world.Data, creature, _world, fromCharacterScreen, slot);
        _usePelbenia = UsePelbenia();
        // The original's root stays hidden whenever the Pelbenia window shows the session, so only
        // one set of screens takes the pointer.
        _root.Visible = !_usePelbenia;
        // Moves the root to the end of its parent, so it draws above the other UI on the layer.
        _root.GetParent()?.MoveChild(_root, -1);
        ConsoleLog.Print($"level-up: {creature} to level {_session.Plan.NewTotalLevel} ({_context.ClassName(_session.Plan.ClassId)} {_session.Plan.NewClassLevel}), " +
                         $"steps {string.Join(", ", _session.Steps)}" +
                         (_session.GrantedPowers.Count > 0 ? $", granted powers [{string.Join(", ", _session.GrantedPowers)}]" : "") +
                         (_session.CancelEnabled ? ", cancellable" : ""));

        OpenPrompts.Opened(this, "level-up", $"{(creature.Name.Length > 0 ? creature.Name : creature.Tag.Length > 0 ? creature.Tag : "player")} to level {_session.Plan.NewTotalLevel}",
            $"dismiss level-up (cancels)", _ => DismissPrompt());
        // The main screen must be up before the granted feats and powers are shown, because they
        // are shown over it.
        ShowMain();

        // The new level's granted feats first, then its powers, shown over the opened screen.
        ShowGrantedAtOpening(_session);
        Opened?.Invoke();
    }

    /// <summary>
    /// The main screen, or the Pelbenia window's overview.
    /// </summary>
    private void ShowMain()
    {
        if (_session == null) return;
        if (_usePelbenia) _pelbenia.ShowOverview(_session);
        else _main?.OpenLevelUp(_session, _world, _createCreature);
    }

    /// <summary>
    /// The level's own granted feats and then its powers, shown when the screen opens; the powers only
    /// while the same session is still open.
    /// </summary>
    private void ShowGrantedAtOpening(LevelUpSession s)
    {
        if (_context is not { } context) return;

        var feats = s.GrantedFeatsShownAtOpening;
        var powers = s.GrantedPowersShownAtOpening;

        if (feats.Count > 0)
            context.ShowFeats(CharacterCreation.FeatsGranted, feats.ToList(), ShowPowers);
        else
            ShowPowers();

        void ShowPowers()
        {
            // A feats box may be closed after the session has ended or a new one has opened;
            // comparing against the captured session keeps stale powers from showing.
            if (_session == s && powers.Count > 0)
                context.ShowPowers(LevelRules.PowersGrantedAtLevel, powers.ToList(), null);
        }
    }

    /// <summary>
    /// Opens the step screen for the session's current step, or finishes at the end; the main screen
    /// comes back when the step screen closes, and an aborted step is asked again.
    /// </summary>
    private void OpenStep(LevelUpStep step)
    {
        // Ignores a stale or repeated request for a step other than the session's current one,
        // such as a double press on an older button.
        if (_session is not { } s || step != s.Current) return;
        if (step == LevelUpStep.Accept) { Finish(); return; }

        _main?.Close();
        Action<bool> done = accepted =>
        {
            // A step closed without accepting is re-entered, so the session asks it again instead
            // of counting it as done.
            if (!accepted) s.Reenter();
            ShowMain();
        };

        if (_usePelbenia)
        {
            _pelbenia.OpenStep(StepFor(s, step), done);
            return;
        }

        // Switches on s.Current rather than on step; the guard above makes the two equal.
        switch (s.Current)
        {
            case LevelUpStep.Attributes:
                _abilities?.OpenLevelUp(s, done);
                break;
            case LevelUpStep.Skills:
                _skills?.OpenLevelUp(s, done);
                break;
            case LevelUpStep.Feats:
                _feats?.OpenLevelUp(s, done);
                break;
            case LevelUpStep.Powers:
                _powers?.Open(s, done);
                break;
        }
    }

    /// <summary>
    /// The level is in order: apply it, log the record and close.
    /// </summary>
    private void Finish()
    {
        if (_session is not { } s) return;
        var record = s.Finish(_world);
        var creature = s.Creature;
        ConsoleLog.Print(
            $"level-up: {creature} {(s.Applied ? "is now" : "could not reach")} level {LevelRules.TotalLevel(creature)}: class {record.Class}, " +
            $"ability {record.IncreasedAbility?.ToString() ?? "none"}, skills [{string.Join(", ", creature.Skills)}] ({creature.SkillPoints} unspent), " +
            $"new feats [{string.Join(", ", record.Feats)}], new powers [{string.Join(", ", record.Powers)}], " +
            $"vitality {creature.CurrentHitPoints}/{creature.MaxHitPoints}, force {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
        Close();
        Finished?.Invoke(creature);
    }

    private void Close()
    {
        // The session is cleared first, so the calls below, and any events they raise, see the
        // level-up as closed.
        _session = null;
        _skillInfo?.Dismiss();
        _main?.Close();
        _pelbenia?.Hide();
        _usePelbenia = false;
        if (_root != null) _root.Visible = false;
        OpenPrompts.Closed(this);
        // Unpauses only when this screen paused; _pausedHere is then reset so a second Close does
        // not unpause again.
        if (_pausedHere) _world.Unpause(PauseSource.Menu);
        _pausedHere = false;
    }

    // ---- diagnostics ---------------------------------------------------------------------------

    /// <summary>
    /// Drives a level-up of <paramref name="creature"/> from <paramref name="spec"/>, for tests: from=N
    /// first levels the creature without screens up to level N, jedi=... adds a class slot; the first
    /// token names the step to run up to, and the remaining tokens act on the open screens.
    /// </summary>
    public void Automate(CreatureObject creature, string spec)
    {
        var steps = spec.Split(',', StringSplitOptions.TrimEntries);
        string recipe = steps[0].ToLowerInvariant();

        // Setup tokens (from, jedi) run before the level-up opens; the other tokens are ignored
        // here and act in the second pass below.
        foreach (var token in steps.Skip(1))
        {
            var kv = token.Split('=');
            switch (kv[0].ToLowerInvariant())
            {
                case "from":
                    if (kv.Length <= 1 || !int.TryParse(kv[1], out int pull)) break;
                    // Levels headless up to N, capped at the data's maximum level; the loop stops
                    // early if a level-up fails. For example, from=5 on a level-2 character runs
                    // at most three headless level-ups.
                    while (LevelRules.TotalLevel(creature) < Math.Min(pull, LevelRules.MaxLevel(_world.Data)) &&
                           LevelHeadless(creature)) { }
                    break;
                case "jedi":
                {
                    if (kv.Length <= 1) break;
                    // guardian, consular and sentinel name slots 3, 4 and 5; any other value must
                    // be a number, or int.Parse throws.
                    int slot = kv[1].ToLowerInvariant() switch { "guardian" => 3, "consular" => 4, "sentinel" => 5, _ => int.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture) };
                    LevelRules.AddClassSlot(_world.Data, creature, slot);
                    break;
                }
            }
        }

        // Gives enough experience first, so Open's CanLevelUp check passes for the next level.
        GiveExperience(creature);
        if (!Open(creature, true) || _session is not { } s)
        {
            ConsoleLog.Print($"levelup: {creature} can't level up");
            return;
        }

        var jump = recipe switch
        {
            "abilities" or "attributes" => (LevelUpStep?)LevelUpStep.Attributes,
            "skills" => LevelUpStep.Skills,
            "feats" => LevelUpStep.Feats,
            "powers" => LevelUpStep.Powers,
            "done" => LevelUpStep.Accept,
            _ => null,
        };
        if (jump is { } step)
        {
            if (!s.Steps.Contains(step)) // still jumps there, so the lists' code stays exercised
                ConsoleLog.Print($"levelup: this level has no {step} step (steps {string.Join(", ", s.Steps)})");
            // Takes the recommendation for each step before the target; the loop stops at End or
            // when a step is refused or does not advance.
            while (s.Current < step && s.Current != LevelUpStep.Accept && DoStep(s)) { }

            ShowMain();
            // The target step's screen opens only if the session has reached it. End always goes
            // through, so "done" finishes the level.
            if (s.Current == step || step == LevelUpStep.Accept) ChooseCurrent(); // open only when it is this one
        }

        foreach (var token in steps.Skip(1))
        {
            var kv = token.Split('=');
            if (_usePelbenia && AutomatePelbenia(kv)) continue;
            int arg = kv.Length > 1 && int.TryParse(kv[1], out int n) ? n : -1;
            switch (kv[0].ToLowerInvariant())
            {
                case "ok":                              // a dialog's OK button
                    _context?.DismissTop();
                    break;
                case "key":                             // a key press through Godot's input
                    if (kv.Length <= 1) break;
                    // Each key or pointer token waits 0.4 s more than the previous one, so timed
                    // actions run in token order. Three such tokens fire at 0.4, 0.8 and 1.2 s.
                    _pointerDelay += 0.4;
                    var keycode = KeyFor(kv[1]);
                    // The timer runs while the tree is paused, which it is during a level-up that
                    // paused the world.
                    GetTree().CreateTimer(_pointerDelay, true, false, false).Timeout += () => PressKey(keycode);
                    break;
                case "step":                            // the level-up row's button
                    ChooseCurrent();
                    break;
                case "back":
                    if (_session?.Back() == true) ShowMain();
                    break;
                case "recommend":
                    if (_abilities?.IsOpen == true) _abilities.Recommend();
                    else if (_skills?.IsOpen == true) _skills.Recommend();
                    else if (_feats?.IsOpen == true) _feats.PressRecommended();
                    else if (_powers?.IsOpen == true) _powers.Recommend();
                    break;
                case "accept":
                    if (_abilities?.IsOpen == true) _abilities.Accept();
                    else if (_skills?.IsOpen == true) _skills.Accept();
                    else if (_feats?.IsOpen == true) _feats.PressAccept();
                    else if (_powers?.IsOpen == true) _powers.Accept();
                    break;
                case "raise":                           // an ability box's plus
                    if (kv.Length <= 1) break;
                    var ability = Enum.GetValues<Ability>().FirstOrDefault(a => a.ToString().StartsWith(kv[1], StringComparison.OrdinalIgnoreCase));
                    _abilities?.Raise(ability);
                    break;
                case "pick":
                    if (_feats?.IsOpen == true) _feats.Pick(arg);
                    else _powers?.Pick(arg);
                    break;
                case "highlight":
                    if (_feats?.IsOpen == true) _feats.Highlight(arg);
                    else _powers?.Highlight(arg);
                    break;
                case "dclick":                          // the pointer's double: buy on a list
                case "press":
                    bool buy = kv[0].Equals("dclick", StringComparison.OrdinalIgnoreCase);
                    if (_feats?.IsOpen == true) _feats.Press(arg, buy);
                    else _powers?.Press(arg, buy);
                    break;
                case "hover" or "click":
                    if (kv.Length <= 1 || _root == null) break;
                    string tag = kv[1];
                    bool click = kv[0].Equals("click", StringComparison.OrdinalIgnoreCase);
                    _pointerDelay += 0.4;
                    GetTree().CreateTimer(_pointerDelay, true, false, false).Timeout +=
                        () => PointerAction(_root, tag, click);
                    break;
            }
        }
    }

    /// <summary>
    /// One timer tick's pointer action: hover or click the first visible <paramref name="tag"/> control,
    /// front view first, through <see cref="GuiView.Find(string)"/>.
    /// </summary>
    internal static void PointerAction(Control root, string tag, bool click)
    {
        // Views are searched from the last child back, so the frontmost visible view wins when
        // more than one has the tag.
        foreach (var window in root.GetChildren(false).OfType<GuiView>().Where(v => v.Visible).Reverse())
        {
            var node = window.Find(tag);
            if (node != null && node.IsVisibleInTree())
            {
                if (click) node.ClickAt(); else node.PointAt();
                ConsoleLog.Print($"pointer: {(click ? "click" : "hover")} {tag} in {window.Name} (disabled {node.Disabled}, selectable {node.Selectable})");
                return;
            }
        }
        ConsoleLog.Print($"pointer: no visible control {tag}");
    }

    /// <summary>
    /// A demo key name as a Godot key: its own table for the named keys, Godot's reader for the rest.
    /// </summary>
    internal static Key KeyFor(string name) => name.ToLowerInvariant() switch
    {
        "enter" or "return" => Key.Enter,
        "kpenter" => Key.KpEnter,
        "escape" or "esc" => Key.Escape,
        "up" => Key.Up,
        "down" => Key.Down,
        "left" => Key.Left,
        "right" => Key.Right,
        _ => OS.FindKeycodeFromString(name),
    };

    /// <summary>
    /// Presses and releases <paramref name="key"/> through Godot's input.
    /// </summary>
    internal static void PressKey(Key key)
    {
        ConsoleLog.Print($"key: {key}");
        // Sends a press and then a release, so a handler that acts on either one sees a complete
        // key stroke.
        foreach (bool pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
    }

    /// <summary>
    /// Gives <paramref name="creature"/> at least the experience its current level needs to level up.
    /// </summary>
    private void GiveExperience(CreatureObject creature)
    {
        uint need = LevelRules.ExperienceNeeded(_world.Data, LevelRules.TotalLevel(creature));
        // uint.MaxValue means no further level needs experience, so the creature is left as it is.
        // The cast to uint makes a negative experience count as very large, so it is not raised.
        if (need != uint.MaxValue && (uint)creature.Experience < need) creature.Experience = (int)need;
    }

    /// <summary>
    /// Levels <paramref name="creature"/> once without screens, taking each step's recommendation. False
    /// when it cannot level up or a step is refused.
    /// </summary>
    private bool LevelHeadless(CreatureObject creature)
    {
        GiveExperience(creature);
        if (!LevelRules.CanLevelUp(_world, creature)) return false;
        // A headless session never comes from the character screen and has no chosen class slot.
        var s = new LevelUpSession(_world.Data, creature, _world, false, null);
        while (s.Current != LevelUpStep.Accept)
            if (!DoStep(s))
            {
                // A refused step cancels the session, so the headless run does not leave partial
                // work on the creature.
                s.Cancel();
                return false;
            }

        s.Finish(_world);
        // Finish may still fail to apply the level; Applied reports that, and the "from" loop
        // stops on it.
        return s.Applied;
    }

    /// <summary>The headless answer at the open step: the recommendation, accepted.</summary>
    private static bool DoStep(LevelUpSession s)
    {
        var step = s.Current;
        switch (step)
        {
            case LevelUpStep.Attributes:
                var abilities = s.OpenAbilities();
                abilities.Recommend();
                // A non-null result from Accept means the abilities were refused.
                if (abilities.Accept() != null) return false;
                break;
            case LevelUpStep.Skills:
                var skills = s.OpenSkills();
                skills.Recommend();
                skills.Accept();
                break;
            case LevelUpStep.Feats:
                var feats = s.OpenFeats();
                feats.Recommend();
                if (feats.Accept() is int refused)
                {
                    ConsoleLog.Print($"levelup: feats refused ({refused})");
                    return false;
                }
                s.Accepted();
                break;
            case LevelUpStep.Powers:
                var powers = s.OpenPowers();
                powers.Recommend();
                if (powers.Accept() is int unready)
                {
                    ConsoleLog.Print($"levelup: powers refused ({unready})");
                    return false;
                }
                break;
            default:
                return false;
        }

        // A step counts as done only if the session moved past it; a step that stays on the same
        // step returns false, so the loops do not spin.
        return s.Current != step;
    }
}
