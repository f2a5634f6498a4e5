using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Ui.CharGen;

/// <summary>The level-up window: an overview of the level-up steps with the character's stats and preview, and the
/// step screen that opens in its place. The step names and the Back label come from gui leveluppnl where it has them.</summary>
public sealed partial class UiLevelUpWindow : Node, IUiStepHost {
	private readonly UiButton[] _stepButtons = new UiButton[StepRows];
	private const int StepRows = 5;

	// The visible title, uppercased in code.
	private const int LevelUpTitleStrRef = 1071;

	private GameWorld _world = null!;
	private GuiResources _gui = null!;
	private ConfirmDialog _confirm = null!;
	private SkillInfoPopup _skillInfo = null!;
	private IStepTutorials _tutorials = null!;
	private Func<CreatureObject, Creature> _createCreature = null!;
	private Func<StaticModel> _buildScene = null!;

	// The screen's shell: the window, the chrome around it, and the prompt bar.
	private UiRoot _root = null!;
	private UiMenuShell _shell = null!;
	private PromptGlyphs _glyphs = null!;

	// Overview mode and the step screens share the shell's content, so switching is a visibility toggle, not a remount.
	private Control _overview = null!;
	private UiStepScreen _steps = null!;
	private readonly UiNav _nav = new();
	private readonly List<Prompt> _prompts = [];

	// The stat rows by their node paths.
	private readonly Dictionary<string, UiStatRow?> _stats = [];
	private UiButton? _back;
	private CharacterPreview? _preview;

	public event Action<LevelUpStep>? StepChosen;
	public event Action? BackChosen;
	public bool Shown { get { return _root.Visible; } }

	/// <summary>The step screen, to hear its result and to test the flow through; only one of the two is visible at a time.</summary>
	public UiStepScreen Steps { get { return _steps; } }

	GameData IUiStepHost.Data { get { return _world.Data; } }
	GuiResources IUiStepHost.Gui { get { return _gui; } }
	PromptGlyphs IUiStepHost.Glyphs { get { return _glyphs; } }
	ConfirmDialog IUiStepHost.Confirm { get { return _confirm; } }
	SkillInfoPopup IUiStepHost.SkillInfo { get { return _skillInfo; } }
	IStepTutorials IUiStepHost.Tutorials { get { return _tutorials; } }

	/// <summary>The shown party frame of the footer, while the footer is visible.</summary>
	Control? IUiStepHost.ContentObstacle {
		get {
			if (_shell.Footer is not { Visible: true } footer)
				return null;
			return footer.Party?.ShownFrame;
		}
	}

	void IUiStepHost.SetHeader(string title) {
		if (_shell.Header != null)
			_shell.Header.Title = title;
	}

	void IUiStepHost.SetPrompts(IReadOnlyList<Prompt> prompts) {
		_shell.Prompts?.SetPrompts(prompts);
	}

	internal static UiLevelUpWindow Create(GameWorld world, GuiResources gui, CanvasLayer layer, ConfirmDialog confirm, SkillInfoPopup skillInfo,
			IStepTutorials tutorials, Func<CreatureObject, Creature> createCreature, Func<StaticModel> buildScene) {
		UiLevelUpWindow result = new() {
			Name = "PelbeniaLevelUp",
			_world = world,
			_gui = gui,
			_confirm = confirm,
			_skillInfo = skillInfo,
			_tutorials = tutorials,
			_createCreature = createCreature,
			_buildScene = buildScene,
			ProcessMode = ProcessModeEnum.Always,
		};
		result.Build(layer);
		return result;
	}

