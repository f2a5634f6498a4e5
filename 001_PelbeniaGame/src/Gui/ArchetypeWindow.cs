using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game.Gui;

// The archetype choice as its own full screen: one card per archetype the companion can take, each with its class, description, ability
// scores and key feats. The window is the logic and `UiArchetypeScreen` is how it looks; keys, the pad and the cards' buttons select and
// confirm, and the game is paused while the screen is open.
[Godot.ScriptPath("res://Gui/ArchetypeWindow.cs")]
public partial class ArchetypeWindow : Node, IModalPrompt, IModalPadPrompt
{
	private const int GuiOpen = 4;
	private const int GuiClose = 5;

	// The most key feats a card shows.
	public const int KeyFeats = 4;

	private static readonly string[] AbilityLabels = ["STR", "DEX", "CON", "INT", "WIS", "CHA"];

	private readonly UiNav _nav = new();
	private readonly List<int> _queue = new();
	private readonly List<Prompt> _hints = new(1);

	// While this returns true, queued choices wait.
	public Func<bool> Blocked { get; set; } = () => false;

	private GameWorld _world = null!;
	private GuiResources _gui = null!;
	private CanvasLayer _layer = null!;
	private UiRoot? _root;
	private UiArchetypeScreen? _view;
	private PromptGlyphs? _glyphs;
	private ArchetypeChoiceRequest? _request;
	private IReadOnlyList<ArchetypeCard> _cards = Array.Empty<ArchetypeCard>();
	private int _selected;
	private bool _open;

	public bool IsOpen => _open;

	/// <summary>The party slot whose archetype is being chosen, or -1.</summary>
	public int Slot => _open ? _request?.Slot ?? -1 : -1;

	/// <summary>The selected archetype's position in the list, for the tests.</summary>
	public int Selected => _selected;

