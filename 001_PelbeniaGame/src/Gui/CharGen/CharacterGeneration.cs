using System;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Ui.CharGen;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>Select class → quick/custom → steps → confirm: client character generation.</summary>
public partial class CharacterGeneration : Node, IOriginalPadHost
{
    private readonly OriginalPadInput _pad = new();
    private GameData _data;

    private Control _root;
    private ConfirmDialog _confirm;
    private CharGenContext _context;
    private CharGenSession _session;
    private MenuMusic _music;
    private ClassSelectionScreen _classes;
    private MainCgScreen _main;
    private PortraitScreen _portrait;
    private AbilitiesScreen _abilities;
    private SkillsScreen _skills;
    private FeatsScreen _feats;
    private NameScreen _name;
    private PelbeniaCharGen _pelbenia;
    /// <summary>The modern class tutorial (`chargen.2da`).</summary>
    private TutorialWindow _tutorialWindow;
    private CreationTutorials _tutorials;
    /// <summary>Behaviour ▸ Tutorial Windows — the development switch re-pops a browsed tab.</summary>
    public System.Collections.Generic.IReadOnlySet<int> TutorialsShown => _tutorials.Shown;
    /// <summary>The native tutorial path lets a close be part of the walk.</summary>
    public bool TutorialAutoClose
    {
        get => _tutorialWindow.AutoClose;
        set => _tutorialWindow.AutoClose = value;
    }
    private bool _padShown;

    /// <summary>The class chosen and the name typed: what the new character brings to the game.</summary>
    public event Action<CreatureState> Finished;

    /// <summary>Nothing chosen — back to the menu.</summary>
    public event Action Cancelled;

    public CharGenSession Session => _session;

    public void Initialize(GameData data, GuiResources gui, CanvasLayer ui, Random random, MenuMusic music = null)
    {
        _data = data;
        _music = music;
        MountChargenData(data);

        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var backdrop = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(backdrop);
        ui.AddChild(_root);

        _confirm = new ConfirmDialog { Name = "Confirm" };
        AddChild(_confirm);
        _confirm.Initialize(gui, ui);
        var skillInfo = new SkillInfoPopup { Name = "SkillInfo" };
        AddChild(skillInfo);
        skillInfo.Initialize(gui, ui);
        _tutorialWindow = new TutorialWindow { Name = "Tutorial" };
        AddChild(_tutorialWindow);
        _tutorialWindow.Initialize(data, gui, ui);
        _tutorials = new CreationTutorials(data, _tutorialWindow);
        _context = new CharGenContext(data, gui, _root, _confirm, skillInfo, _tutorials, random);
        _session = new CharGenSession(data, random);
        _classes = new ClassSelectionScreen(_context, _session);
        _main = new MainCgScreen(_context);
        _portrait = new PortraitScreen(_context, _session);
        _abilities = new AbilitiesScreen(_context);
        _skills = new SkillsScreen(_context);
        _feats = new FeatsScreen(_context);
        _name = new NameScreen(_context, _session);
        _classes.Selected += SelectClass;
        _classes.Cancelled += () => Cancelled?.Invoke();
        _main.QuickChosen += () => BeginPath(CharGenPanel.Quick);
        _main.CustomChosen += () => BeginPath(CharGenPanel.Custom);
        _main.QuickOrCustomBack += QuickOrCustomBack;
        _main.PanelBack += PanelBack;
        _main.PanelCancel += PanelCancel;
        _main.StepChosen += OpenStep;
        OpenClassSelection();
    }

    /// <summary>
    /// The pause menu goes over this too: the running class demo has to be frozen first, or it ticks behind
    /// the menu — its actions and its timers don't care about the tree being paused.
    /// </summary>
    public void Freeze()
    {
        // Disabling both this node and the root also stops the demo's own processing, which
        // ignores tree pause.
        ProcessMode = ProcessModeEnum.Disabled;
        _root.ProcessMode = ProcessModeEnum.Disabled;
    }