	private void Build(CanvasLayer layer) {
		Ui.Components.UiStyle.Use(_world.Data.Install.Game);
		_glyphs = new PromptGlyphs(_world.Data, InputMode.Instance);

		_root = new UiRoot { Name = "PelbeniaLevelUpUi", Visible = false };
		layer.AddChild(_root);

		// Nothing behind the window catches a click.
		Control pass = new() { MouseFilter = Control.MouseFilterEnum.Stop };
		pass.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(pass);

		// The window: the frame, the top bar, the footer bar.
		_shell = UiMenuShell.Create();
		_shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(_shell);
		// The root is fitted around the shell's window node with a 20 pixel margin.
		_root.FitTo(20f, [_shell.GetNode<Control>("Window")]);
		_shell.UseGlyphs(_glyphs);

		// The tab strip stays hidden; the centred tab name is the window's own title.
		if (_shell.Tabs != null)
			_shell.Tabs.Visible = false;
		_shell.CentreTabName();
		if (_shell.TabName != null)
			_shell.TabName.Text = _gui.String(LevelUpTitleStrRef).ToUpper(CultureInfo.CurrentCulture);
		if (_shell.Prompts != null) {
			// A click presses the prompt's own action, a hover selects it.
			_shell.Prompts.Clickable = true;
			_shell.Prompts.PromptPressed += OnPromptPressed;
			_shell.Prompts.PromptHovered += OnPromptHovered;
		}

		_overview = GD.Load<PackedScene>("res://Ui/CharGen/LevelUpOverview.tscn").Instantiate<Control>();
		_overview.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_shell.Content.AddChild(_overview);
		_steps = UiStepScreen.Create(this);
		_steps.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_shell.Content.AddChild(_steps);

		GuiFile? panel = _gui.Layout("leveluppnl");
		// The step buttons are the overview scene's own nodes; each keeps its step name as metadata.
		for (int i = 0; i < StepRows; i++) {
			int row = i;
			UiButton? button = _overview.GetNodeOrNull<UiButton>($"Steps/List/Step{i + 1}");
			if (button != null) {
				_stepButtons[i] = button;
				button.Glyphs = _glyphs;
				button.Pressed += _ => ChooseRow(row, sound: true);
				button.Hovered += _ => { if (!button.Disabled) GuiControlNode.PlaySound(GuiSound.Focus); };
				// The button's step name is kept as metadata because ShowOverview rebuilds the
				// label from it on every show; reading the label back would stack the running
				// numbers. The gui text is used only when the tag resolves to a non-empty string,
				// otherwise the shipped step name.
				button.SetMeta("name", panel?.Find($"BTN_STEPNAME{i + 1}")?.Text is { } tag && _gui.Text(tag) is { Length: > 0 } named ? named : CharGenText.StepName((LevelUpStep)i));
			}
		}
		_back = _overview.GetNodeOrNull<UiButton>("Steps/Back");
		if (_back != null) {
			_back.Glyphs = _glyphs;
			_back.Label = panel?.Find("BTN_BACK")?.Text is { } tag && _gui.Text(tag) is { Length: > 0 } named ? named : GameStrings.Get(GameWords.Back);
			_back.Pressed += _ => PressBack(sound: true);
			_back.Hovered += _ => { if (!_back.Disabled) GuiControlNode.PlaySound(GuiSound.Focus); };
		}

		// The labels are maincg's own where it has them, the shipped words otherwise.
		GuiFile? maincg = _gui.Layout("maincg");
		// A maincg label is used only when its tag resolves to a non-empty text; otherwise the
		// shipped word stands.
		string Tag(string tag, string fallback) => maincg?.Find(tag)?.Text is { } text && _gui.Text(text) is { Length: > 0 } localised ? localised : fallback;
		UiStatTable? stats = _overview.GetNodeOrNull<UiStatTable>("Stats");
		// The rows, keyed by their node paths.
		foreach ((string node, string label) in new[] {
			("Level", Tag("LBL_LEVEL", GameStrings.Get(new(CommonStrRefs.Level, "Level")))),
			("Class", Tag("LBL_CLASS", GameStrings.Get(new(38692, "Class")))),
			("Vitality", _gui.String(CommonStrRefs.Vitality)),
			("Defense", _gui.String(CommonStrRefs.Defense)),
			("Fortitude", Tag("LBL_FORTITUDE", GameStrings.Get(GameWords.Fortitude))),
			("Reflex", Tag("LBL_REFLEX", GameStrings.Get(GameWords.Reflex))),
			("Will", Tag("LBL_WILL", GameStrings.Get(GameWords.Will))),
			("Abilities/STR", Tag("STR_LBL", CharGenText.AbilityName(Ability.Strength))),
			("Abilities/DEX", Tag("DEX_LBL", CharGenText.AbilityName(Ability.Dexterity))),
			("Abilities/CON", Tag("CON_LBL", CharGenText.AbilityName(Ability.Constitution))),
			("Abilities/INT", Tag("INT_LBL", CharGenText.AbilityName(Ability.Intelligence))),
			("Abilities/WIS", Tag("WIS_LBL", CharGenText.AbilityName(Ability.Wisdom))),
			("Abilities/CHA", Tag("CHA_LBL", CharGenText.AbilityName(Ability.Charisma))),
		}) {
			// The true flag falls on Vitality, Fortitude and STR, the first rows of the three
			// groups in the table.
			_stats[node] = stats?.Add(label, node is "Vitality" or "Fortitude" or "Abilities/STR");
		}

		Control? view = _overview.GetNodeOrNull<Control>("Preview/Mask/View");
		if (view != null) {
			_preview = new CharacterPreview { Scene = _buildScene(), MatchScreenPixels = true };
			view.AddChild(_preview);
			_preview.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		}
	}

