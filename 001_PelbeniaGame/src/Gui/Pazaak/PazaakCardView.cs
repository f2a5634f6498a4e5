/*
 * Wraps a card button and its optional text and count labels so pazaak screens can show, clear,
 * enable and tint a card in one place. The constructor sets the button's hover border, silent
 * click and drag behaviour once; later calls only change art, text, enabled state and colour.
 */
using Pelbenia.Core.World.Pazaak;
using Godot;

namespace Pelbenia.Game.Gui.Pazaak;

public sealed class PazaakCardView
{
	public static readonly Color Grey = new(0.667f, 0.667f, 0.667f, 1f);

	private readonly string _layoutText;

	public PazaakCardView(GuiControlNode button, GuiControlNode? label, GuiControlNode? count = null, bool draggable = false)
	{
		Button = button;
		Label = label;
		Count = count;
		button.HilightOverBorder = true;
		button.ClickSilent = true;
		button.Draggable = draggable;
		if (label != null) button.DragCompanions.Add(label);
		// The label's text at construction is kept as the layout default, before any Show
		// overwrites it.
		_layoutText = label?.Text ?? "";
	}

	public GuiControlNode Button { get; }

	public GuiControlNode? Label { get; }

	public GuiControlNode? Count { get; }

	public string LayoutArt => Button.Definition.Border?.Fill ?? "";

	public string LayoutText => _layoutText;

	public void Show(string art, string text)
	{
		// Assigns the fill only when it differs from the current one.
		if (Button.FillOverride != art) Button.FillOverride = art;
		if (Label != null) Label.Text = text;
	}

	/// <summary>
	/// A card with no texture gets an empty fill.
	/// </summary>
	public void Show(PazaakCard card) => Show(PazaakCards.Texture(card) ?? "", PazaakCards.Text(card));

	public void Clear() => Show("", "");

	public void ShowCount(string text)
	{
		if (Count != null) Count.Text = text;
	}

	public bool Enabled
	{
		get => !Button.Disabled;
		set => Button.Disabled = !value;
	}

	public void Tint(Color? colour)
	{
		Button.FrameTint = colour;
		if (Label != null) Label.TextColor = colour;
		if (Count != null) Count.TextColor = colour;
	}
}