    public override void _ExitTree()
    {
        // The modern interface is freed at once rather than queued, so its handlers cannot fire on
        // a half-freed tree. The root belongs to the UI layer and must be queued out separately.
        _pelbenia?.Free();
        _pelbenia = null;
        _root.QueueFree();
    }

    /// <summary>
    /// The class demos animate and the chat box writes its line at a time, so both run off the game clock
    /// (paused while the tree is).
    /// </summary>
    public override void _Process(double delta)
    {
        _classes.Update((float)delta);
        _portrait.Update((float)delta);
        _pelbenia?.Update((float)delta);
        bool takes = PadTakes;
        if (takes)
        {
            // Dividing by the time scale makes the pad's repeat timing follow real time while the
            // game clock is slowed or sped up. The 1e-6 floor keeps a zero time scale from
            // dividing by zero.
            _pad.Tick(delta / Math.Max(Engine.TimeScale, 1e-6), this);
        }
        else
        {
            // The pad is reset only on the frame it stops taking input, so a held direction or
            // repeat does not carry over when it takes input again.
            if (_padShown)
            {
                _pad.Reset();
            }
            // Hints are refreshed here only while the modern interface is inactive. While it is
            // active it has the screen, so the original hint bar is left alone.
            if (_pelbenia is not { Active: true })
            {
                OriginalPadInput.UpdateHints(this);
            }
        }
        // This remembers whether the pad took input this frame, so the next frame can see the
        // change from taking to not taking.
        _padShown = takes;
    }

    /// <summary>
    /// The pad navigates what's on screen regardless of focus — the screen's host answering, the
    /// keyboard's [DialogWindow.HandleKey] seam. No view open (a model window having focus of its own,
    /// the hidden graveyard) lets the game have it.
    /// </summary>
    private bool PadTakes => _pelbenia is not { Active: true } && !_context.ModalOpen && ModalPrompts.Top == null
        && ((IOriginalPadHost)this).PadView != null;

    /// <summary>GuiControlNode's PAD NAV seam: the original's tag of each command's screen object.</summary>
    GuiView IOriginalPadHost.PadView => (_abilities.IsOpen ? _abilities.View
        : _skills.IsOpen ? _skills.View
        : _feats.IsOpen ? _feats.View
        : _portrait.IsOpen ? _portrait.View
        : _name.IsOpen ? _name.View
        : _main.IsOpen ? _main.PadView
        : _classes.IsOpen ? _classes.View
        : null);

    bool IOriginalPadHost.PadKey(InputEventKey key)
    {
        // The name box is asked first and even while a modal is open, so typed letters reach it
        // before any screen's shortcuts can claim them.
        if (_name.HandleKey(key))
        {
            return true;
        }
        return !_context.ModalOpen && (_abilities.HandleKey(key) || _skills.HandleKey(key)
            || _feats.HandleKey(key) || _main.HandleKey(key) || _portrait.HandleKey(key) || _classes.HandleKey(key));
    }

    /// <summary>
    /// The original routes a pad button to the focused object's own virtual, and only BACK means anything
    /// on these menus: enter-type buttons belong to no widget or to one chargen leaves to the seam. So BACK
    /// is the screen's exit, and ACCEPT — on the panel task screen, whose every command is an enter button
    /// — re-picks the focused object (GuiEnterButtonNode::OnPadButtonEvent's not-selected path).
    /// </summary>
    bool IOriginalPadHost.PadCommand(global::Pelbenia.Game.Ui.UiNavCommand command)
    {
        // Axis commands are swallowed here; no chargen screen acts on them.
        if (command is >= global::Pelbenia.Game.Ui.UiNavCommand.LeftStickPress and <= global::Pelbenia.Game.Ui.UiNavCommand.RightStickPress)
        {
            return true;
        }
        // ACCEPT on the class screen with no focused object chooses the class directly, because
        // otherwise no tag would handle it.
        if (_classes.IsOpen && !_main.IsOpen && command is global::Pelbenia.Game.Ui.UiNavCommand.Accept
            && _pad.FocusIn(_classes.View) == null)
        {
            return _classes.PadChoose();
        }
        string tag = ScreenTag(command, hint: false);
        if (tag == null)
        {
            // With no tag, Square and Triangle are still reported as handled so they fall through
            // to nothing; other commands go back to the caller.
            return command is global::Pelbenia.Game.Ui.UiNavCommand.Secondary or global::Pelbenia.Game.Ui.UiNavCommand.Tertiary;
        }
        GuiControlNode button = ((IOriginalPadHost)this).PadView?.Find(tag);
        // The click fires only on a selectable, visible button, but the command counts as handled
        // either way. That keeps a hidden tag from falling through to another handler.
        if (button != null && button.Selectable && button.IsVisibleInTree())
        {
            button.Click();
        }
        return true;
    }

