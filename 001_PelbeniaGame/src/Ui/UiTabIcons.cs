/*
 * Gets the pause menu's tab icons as textures from the embedded "tabs" art through UiArt, cached
 * per name and size, one for each name in Order.
 */
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>The pause menu's tab marks, drawn on a sixty-four unit canvas.</summary>
public static class UiTabIcons {
	public const int Canvas = 64;

	public static readonly IReadOnlyList<string> Order = ["equip", "inventory", "character", "abilities", "party", "messages", "journal", "map", "options"];
	public const string Unread = "unread";

	public static Texture2D? Get(string name, int pixels) => UiArt.Get("tabs", name, pixels);

	public static List<Texture2D> All(int pixels) {
		var textures = new List<Texture2D>(Order.Count);
		// Keeps Order's sequence, so index i of the result is the icon for Order[i].
		foreach (var n in Order) textures.Add(Get(n, pixels)!);
		return textures;
	}
}