	public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui)
	{
		_world = world;
		_gui = gui;
		_layer = ui;

		// This must keep running while the game is paused, since opening this screen pauses the
		// game itself and _Process drives both the open screen and the queue.
		ProcessMode = ProcessModeEnum.Always;

		// Choices still pending from before are offered again; the queue refuses one already in it.
		foreach (int Slot in world.Archetypes.PendingSlots())
			Enqueue(Slot);
	}

	/// <summary>The prompt's delegate for a companion locking in a level up.</summary>
	public void Request(ArchetypeChoiceRequest request)
	{
		ConsoleLog.Print($"archetype: slot {request.Slot} ({request.Companion.Template}) asks for its archetype ({string.Join(", ", request.Menu.Select(m => m.Archetype))})");
		Enqueue(request.Slot);
	}

	private void Enqueue(int slot)
	{
		// A slot already waiting, or the one on screen now, is not added twice. While the screen
		// is closed, Slot is -1, so this matches no real slot.
		if (_queue.Contains(slot) || Slot == slot)
			return;
		_queue.Add(slot);
	}

	public override void _Process(double delta)
	{
		if (_open)
		{
			UiNavCommand Command = _nav.Tick(delta);
			if (Command != UiNavCommand.None)
				Nav(Command);
			return;
		}

		if (_queue.Count == 0 || !_world.Archetypes.ReadyForChoice || Blocked())
			return;

		while (_queue.Count > 0)
		{
			int Slot = _queue[0];
			// The slot leaves the queue before it is checked. If the world has no request for it,
			// it is dropped for good and the next slot is tried.
			_queue.RemoveAt(0);

			ArchetypeChoiceRequest? Request = _world.Archetypes.RequestFor(Slot);
			if (Request is not null)
			{
				Open(Request);
				return;
			}
		}
	}

	private void Open(ArchetypeChoiceRequest request)
	{
		_cards = _world.Archetypes.Cards(request.Slot);
		// With no cards or no view, nothing opens. The slot has already been dequeued, so it is
		// not retried from here.
		if (_cards.Count == 0 || EnsureView() is not { } View || _root is null)
			return;

		_request = request;
		_open = true;
		_selected = 0;
		_nav.Reset();
		// Close and _ExitTree undo this pause through the same source.
		_world.Pause(PauseSource.Archetype, GameWorld.PausedStrRef);

		PartySelectionNpc? Info = _world.PartySelectionInfo(request.Slot);
		View.Portrait.Portrait = Info?.Portrait is { Length: > 0 } P ? _gui.Texture(P) : null;
		View.SetCount(_cards.Count);
		for (int I = 0; I < _cards.Count; I++)
			Fill(View.Cards[I], _cards[I]);
		View.FitDescriptions();
		ShowSelection();

		_hints.Clear();
		_hints.Add(new Prompt(Strings.T("ui.archetype.choose"), PadButton.South, null, InputContexts.PCGUI, "RETURN"));
		View.SetPrompts(_hints);

		_root.Visible = true;
		_root.GetParent()?.MoveChild(_root, -1);
		ModalPrompts.Opened(this);

		// The console can also choose, by archetype id or the current selection.
		GuiControlNode.PlaySound(GuiOpen);
		string Name = Info?.Name is { Length: > 0 } N ? N : request.Companion.Template;
		ConsoleLog.Print($"archetype: opened for slot {request.Slot} ({request.Companion.Template}, {Name}): {string.Join(", ", _cards.Select(Describe))}");
		OpenPrompts.Opened(this, "archetype", Name, "dismiss archetype [ID]", arg =>
		{
			if (!_open)
				return "not open";
			// With no argument, the console confirms the current selection. An id is matched
			// regardless of case.
			int At = arg is { Length: > 0 } A ? IndexOf(A) : _selected;
			if (At < 0)
				return $"no archetype '{arg}' (offers {string.Join(", ", _cards.Select(c => c.Id))})";
			_selected = At;
			Choose();
			return null;
		});
	}

	private int IndexOf(string id)
	{
		for (int I = 0; I < _cards.Count; I++)
			if (_cards[I].Id.Equals(id, StringComparison.OrdinalIgnoreCase))
				return I;
		return -1;
	}

	private string Describe(ArchetypeCard card) => $"{card.Id} [{string.Join(",", card.Scores)}]{(card.Class is { } C ? $" class {C}" : "")} feats [{string.Join(",", card.StartingFeats)}]";

	private void Fill(UiArchetypeCard view, ArchetypeCard card)
	{
		GameData Data = _world.Data;
		string ClassName = card.Class switch
		{
			{ } C => AbilityText.ClassName(Data, C),
			null when card.Suggested => Strings.T("ui.archetype.suggested"),
			_ => ""
		};

		string Description = card.Description ?? Strings.T("ui.archetype.description_placeholder", card.Name.ToUpperInvariant());

		// STR DEX CON INT WIS CHA: the label, the score, the anchor bonus, and whether it is the main or the second stat.
		(string Label, string Score, string Anchor, bool Marked)[] Ability = new (string, string, string, bool)[AbilityLabels.Length];
		for (int I = 0; I < Ability.Length; I++)
		{
			// The anchor list may be shorter than six. Missing entries count as 0 and show no
			// bonus.
			int Anchor = I < card.Anchor.Count ? card.Anchor[I] : 0;
			// An anchor of 2 shows "+2", and 0 or less shows nothing. A missing SecondStat matches
			// no index.
			Ability[I] = (AbilityLabels[I], card.Scores[I].ToString(System.Globalization.CultureInfo.InvariantCulture), Anchor > 0 ? $"+{Anchor}" : "", I == (int)card.MainStat || I == (int?)card.SecondStat);
		}

		// At most KeyFeats of the starting feats, empty names left out.
		List<string> Feats = card.StartingFeats.Take(KeyFeats).Select(f => AbilityText.FeatName(Data, f)).Where(s => s.Length > 0).ToList();

		view.Show(card.Name, ClassName, Description, Ability, Strings.T("ui.archetype.key_feats"), Feats);
	}

	private void ShowSelection()
	{
		if (_view is null)
			return;
		for (int I = 0; I < _view.Cards.Count; I++)
			_view.Cards[I].Selected = I == _selected;
		if (_selected >= 0 && _selected < _cards.Count)
			ConsoleLog.Print($"archetype: selected {_selected} ({_cards[_selected].Id})");
	}

	private void Choose()
	{
		if (!_open || _request is not { } Request || _selected < 0 || _selected >= _cards.Count)
			return;

		string Id = _cards[_selected].Id;

		GuiControlNode.PlaySound(0);
		// Close runs before the world's Choose. This frees the pause and the screen first, and it
		// makes Slot read -1 so a refused slot can be queued again below. Id and Request are taken
		// beforehand because Close clears _request and _cards.
		Close();

		ArchetypeRebuild Done = _world.Archetypes.Choose(Request.Slot, Id);
		if (Done.Done)
		{
			ConsoleLog.Print($"archetype: slot {Request.Slot} ({Request.Companion.Template}) chose {Id}");
			return;
		}

		// Refused; if the slot is still pending it is offered again.
		ConsoleLog.Print($"archetype: slot {Request.Slot} ({Request.Companion.Template}) choice {Id} refused: {Done.Refusal}");
		if (_world.Archetypes.IsPending(Request.Slot))
			Enqueue(Request.Slot);
	}

	private void Close()
	{
		if (!_open)
			return;

		_open = false;
		_request = null;
		_cards = Array.Empty<ArchetypeCard>();
		if (_root is not null)
			_root.Visible = false;
		_nav.Reset();
		ModalPrompts.Closed(this);
		OpenPrompts.Closed(this);
		_world.Unpause(PauseSource.Archetype);
		GuiControlNode.PlaySound(GuiClose);
	}


	private UiArchetypeScreen? EnsureView()
	{
		if (_view is not null)
			return _view;
		if (_layer is null)
			return null;

		// The glyphs live as long as the view and are disposed in _ExitTree.
		_glyphs = new PromptGlyphs(_gui.Data, InputMode.Instance);

		// A root on the layer with the screen in it; the screen brings its own pieces (the portrait, the cards, the prompts).
		_root = new UiRoot { Name = "ArchetypePelbenia", Visible = false };
		_layer.AddChild(_root);

		UiArchetypeScreen View = new() { Name = "ArchetypeScreen" };
		_root.AddChild(View);

		// Fitted into the window with a fixed inset.
		_root.FitTo(20f, [View.Window]);

		View.Glyphs = _glyphs;
		for (int I = 0; I < View.Cards.Count; I++)
		{
			int Index = I;
			View.Cards[I].Pressed += () => CardPressed(Index);
		}
		View.Prompts.PromptPressed += _ => Choose();
		View.Prompts.PromptHovered += _ => GuiControlNode.PlaySound(1);

		return _view = View;
	}

	private void CardPressed(int index)
	{
		// The view may hold more cards than this offer fills, and presses on the unused ones are
		// ignored.
		if (!_open || index >= _cards.Count)
			return;
		// Pressing the selected card confirms it, while pressing any other card only selects it.
		if (index == _selected)
			Choose();
		else
			Select(index);
	}

	private void Select(int index)
	{
		// The selection stops at the ends and does not wrap. From 0, Left clamps back to 0 and
		// returns with no sound.
		index = Math.Clamp(index, 0, _cards.Count - 1);
		if (index == _selected)
			return;
		_selected = index;
		GuiControlNode.PlaySound(1);
		ShowSelection();
	}

	/// <summary>Left and right move the selection; every other key is left to the other handlers.</summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		if (_open && @event is InputEventKey { Pressed: true } KeyEvent)
		{
			switch (KeyEvent.Keycode)
			{
				case Key.Left:
					Select(_selected - 1);
					break;
				case Key.Right:
					Select(_selected + 1);
					break;
				default:
					// Other keys are not marked handled, so other handlers still receive them.
					return;
			}
			GetViewport().SetInputAsHandled();
		}
	}

	bool IModalPrompt.PromptOpen => _open;
	void IModalPrompt.PromptAccept() => Choose();
	/// <summary>
	/// Cancel does nothing, so the screen closes only by making a choice.
	/// </summary>
	void IModalPrompt.PromptCancel() { }

	bool IModalPadPrompt.PromptPad(InputEvent e)
	{
		if (!_open)
			return false;
		UiNavCommand Command = _nav.Feed(e);
		if (Command != UiNavCommand.None)
			Nav(Command);
		// While the screen is open, every pad event is claimed, even one that yields no command.
		return true;
	}

	private void Nav(UiNavCommand command)
	{
		switch (command)
		{
			case UiNavCommand.Up:
			case UiNavCommand.Left:
				Select(_selected - 1);
				break;
			case UiNavCommand.Down:
			case UiNavCommand.Right:
				Select(_selected + 1);
				break;
			case UiNavCommand.Accept:
				Choose();
				break;
		}
	}

	/// <summary>What the panel says now; for the tests.</summary>
	internal string DescribeView()
	{
		if (!_open || _view is not { } View)
			return $"archetype: closed (queued {string.Join(",", _queue)})";
		StringBuilder Sb = new($"archetype: slot {Slot} selected {_selected} hints {View.PromptsText}");
		for (int I = 0; I < View.Count; I++)
		{
			UiArchetypeCard Card = View.Cards[I];
			Sb.Append($"\ncard {I}: {Card.Title} tag '{Card.Tag}' selected {Card.Selected} cells {Card.CellsText} list {Card.ListText}");
		}
		return Sb.ToString();
	}

	public override void _ExitTree()
	{
		// This drops the open state and the pause without Close's sound or visibility steps,
		// because the root is freed below.
		if (_open)
		{
			_open = false;
			_world.Unpause(PauseSource.Archetype);
		}
		ModalPrompts.Closed(this);
		OpenPrompts.Closed(this);
		// The root may already have been freed along with the layer.
		if (_root is not null && GodotObject.IsInstanceValid(_root))
			_root.QueueFree();
		_root = null;
		_view = null;
		_glyphs?.Dispose();
		_glyphs = null;
	}
}