    /// <summary>
    /// GuiButtonNode::GetButtonHintText.
    /// </summary>
    private string ScreenTag(global::Pelbenia.Game.Ui.UiNavCommand command, bool hint)
    {
        if (_abilities.IsOpen)
        {
            return AbilitiesScreen.PadButtonTag(command);
        }
        if (_skills.IsOpen)
        {
            return SkillsScreen.PadButtonTag(command);
        }
        if (_feats.IsOpen)
        {
            return FeatsScreen.PadButtonTag(command);
        }
        if (_portrait.IsOpen)
        {
            return PortraitScreen.PadButtonTag(command);
        }
        if (_name.IsOpen)
        {
            // The name screen exposes BACK only as a hint label, never as a command tag, so the
            // pad cannot click out of the name box.
            return hint && command is global::Pelbenia.Game.Ui.UiNavCommand.Back ? "BTN_BACK" : null;
        }
        if (_main.IsOpen)
        {
            return hint ? _main.PadHintTag(command) : _main.PadButtonTag(command);
        }
        if (_classes.IsOpen && command is global::Pelbenia.Game.Ui.UiNavCommand.Back)
        {
            return "BTN_BACK";
        }
        return null;
    }

    string IOriginalPadHost.PadHint(global::Pelbenia.Game.Ui.UiNavCommand command) => ScreenTag(command, hint: true);

    /// <summary>
    /// The quick-or-custom panel sets the panel task screen's focus when it comes back, because it holds
    /// NO focus while it's open and the choice decides which screen opens next — and that screen's host
    /// routes the pad when it opens. Without it BACK re-picked the step the character was standing on
    /// instead of backing out, and the panel came back with no object having focus.
    /// </summary>
    string IOriginalPadHost.PadEntryFocus(GuiView view) => view.GuiName.Equals("qorcpnl", StringComparison.OrdinalIgnoreCase)
        ? "QUICK_CHAR_BTN"
        : null;

    /// <summary>
    /// A class screen counts as a step screen only while neither the main panel nor the name screen
    /// sits over it.
    /// </summary>
    private bool StepLike => _abilities.IsOpen || _skills.IsOpen || _feats.IsOpen || _portrait.IsOpen
        || (_classes.IsOpen && !_main.IsOpen && !_name.IsOpen);

    /// <summary>GuiScreenObject::UpdatePadButtonBar: the features short list first on these menus.</summary>
    ReadOnlySpan<global::Pelbenia.Game.Ui.UiNavCommand> IOriginalPadHost.PadHintOrder
        => StepLike ? OriginalPadHints.StepScreenOrder : OriginalPadHints.DefaultOrder;

    /// <summary>
    /// GuiScreenObject::UpdatePadButtonBar's `featuresshortlist` sets: the step screens and the panel perk
    /// screens show the greyed PERSONAL CONTROL / TASK WINDOW / …; the class, quick/custom and main screens
    /// take chargen's default ACCEPT/BACK only.
    /// </summary>
    int IOriginalPadHost.PadHintStrRef(global::Pelbenia.Game.Ui.UiNavCommand command)
        => StepLike ? OriginalPadHints.StepScreenWording(command) : -1;

