/*
 * Keeps one confirm dialog in step with a pazaak session's pending prompt, tutorial box or result
 * message. Sync takes the session, works out which box it wants, closes a shown box that no longer
 * matches and opens the new one. Each box's answer callback clears the remembered box and passes
 * the choice to the matching session method. The _closing flag lets this class dismiss its own
 * dialog without that forced answer reaching the session. Anchored places tutorial panels beside
 * the on-screen control they point at.
 */
using System;
using Pelbenia.Core.World.Pazaak;

namespace Pelbenia.Game.Gui.Pazaak;

public sealed class PazaakBoxes
{
	private readonly ConfirmDialog _confirm;
	private readonly GuiResources _gui;

	public const string TutorialKind = "pazaak-tutorial";
	public const string ResultKind = "pazaak-result";

	public PazaakBoxes(ConfirmDialog confirm, GuiResources gui)
	{
		_confirm = confirm;
		_gui = gui;
	}

	public Func<PazaakTutorialAnchor, Pelbenia.Core.Formats.Gui.GuiRect?>? AnchorRect { get; set; }

	public Func<Godot.Rect2?>? Frame { get; set; }

	public bool Plain { get; set; }

	/// <summary>
	/// Plain mode drops the frame even when a Frame callback is set.
	/// </summary>
	private Godot.Rect2? FrameNow => Plain ? null : Frame?.Invoke();

	private PazaakSession? _session;
	/// <summary>
	/// Identifies the box now on screen; the page is included so a tutorial moving to another page
	/// compares unequal and is reopened.
	/// </summary>
	private (PazaakPrompt prompt, PazaakTutorialBox? tutorial, int page, int resultStrRef)? _shown;
	/// <summary>
	/// Set only inside CloseShown, so the answer callbacks ignore the dismissal it forces.
	/// </summary>
	private bool _closing;

	public void Sync(PazaakSession session)
	{
		_session = session;
		// Priority is ended game (nothing), then prompt, then tutorial box, then result message; a
		// negative ResultStrRef means there is no result to show.
		var wanted = session.Stage == PazaakStage.Ended
			? null
			: session.Prompt != PazaakPrompt.None
				? ((PazaakPrompt, PazaakTutorialBox?, int, int)?)(session.Prompt, null, 0, -1)
				: session.TutorialBox is { } box
					? (PazaakPrompt.None, box, box.Page, -1)
					: session.ResultStrRef < 0 ? null : (PazaakPrompt.None, null, 0, session.ResultStrRef);
		// An unchanged box is left alone only while the dialog is still open, so a box closed
		// elsewhere is shown again on the next Sync.
		if (wanted == _shown && (_shown == null || _confirm.IsOpen)) return;
		CloseShown();
		_shown = wanted;
		if (wanted is not (var prompt, var tutorial, _, var resultStrRef)) return;
		if (tutorial != null) ShowTutorial(session, tutorial);
		else if (resultStrRef >= 0) ShowResult(session, resultStrRef);
		else ShowPrompt(session, prompt);
	}

	private void ShowResult(PazaakSession session, int strRef)
	{
		_confirm.Show(_gui.String(strRef), false, ok =>
		{
			if (_closing) return;
			_shown = null;
			session.CloseResultBox();
		}, kind: ResultKind, frame: FrameNow);
	}

	public void Close()
	{
		CloseShown();
		_shown = null;
		_session = null;
	}

	private void CloseShown()
	{
		// Answering true closes the dialog through its normal path; with _closing set, the
		// callback returns before touching the session or _shown.
		if (_shown == null || !_confirm.IsOpen) return;
		_closing = true;
		_confirm.Answer(true);
		_closing = false;
	}

	private void ShowPrompt(PazaakSession session, PazaakPrompt prompt)
	{
		// The prompt's numeric value also serves as its string reference below.
		bool normal = prompt != PazaakPrompt.NeedTenCards;
		GuiControlNode.PlaySound(normal ? 15 : 2);
		_confirm.Show(_gui.String((int)prompt), normal, ok =>
		{
			if (_closing) return;
			_shown = null;
			session.AnswerPrompt(ok);
		}, frame: FrameNow);
	}

	private void ShowTutorial(PazaakSession session, PazaakTutorialBox box)
	{
		// Confirm boxes pair their own yes text with Cancel, SetOver offers End Tutorial, and
		// other kinds offer Back only when ShowsBack, otherwise a single button.
		string second = _gui.String(box.Kind == PazaakTutorialKind.Confirm
			? box.YesStrRef
			: PazaakTutorialBox.ContinueStrRef);
		string? no = box.Kind switch
		{
			PazaakTutorialKind.Confirm => _gui.String(PazaakTutorialBox.CancelStrRef),
			PazaakTutorialKind.SetOver => _gui.String(PazaakTutorialBox.EndTutorialStrRef),
			_ => box.ShowsBack ? _gui.String(PazaakTutorialBox.BackStrRef) : null,
		};
		// Custom placement applies only outside Plain mode, for a non-centre anchor whose control
		// rect can be found; otherwise card stays null.
		var card = !Plain && box.Anchor != PazaakTutorialAnchor.Centre && AnchorRect?.Invoke(box.Anchor) is { } rect
			? new Func<Pelbenia.Core.Formats.Gui.GuiRect, Pelbenia.Core.Formats.Gui.GuiRect>(panel => Anchored(panel, box.Anchor, rect))
			: null;
		_confirm.Show(_gui.String(box.StrRef), no != null, yes =>
		{
			if (_closing) return;
			_shown = null;
			if (yes) session.TutorialContinue();
			else if (box.Kind == PazaakTutorialKind.Confirm) session.TutorialCancel();
			else if (box.Kind == PazaakTutorialKind.SetOver) session.TutorialEnd();
			else session.TutorialBack();
		}, second, null, null, TutorialKind, () => box.Kind != PazaakTutorialKind.Confirm && no != null, no,
			card, FrameNow, null, null, false, true);
	}

	/// <summary>
	/// For EndTurn or Centre the panel sits right of the control, vertically centred: control Left
	/// 100, Width 50, Top 200, Height 40 with panel Height 100 give Left 150, Top 170. Board and
	/// hand anchors put it directly above, aligned to the control's left edge; any other anchor
	/// keeps the panel unchanged.
	/// </summary>
	public static Pelbenia.Core.Formats.Gui.GuiRect Anchored(Pelbenia.Core.Formats.Gui.GuiRect panel, PazaakTutorialAnchor anchor,
		Pelbenia.Core.Formats.Gui.GuiRect control)
		=> anchor switch
		{
			PazaakTutorialAnchor.EndTurn or PazaakTutorialAnchor.Centre => panel with
			{
				Left = control.Left + control.Width,
				Top = control.Top + control.Height / 2 - panel.Height / 2,
			},
			PazaakTutorialAnchor.PlayerBoard0 or PazaakTutorialAnchor.Hand0 => panel with
			{
				Left = control.Left,
				Top = control.Top - panel.Height,
			},
			_ => panel,
		};
}
