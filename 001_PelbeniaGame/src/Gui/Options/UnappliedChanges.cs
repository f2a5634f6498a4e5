using System;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Godot;

namespace Pelbenia.Game.Gui.Options;

// Asks whether options changed but not applied should be applied or discarded.
internal static class UnappliedChanges
{
	public const string Kind = "unapplied";

	public static string Text => Strings.T("options.unapplied.question");

	public static string ApplyText => Strings.T("options.common.apply");

	public static string DiscardText => Strings.T("options.unapplied.discard");

	// Opens the question in `confirm`, in `page`'s text when given; false when it can't be asked.
	public static bool Ask(ConfirmDialog confirm, Action<bool> answered, TextCodePage page = null)
	{
		// Each text is made in `page`'s text when a page is given.
		string OnPage(Func<string> make) => page != null ? Strings.ForPage(page, make) : make();

		// Without a dialog, or while it is already open, nothing is asked and `answered` is never
		// called.
		if (confirm is null || confirm.IsOpen)
			return false;
		ConsoleLog.Print("options: unapplied changes, asking");
		confirm.Show(OnPage(() => Text), true, apply =>
		{
			ConsoleLog.Print("options: unapplied changes " + (apply ? "applied" : "discarded"));
			answered(apply);
		}, OnPage(() => ApplyText), null, null, Kind, null, OnPage(() => DiscardText), null,
			(Rect2?)null, null, null, false, false, true);
		return true;
	}
}