	public override void _ExitTree() {
		// The glyphs are disposed with the window, and the root, which lives on the canvas layer
		// rather than under this node, is freed with it when it is still valid.
		_glyphs.Dispose();
		if (GodotObject.IsInstanceValid(_root))
			_root.QueueFree();
	}

	/// <summary>Shows the session's overview: any open step screen closes and the overview comes back.</summary>
	public void ShowOverview(LevelUpSession session) {
		_session = session;
		_steps.Close();
		_overview.Visible = true;
		_root.Visible = true;
		// A shown window moves to the top of its parent.
		_root.GetParent()?.MoveChild(_root, -1);
		// The navigator is reset on every mode switch, so a button held in the previous mode does
		// not go on repeating in the new one.
		_nav.Reset();

		CreatureObject creature = session.Creature;
		// The header is the character's name; the footer shows the character.
		if (_shell.Header != null)
			_shell.Header.Title = creature.Name;
		ShowFooter(creature);

		// "N  <step>": the step's running number before its name.
		for (int i = 0; i < StepRows; i++) {
			if (_stepButtons[i] is not { } button)
				continue;
			LevelUpStep step = (LevelUpStep)i;
			// A step number of zero or less hides the row, so a level-up that skips a step shows
			// only the steps it has.
			int number = session.StepNumber(step);
			button.Visible = number > 0;
			bool current = step == session.Current;
			// For example, step number 2 with the name "Skills" gives "2  Skills", with two spaces
			// between.
			button.Label = number + "  " + button.GetMeta("name").AsString();
			button.Disabled = !current;
			// Only the current step can be pressed.
			button.Focused = current;
			button.Prompt = current ? new("", PadButton.South, null, InputContexts.PCGUI, "RETURN") : null;
		}
		if (_back != null) {
			_back.Disabled = !BackEnabled;
			_back.Prompt = new("", PadButton.East, null, InputContexts.PCGUI, "ESC");
		}
		RefreshValues(session);

		// The preview is rebuilt only for a new session.
		if (_preview != null && _previewSession != session) {
			_previewSession = session;
			_preview.Show(_createCreature(creature), CharacterScreen.PoseFor(creature), CharacterScreen.SceneAnimationFor(creature.GoodEvil), CharacterScreen.CameraHookFor(creature));
		}

		UpdatePrompts();
	}

	private LevelUpSession? _session;
	private LevelUpSession? _previewSession;

	/// <summary>
	/// Back stays usable both when the session can step back and when going back cancels the
	/// level-up; with no session it is off.
	/// </summary>
	private bool BackEnabled { get { return _session is { } session && (session.CanGoBack || session.BackCancels()); } }

