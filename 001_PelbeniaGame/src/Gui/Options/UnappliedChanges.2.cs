using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;

using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The question an options surface asks when it's closed with settings still changed.
/// </summary>
internal static class UnappliedChanges
{
	/// <summary>The <see cref="ConfirmDialog.Kind"/> this question sets its window to carry.</summary>
	public const string Kind = "unapplied";

	/// <summary>The question itself.</summary>
	public static string Text => Strings.T("options.unapplied.question");

	/// <summary>What answering it yes is called: applying.</summary>
	public static string ApplyText => Strings.T("options.common.apply");

	/// <summary>What answering it no is called: forgetting what was changed, in favour of what's running.</summary>
	public static string DiscardText => Strings.T("options.unapplied.discard");

	/// <summary>
	/// Asks the question and hands <paramref name="answered"/> the answer once there is one.
	///
	/// It does nothing and returns false if there is no <paramref name="confirm"/>, or if it's already showing something.
	/// </summary>
	/// <param name="page">A text code page to make the strings on, when they shouldn't be made on the current one.</param>
	public static bool Ask(ConfirmDialog? confirm, System.Action<bool> answered, TextCodePage? page = null)
	{
		// Returns false, without calling answered, when there's no dialog or it's already open.
		if (confirm is null || confirm.IsOpen)
			return false;

		ConsoleLog.Print("options: unapplied changes, asking");
		confirm.Show(
			Once(() => Text),
			true,
			apply => { ConsoleLog.Print($"options: unapplied changes {(apply ? "applied" : "discarded")}"); answered(apply); },
			Once(() => ApplyText),
			null,
			null,
			Kind,
			null,
			Once(() => DiscardText));
		return true;

		// A prompt's own string, made on the given page when there is one.
		string Once(System.Func<string> make) =>
			page is null ? make() : Strings.ForPage(page, make);
	}
}
