using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Game;

/// <summary>
/// One row of the key mapping screen: an action, its current binding, and what confirming the
/// screen would write for it.
/// </summary>
public sealed class KeyMappingRow(KeyAction action, int current)
{
	public KeyAction Action { get; } = action;

	/// <summary>
	/// The binding when the screen opened.
	/// </summary>
	public int Current { get; } = current;

	/// <summary>
	/// The binding confirming the screen would write. Unchanged until a key is captured.
	/// </summary>
	public int Pending { get; internal set; } = current;

	public bool Changed { get; internal set; }

	/// <summary>
	/// The key the row is bound to: <see cref="Pending"/> once changed, else <see cref="Current"/>.
	/// </summary>
	public int Key => Changed ? Pending : Current;

	public bool Locked => Action.Locked;
}

/// <summary>
/// The pending key changes of an open key mapping screen, and what confirming it would write.
/// </summary>
/// <remarks>
/// Rows are snapshotted on construction. A captured key pends for its row and is released from
/// any other row sharing a context with it; confirming writes only the changed, non-locked rows
/// and reloads the key map.
/// </remarks>
public sealed class KeyMappingDraft
{
	private readonly KeyMap _map;
	private readonly BindableKeys _keys;
	private readonly List<KeyMappingRow> _rows = [];

	/// <summary>
	/// Snapshots the map's listed actions: paired halves by event with A ahead of B, then single
	/// actions by event.
	/// </summary>
	public KeyMappingDraft(KeyMap map, BindableKeys keys)
	{
		_map = map;
		_keys = keys;
		var listed = map.Actions.Where(a => a.Listed).ToList();

		foreach (var action in listed.Where(a => a.Half != KeyHalf.Single).OrderBy(a => a.Event).ThenBy(a => a.Half == KeyHalf.A ? 0 : 1))
			_rows.Add(new KeyMappingRow(action, map.BoundKey(action) ?? -1));
		foreach (var action in listed.Where(a => a.Half == KeyHalf.Single).OrderBy(a => a.Event))
			_rows.Add(new KeyMappingRow(action, map.BoundKey(action) ?? -1));
	}

	public IReadOnlyList<KeyMappingRow> Rows => _rows;

	public IReadOnlyList<KeyMappingRow> Page(int page)
		=> _rows.Where(r => r.Action.Page == page).OrderBy(r => r.Action.SortPos).ToList();

	/// <summary>
	/// True when any non-locked row pends a change: what confirming would write.
	/// </summary>
	public bool AnyChanged => _rows.Any(r => r.Changed && !r.Locked);

	/// <summary>
	/// Pends <paramref name="keyId"/> for <paramref name="row"/>, releasing it from every other
	/// row sharing a context with the row that holds it (which then pends as unbound). Key 31
	/// cancels the capture; a key that is not bindable is ignored.
	/// </summary>
	public CaptureResult Assign(KeyMappingRow row, int keyId)
	{
		// Key 31 cancels before the bindable check, so it can never be assigned.
		if (keyId == 31)
			return CaptureResult.Cancelled;

		if (!_keys.IsBindable(keyId))
			return CaptureResult.Ignored;

		foreach (var other in _rows)
		{
			// Compares against Key, so a row already released or reassigned in this draft is
			// matched by its pending key, not its opening one.
			if (other == row || (other.Action.Contexts & row.Action.Contexts) == 0 || other.Key != keyId)
				continue;

			// The released row pends 0, an explicit unbound, and counts as changed even if it was
			// 0 at open.
			other.Pending = 0;
			other.Changed = true;
		}

		row.Pending = keyId;
		// Capturing the opening key again clears Changed, undoing an earlier change on this row.
		row.Changed = keyId != row.Current;
		return CaptureResult.Assigned;
	}

	/// <summary>
	/// Every non-locked row pends its action's <c>language0</c> key.
	/// </summary>
	public void Default()
	{
		foreach (var row in _rows.Where(r => !r.Locked))
		{
			// An action with no language0 value defaults to 0, unbound.
			row.Pending = row.Action.Language0 ?? 0;
			row.Changed = row.Pending != row.Current;
		}
	}

	/// <summary>
	/// Writes every changed non-locked row to <paramref name="settings"/> and reloads the key map
	/// when any was written. Returns the rows written.
	/// </summary>
	public IReadOnlyList<KeyMappingRow> Commit(KeymappingSettings settings)
	{
		var written = _rows.Where(r => r.Changed && !r.Locked).ToList();
		// Nothing is written and the map is not reloaded when no row changed.
		if (written.Count > 0)
		{
			settings.Write(written.Select(r => (r.Action.Event, r.Action.Axis, r.Pending)));
			// Reload raises the map's Changed event; rows of this draft keep their old Current
			// values.
			_map.Reload();
		}

		return written;
	}
}