    /// <summary>GuiControlNode::GetObjectNarration for the open chargen screen: its focused object's words.</summary>
    internal string PadDescribe()
    {
        // Narration goes quiet outside the tree or while the modern interface runs, because the
        // original views are then not what is on screen.
        if (!IsInsideTree() || _pelbenia is { Active: true })
        {
            return null;
        }
        // An open confirm dialog is narrated before the screen under it.
        string modal = _confirm.PadDescribe();
        if (modal != null)
        {
            return modal;
        }
        var view = ((IOriginalPadHost)this).PadView;
        if (view == null)
        {
            return null;
        }
        string text = _abilities.IsOpen ? _abilities.PadSelected
            : _skills.IsOpen ? _skills.PadSelected
            : _feats.IsOpen ? _feats.PadSelected
            : _portrait.IsOpen || _name.IsOpen ? null
            : _main.IsOpen ? _main.PadSelected
            : _classes.PadSelected;
        return OriginalPadInput.Describe("chargen", view, _pad.FocusIn(view), text);
    }

    private PelbeniaCharGen Pelbenia()
    {
        if (_pelbenia != null)
        {
            return _pelbenia;
        }
        _pelbenia = new PelbeniaCharGen(_context, _session, _root);
        _pelbenia.ClassSelected += SelectClass;
        _pelbenia.ClassCancelled += () => Cancelled?.Invoke();
        _pelbenia.QuickChosen += () => BeginPath(CharGenPanel.Quick);
        _pelbenia.CustomChosen += () => BeginPath(CharGenPanel.Custom);
        _pelbenia.QuickOrCustomBack += QuickOrCustomBack;
        _pelbenia.PanelBack += PanelBack;
        _pelbenia.PanelCancel += PanelCancel;
        _pelbenia.StepChosen += OpenStep;
        return _pelbenia;
    }

    private void HideViews()
    {
        _classes.Close();
        _main.Close();
        _pelbenia?.HideAll();
    }

    private void OpenClassSelection()
    {
        // The original cuts its menu music to TS_CHARGEN unless the creation dissolve *fades* it — and
        // only Aurora's dissolve rule fades ([UiHoloFade.FadesIn]); the KotOR dissolves just fade the
        // picture, leaving the menu music on top of the class selection and then the creation itself.
        if (_data.Install.Game is not (GameKind.K1 or GameKind.TSL))
        {
            _music?.FadeTo(_music.Track(MenuTheme.CharacterCreation), 0.5f);
        }
        else
        {
            _music?.Play(MenuTheme.CharacterCreation);
        }
        _session.OpenClassSelection();
        ShowClassSelection(fresh: true);
    }

    private void ShowClassSelection(bool fresh)
    {
        HideViews();
        if (PelbeniaUi.Uses(UiScreen.ClassSelection))
        {
            Pelbenia().ShowClassSelection();
        }
        else if (fresh)
        {
            _classes.Open();
        }
        else
        {
            _classes.Show();
        }
    }

    /// <summary>The class chosen → quick or custom.</summary>
    private void SelectClass(int index)
    {
        _session.SelectClass(index);
        OpenMain();
    }

    private void QuickOrCustomBack()
    {
        _session.LeaveQuickOrCustom();
        ShowClassSelection(fresh: false);
    }

    private static void MountChargenData(GameData data)
    {
        // Unloading the module first keeps a previous module's resources from shadowing the
        // chargen rim's.
        data.Resources.UnloadModule();
        // the original chargen game's own rim (chargen.rim joins no "loadorder", so the two games' copies
        // are never mixed) under the base data both reach.
        string chargenRim = data.Install.Resolve("rims/chargen.rim");
        // An install without a chargen rim simply runs on the base data.
        if (chargenRim != null)
        {
            data.Resources.AddSource(RimFile.Open(chargenRim), ResourcePriority.Module, true);
        }
    }

