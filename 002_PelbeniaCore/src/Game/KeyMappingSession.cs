using System;
using System.Collections.Generic;

namespace Pelbenia.Core.Game;

/// <summary>
/// The state of an open key mapping screen: its pages, the selected row, a pending capture, and
/// the draft that confirming writes through a <see cref="KeymappingSettings"/>.
/// </summary>
public sealed class KeyMappingSession
{
	public const int PageCount = 3;

	public KeyMappingSession(KeyMap map, BindableKeys keys)
	{
		Draft = new KeyMappingDraft(map, keys);
		ShowPage(0);
	}

	public KeyMappingDraft Draft { get; }

	public int Page { get; private set; }

	/// <summary>
	/// Rows of the page, in list order.
	/// </summary>
	public IReadOnlyList<KeyMappingRow> PageRows { get; private set; } = [];

	/// <summary>
	/// The row awaiting a key press, or null outside one.
	/// </summary>
	public KeyMappingRow? Capturing { get; private set; }

	/// <summary>
	/// True while a row awaits a key press.
	/// </summary>
	public bool IsCapturing => Capturing is not null;

	/// <summary>
	/// The selected row of the page, or -1 when none is.
	/// </summary>
	public int Selected { get; private set; } = -1;

	/// <summary>
	/// Shows a page: ends any capture, rebuilds its rows and clears the selection.
	/// </summary>
	public void ShowPage(int page)
	{
		Capturing = null;
		// Out-of-range pages are clamped, so ShowPage(5) shows page 2.
		Page = Math.Clamp(page, 0, PageCount - 1);
		PageRows = Draft.Page(Page);
		Selected = -1;
	}

	public bool Select(int index)
	{
		// -1 is accepted and clears the selection.
		if (index < -1 || index >= PageRows.Count)
			return false;

		Selected = index;
		return true;
	}

	/// <summary>
	/// Begins waiting for a key on the row at <paramref name="index"/>; a locked row refuses.
	/// </summary>
	public bool StartCapture(int index)
	{
		if (index < 0 || index >= PageRows.Count || PageRows[index].Locked)
			return false;

		Capturing = PageRows[index];
		Selected = index;
		return true;
	}

	public void EndCapture() => Capturing = null;

	/// <summary>
	/// Presses <paramref name="keyId"/> for the row awaiting capture; Assigned and Cancelled end it.
	/// </summary>
	public CaptureResult Press(int keyId)
	{
		if (Capturing is not { } row)
			return CaptureResult.Ignored;

		var result = Draft.Assign(row, keyId);
		// An ignored key keeps the capture open so the player can press another key.
		if (result != CaptureResult.Ignored)
			Capturing = null;
		return result;
	}

	public void Default()
	{
		Capturing = null;
		Draft.Default();
	}

	/// <summary>
	/// Ends any capture and writes the draft's changed rows through the given settings.
	/// </summary>
	public IReadOnlyList<KeyMappingRow> Commit(KeymappingSettings settings)
	{
		Capturing = null;
		return Draft.Commit(settings);
	}
}