	/// <summary>The stat block's values.</summary>
	private void RefreshValues(LevelUpSession s) {
		void Set(string node, string value) {
			// Rows whose node is missing from the stat table are stored as null and skipped here.
			if (_stats.GetValueOrDefault(node) is { } row)
				row.Value = value;
		}
		CreatureObject c = s.Creature;

		// The window shows the level being reached, one above the character's old total level: an
		// old total of 7 shows 8.
		Set("Level", (s.OldTotalLevel + 1).ToString());
		Set("Class", AbilityText.ClassName(_world.Data, s.Plan.ClassId));
		Set("Vitality", c.CurrentHitPoints.ToString());
		Set("Defense", CharacterRules.Defense(_world, c).ToString());
		Set("Fortitude", CharacterScreenRules.BaseSave(_world, c, CharacterRules.Save.Fortitude).ToString());
		Set("Reflex", CharacterScreenRules.BaseSave(_world, c, CharacterRules.Save.Reflex).ToString());
		Set("Will", CharacterScreenRules.BaseSave(_world, c, CharacterRules.Save.Will).ToString());
		Set("Abilities/STR", c.Abilities[(int)Ability.Strength].ToString());
		Set("Abilities/DEX", c.Abilities[(int)Ability.Dexterity].ToString());
		Set("Abilities/CON", c.Abilities[(int)Ability.Constitution].ToString());
		Set("Abilities/INT", c.Abilities[(int)Ability.Intelligence].ToString());
		Set("Abilities/WIS", c.Abilities[(int)Ability.Wisdom].ToString());
		Set("Abilities/CHA", c.Abilities[(int)Ability.Charisma].ToString());
	}

	/// <summary>The footer: the character's name, class levels, and the portrait and points bars.</summary>
	private void ShowFooter(CreatureObject c) {
		UiPartyMember member = new(
			_gui.Texture(ObjectAppearance.PortraitTexture(_world.Data, c) ?? ""),
			PointsBar.Vitality(c), PointsBar.Force(c), c.MaxForcePoints > 0, false, c.Poisoned);
		_shell.Footer?.Show(c.Name, Menu.PelbeniaMenu.ClassLevels(_world, _gui, c), [member]);
	}

	private void UpdatePrompts() {
		_prompts.Clear();
		if (_session is { } s) {
			// The first prompt carries the current step's name, taken from its button's metadata
			// when the button exists.
			string label = _stepButtons[(int)s.Current] is { } button ? button.GetMeta("name").AsString() : CharGenText.StepName(s.Current);
			_prompts.Add(new(label, PadButton.South, null, InputContexts.PCGUI, "RETURN", MouseInput.Left));
			_prompts.Add(new(_back?.Label ?? GameStrings.Get(GameWords.Back), PadButton.East, null, InputContexts.PCGUI, "ESC", MouseInput.Left) { Disabled = !BackEnabled });
		}
		_shell.Prompts?.SetPrompts(_prompts);
	}

	/// <summary>Nothing happens while the confirm dialog, the skill info or a tutorial window is open.</summary>
	private bool ModalOpen => _confirm.IsOpen || _skillInfo.IsOpen || _tutorials.IsShowing;

	public void Hide() {
		_steps.Close();
		_root.Visible = false;
		// Clearing the session makes every later press, key or prompt a no-op until the overview
		// is shown again.
		_session = null;
		_nav.Reset();
	}

	/// <summary>Shows one step in the same window, in place of the overview.</summary>
	public void OpenStep(StepScreenState step, Action<bool> done) {
		_overview.Visible = false;
		_nav.Reset();
		// The overview is hidden before the step opens, so only one of the two is visible;
		// ShowOverview brings it back.
		_steps.Open(step, accepted => done(accepted));
	}

	/// <summary>
	/// Rows other than the session's current step do nothing, and nothing is chosen while a step
	/// screen is open, so a stale click or a key that arrives after a step has opened cannot start
	/// a second step.
	/// </summary>
	private void ChooseRow(int row, bool sound) {
		if (_session is not { } s || (int)s.Current != row || _steps.IsOpen)
			return;
		if (sound)
			GuiControlNode.PlaySound(GuiSound.Click);
		StepChosen?.Invoke(s.Current);
	}

	/// <summary>The accept: presses the current step.</summary>
	public void PressCurrent() {
		if (_session is { } s)
			ChooseRow((int)s.Current, sound: true);
	}

	private void PressBack(bool sound) {
		if (_steps.IsOpen || !BackEnabled)
			return; // The step screen handles its own cancel; a disabled Back, or no session, does nothing
		if (sound)
			GuiControlNode.PlaySound(GuiSound.Click);
		BackChosen?.Invoke();
	}