    /// <summary>
    /// Not <c>_Input</c>: the dialog window's text box claims its keystrokes in unhandled input, and the
    /// nodes under it receive nothing first — so a BACK arrow kept deleting letters while the native's
    /// keyboard (ordinary GUI code) went straight to the handler.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // While the modern interface is active it gets every event, and nothing falls through to
        // the original screens even when it declines.
        if (_pelbenia is { Active: true } pelbenia)
        {
            if (!_context.ModalOpen && ModalPrompts.Top == null && pelbenia.HandleInput(@event))
            {
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        // Pad events are consumed only when the pad has a view; otherwise they are left for the
        // game.
        if (@event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            if (PadTakes)
            {
                _pad.Feed(@event, this);
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        if (@event is not InputEventKey key || !key.Pressed)
        {
            return;
        }
        if (_name.HandleKey(key))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Echoed key repeats are ignored for feats and main shortcuts, so holding a key does not
        // trigger a choice repeatedly.
        if (!key.Echo && !_context.ModalOpen
            && (_feats.HandleKey(key) || _main.HandleKey(key)))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    private void BeginPath(CharGenPanel panel)
    {
        _session.BeginPath(panel);
        OpenMain();
    }

    private void OpenMain()
    {
        var character = _session.Character;
        // There is no character before a class is chosen, so the main panel stays shut.
        if (character == null)
        {
            return;
        }
        HideViews();
        if (PelbeniaUi.Uses(UiScreen.CharGenMain))
        {
            Pelbenia().ShowMain();
            return;
        }
        _main.Open(character, _session.Panel, _session.Progress.Step, _session.StatsShown);
    }

    private void PanelBack()
    {
        if (_session.Character == null)
        {
            return;
        }
        _session.Back();
        OpenMain();
    }

    private void PanelCancel()
    {
        if (_session.CancelAsks)
        {
            // Cancelling only asks for confirmation when the session says there is progress to
            // lose. A "no" leaves the panel as it was.
            _confirm.Show(_context.String(CharacterCreation.ConfirmCancel), true, yes =>
            {
                if (yes)
                {
                    BackToQuickOrCustom();
                }
            });
        }
        else
        {
            BackToQuickOrCustom();
        }
    }

    private void BackToQuickOrCustom()
    {
        _session.BackToQuickOrCustom();
        OpenMain();
    }

    private void OpenStep(int index)
    {
        var character = _session.Character;
        // A step that is locked or out of range is ignored silently.
        if (character == null || !_session.CanOpen(index) || _session.StepAt(index) is not { } step)
        {
            return;
        }
        // Confirm opens no screen; it hands the character straight to the game.
        if (step == CharGenStep.Play)
        {
            Play();
            return;
        }
        Action<bool> done = accepted =>
        {
            _session.StepDone(index, accepted);
            OpenMain();
        };
        switch (step)
        {
            case CharGenStep.Portrait:
                HideViews();
                if (PelbeniaUi.Uses(UiScreen.CharGenPortrait))
                {
                    _session.OpenPortrait();
                    Pelbenia().OpenPortrait(accepted =>
                    {
                        // The session's portrait state is closed before the shared completion, so
                        // the main panel reopens with the portrait already settled.
                        _session.ClosePortrait(accepted);
                        done(accepted);
                    });
                }
                else
                {
                    _portrait.Open(character, done);
                }
                break;
            case CharGenStep.Name:
                if (PelbeniaUi.Uses(UiScreen.CharGenName))
                {
                    // When the modern main panel also hosts the name step, the name prompt is
                    // drawn over the panel, so the views are not hidden.
                    if (!PelbeniaUi.Uses(UiScreen.CharGenMain))
                    {
                        HideViews();
                    }
                    _session.OpenName();
                    Pelbenia().OpenName(done);
                }
                else
                {
                    HideViews();
                    _name.Open(character, done);
                }
                break;
            default:
                HideViews();
                OpenSharedStep(step, character, done);
                break;
        }
    }

    /// <summary>Attributes/skills/feats — under either interface the same screens.</summary>
    private void OpenSharedStep(CharGenStep step, NewCharacter c, Action<bool> done)
    {
        // The modern interface hosts these steps only when its main panel is in use. Otherwise the
        // original screens open even with the modern interface enabled.
        if (PelbeniaCharGen.HostsStepScreens && PelbeniaUi.Uses(UiScreen.CharGenMain))
        {
            // Any step other than attributes or skills builds feat state; callers pass only the
            // three shared steps here.
            StepScreenState state = step switch
            {
                CharGenStep.Attributes => AttributeStep.ForCreation(c),
                CharGenStep.Skills => SkillStep.ForCreation(c),
                _ => FeatStep.ForCreation(c),
            };
            Pelbenia().OpenStep(state, done);
            return;
        }
        switch (step)
        {
            case CharGenStep.Attributes:
                _abilities.Open(c, done);
                break;
            case CharGenStep.Skills:
                _skills.Open(c, done);
                break;
            case CharGenStep.Feats:
                _feats.Open(c, done);
                break;
        }
    }

    private void Play()
    {
        var character = _session.Character;
        if (character == null)
        {
            return;
        }
        // The log records every choice in one line so a run can be compared against the
        // handed-over creature.
        ConsoleLog.Print($"chargen: {character.Name}, {_context.ClassName(character.ClassId)} ({(character.Gender == 0 ? "male" : "female")}), portrait {character.Portrait}, appearance {character.Appearance}, soundset {character.SoundSet}, abilities [{string.Join(", ", character.Abilities)}], skills [{string.Join(", ", character.Skills)}] ({character.UnspentSkillPoints} unspent), feats [{string.Join(", ", character.Feats.Order())}], vitality {character.MaxHitPoints}");
        Finished?.Invoke(character.ToCreatureState());
    }

    /// <summary>`chargen=` in the verification trace.</summary>
    public string Describe()
    {
        string root = $"chargen: panel={_session.Panel} step={_session.Progress.Step} character={(_session.Character == null ? 0 : 1)}";
        if (_pelbenia is { Active: true })
        {
            return root + " interface=Pelbenia " + _pelbenia.Describe();
        }
        string screen = _classes.IsOpen ? "ClassSelection"
            : _main.IsOpen ? "Main"
            : _portrait.IsOpen ? "Portrait"
            : _name.IsOpen ? "Name"
            : _abilities.IsOpen ? "Attributes"
            : _skills.IsOpen ? "Skills"
            : _feats.IsOpen ? "Feats" : "None";
        return root + " interface=Original screen=" + screen;
    }

    /// <summary>
    /// Type into the name box the way the tree's key strokes do (dialog_windows.md §2.5) — the same path
    /// the keyboard takes, so the check run drives exactly what the player's keys would.
    /// </summary>
    public string TypeName(string text, bool clear)
    {
        // Names are typed only through the modern interface's name box. A null interface or a
        // closed box reports failure.
        if (_pelbenia?.TypeName(text, clear) != true)
        {
            return "chargen: the name box isn't open";
        }
        return "chargen: name \"" + _session.Name?.Text + "\"";
    }

    /// <summary>
    /// Drive a makeover to a point — `token,class,name` followed by actions, e.g. `feats,1` or
    /// `custom,2`. Picks and accepts what the screens would, then opens the first step left,
    /// so a check run reaches any part of the flow without clickthrough (research/gui/character_generation.md).
    /// </summary>
    public void Automate(string spec)
    {
        string[] parts = spec.Split(',');
        string token = parts[0].ToLowerInvariant();
        // The class number is 1-based and clamped to 1..6 because it indexes the class slot table
        // as classNumber - 1; a missing or unreadable number falls back to the first class. For
        // example "feats,9" picks slot 5 and "feats,x" picks slot 0.
        int classNumber = parts.Length > 1 && int.TryParse(parts[1], out int parsed) ? Math.Clamp(parsed, 1, 6) : 1;
        string name = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
        if (token == "classsel")
        {
            return;
        }
        // The slot is looked up before the session selects the class, because its gender picks the
        // random name.
        ClassSlot slot = CharacterCreation.SlotsFor(_data.Install.Game)[classNumber - 1];
        HideViews();
        NewCharacter character = _session.SelectClass(classNumber - 1);
        // A random full name is given only on the paths that end at the panel or play the
        // character, so the confirm step has a name to hand over. Every other token leaves the
        // name empty unless one was passed in the spec.
        character.Name = name ?? (token is "quick" or "custom" or "quickpnl" or "custpnl" ? RandomNames.FullName(_data, slot.Gender, _context.Random) : "");
        if (token == "qorc")
        {
            OpenMain();
            return;
        }
        bool custom = token is "custom" or "custpnl" or "abilities" or "skills" or "feats";
        _session.BeginPath(custom ? CharGenPanel.Custom : CharGenPanel.Quick);
        CharGenStep[] steps = _session.Steps;
        // The step count to auto-complete before stopping, counted from the start of the session's
        // step list. "quick", "custom" and "custpnl" complete everything but the last step (the
        // confirm), so the loop below leaves exactly the final step open. "name" is the fifth step
        // on the custom path (index 4) but the second on the quick path (index 1).
        int until = token switch
        {
            "quick" or "custom" or "custpnl" => steps.Length - 1,
            "quickpnl" or "portrait" => 0,
            "abilities" => 1,
            "skills" => 2,
            "feats" => 3,
            "name" => custom ? 4 : 1,
            _ => 0,
        };
        // Each step is accepted with the recommended choices before StepDone marks it, so the
        // session's progress advances the same way a player's accept would. Steps with no case
        // here (portrait, name) are only marked done.
        for (int i = 0; i < until; i++)
        {
            switch (steps[i])
            {
                case CharGenStep.Attributes:
                    var abilities = new AbilityBuy(character);
                    abilities.Recommend();
                    abilities.Accept();
                    break;
                case CharGenStep.Skills:
                    character.RecommendSkills();
                    break;
                case CharGenStep.Feats:
                    // Through every second pass, so the verify run walks the same breadth as the
                    // original's hand-picked pass — one pass's NeedsAnotherFeatSelection next on its own.
                    for (var pass = new FeatSelection(character, false); pass != null; pass = pass.NextPass())
                    {
                        pass.Recommend();
                        pass.Accept();
                    }
                    break;
            }
            _session.StepDone(i, true);
        }
        switch (token)
        {
            case "quick" or "custom":
                Play();
                break;
            case "feats" or "skills" or "portrait" or "abilities" or "name":
                OpenStep(until);
                break;
            default:
                OpenMain();
                break;
        }
        // Later parts stand in for the clicks a human would be making — each after a settling delay, the way
        // one actually lands, so `pick=N` shows on the hover screenshot rather than already gone.
        double delay = 0;
        // Actions start at the fourth part, after token, class and name. A missing or unparsable
        // "=N" becomes row -1.
        foreach (string action in parts.Skip(3))
        {
            string[] pair = action.Split('=');
            int row = pair.Length > 1 && int.TryParse(pair[1], out int n) ? n : -1;
            switch (pair[0].ToLowerInvariant())
            {
                case "ok":
                    _context.DismissTop();
                    break;
                case "key" when pair.Length > 1:
                    Key keycode = LevelUpGui.KeyFor(pair[1]);
                    // The delays accumulate, so "key" and pointer actions fire 0.4 s apart in spec
                    // order instead of all in one frame. "ok", "pick", "highlight" and "back"
                    // still run at once, before any timed action.
                    delay += 0.4;
                    GetTree().CreateTimer(delay).Timeout += () => LevelUpGui.PressKey(keycode);
                    break;
                case "pick":
                    if (_pelbenia?.StepScreen != null)
                    {
                        _pelbenia.StepScreen.Pick(row);
                    }
                    else
                    {
                        _feats.Pick(row);
                    }
                    break;
                case "highlight":
                    if (_pelbenia?.StepScreen != null)
                    {
                        _pelbenia.StepScreen.Highlight(row);
                    }
                    else
                    {
                        _feats.Highlight(row);
                    }
                    break;
                case "back":
                    PanelBack();
                    break;
                case "hover" or "click" when pair.Length > 1:
                    string tag = pair[1];
                    bool click = pair[0].Equals("click", StringComparison.OrdinalIgnoreCase);
                    delay += 0.4;
                    GetTree().CreateTimer(delay).Timeout += () => LevelUpGui.PointerAction(_context.Root, tag, click);
                    break;
            }
        }
    }
}