	/// <summary>The prompt bar: on a step the step screen handles the press; on the overview the first prompt presses
	/// the current step and the second is Back, while Back is enabled.</summary>
	private void OnPromptPressed(int index) {
		if (ModalOpen)
			return;
		if (_steps.IsOpen) {
			_steps.PromptPressed(index);
			return;
		}
		if (index == 0)
			PressCurrent();
		else if (index == 1 && BackEnabled)
			PressBack(sound: true);
	}

	/// <summary>Hovering a prompt: the step screen handles it on a step; the overview plays the hover sound.</summary>
	private void OnPromptHovered(int index) {
		if (_steps.IsOpen)
			_steps.PromptHovered(index);
		else
			GuiControlNode.PlaySound(GuiSound.Focus);
	}

	/// <summary>A key pressed while the window is up: the step screen takes it on a step; on the overview Enter presses
	/// the current step and Escape is Back. Nothing is taken while a modal is open.</summary>
	public bool HandleKey(InputEventKey key) {
		if (ModalOpen)
			return false;
		if (_steps.IsOpen) {
			_steps.HandleKey(key);
			return true;
		}
		// A held key's repeats are swallowed.
		if (key.Echo)
			return true;
		switch (key.Keycode) {
			case Key.Enter or Key.KpEnter:
				PressCurrent();
				break;
			case Key.Escape:
				PressBack(sound: true);
				break;
		}
		// Every key is taken while the window is up and no modal is open, even one the overview
		// does not use.
		return true;
	}

	/// <summary>The pad while the window is up: its events become navigation commands.</summary>
	public bool HandlePad(InputEvent e) {
		if (!Shown)
			return false;
		// The pad event is fed to the navigator even while a modal is open, so its held-button
		// state stays current; only the dispatch is held back.
		UiNavCommand command = _nav.Feed(e);
		if (command != UiNavCommand.None && !ModalOpen)
			Dispatch(command);
		// Pad input is always consumed while shown, including while a modal is open.
		return true;
	}

	/// <summary>On a step the step screen handles the command; on the overview Accept presses the current step and
	/// Back goes back.</summary>
	private void Dispatch(UiNavCommand command) {
		if (_steps.IsOpen) {
			_steps.HandleNav(command);
			return;
		}
		switch (command) {
			case UiNavCommand.Accept:
				PressCurrent();
				break;
			case UiNavCommand.Back:
				PressBack(sound: true);
				break;
		}
	}

	/// <summary>Repeats held navigation, and scrolls an open step screen.</summary>
	public override void _Process(double delta) {
		// Held navigation does not repeat and scrolling does not move while a modal is open.
		if (!Shown || ModalOpen)
			return;
		UiNavCommand command = _nav.Tick(delta);
		if (command != UiNavCommand.None)
			Dispatch(command);
		if (_nav.Scroll != 0 && _steps.IsOpen)
			_steps.Scroll(_nav.Scroll * (float)delta * 900f);
	}

	public string Describe() {
		// An open step screen's own description follows; otherwise the stat values and the prompts.
		if (!Shown || _session is not { } s)
			return "levelup: shown=0";
		StringBuilder prompts = new();
		foreach (Prompt label in _prompts)
			prompts.Append(prompts.Length > 0 ? ", " : "").Append(label.Label).Append(label.Disabled ? "(off)" : "");
		// Null rows are left out, and the "Abilities/" prefix is dropped, so a row reads like
		// "STR=14".
		string stats = string.Join(" ", _stats.Where(kv => kv.Value != null).Select(kv => kv.Key.Replace("Abilities/", "") + "=" + kv.Value!.Value));
		return $"levelup: shown=1 creature=\"{s.Creature.Name}\" level={s.OldTotalLevel + 1} current={s.Current} steps={string.Join(",", s.Steps)} " +
			$"back={(BackEnabled ? 1 : 0)} input={_glyphs.Mode} header=\"{_shell.Header?.Title}\"" + (_steps.IsOpen ? "\n" + _steps.Describe() : $" {stats} prompts=\"{prompts}\"");
	}
}
