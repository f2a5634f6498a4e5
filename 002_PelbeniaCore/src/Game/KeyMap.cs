using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>
/// The in-game actions and their bindings, rebuilt from <c>keymap.2da</c> and the player's settings.
/// </summary>
public sealed class KeyMap
{
	private readonly TwoDATable _table;
	private readonly Func<KeymappingSettings?> _settings;
	private readonly Func<bool> _screenshots;
	/// <summary>
	/// The language index picks the default column, language0 included; see DefaultColumn.
	/// </summary>
	private readonly int _language;
	private readonly Dictionary<int, KeyBinding> _bindings = [];
	private List<KeyAction> _actions = [];
	/// <summary>
	/// Starts empty rather than null so Named and KeysFor work before the first Build; Build
	/// replaces it.
	/// </summary>
	private ILookup<string, KeyAction> _byName = Enumerable.Empty<KeyAction>().ToLookup(a => a.Name, StringComparer.OrdinalIgnoreCase);

	private KeyMap(TwoDATable table, Func<KeymappingSettings?> settings, Func<bool> screenshots, int language, Func<int, string?>? keyNames)
	{
		_table = table;
		_settings = settings;
		_screenshots = screenshots;
		_language = language;
		KeyNames = keyNames;
	}

	/// <summary>
	/// The defaults written to the settings by the last build: event, axis and key.
	/// </summary>
	public IReadOnlyList<(int Event, char? Axis, int Key)> WrittenDefaults { get; private set; } = [];

	/// <summary>
	/// The actions read from keymap.2da, in table order.
	/// </summary>
	public IReadOnlyList<KeyAction> Actions => _actions;

	/// <summary>
	/// What each event is bound to. Events with no binding are absent.
	/// </summary>
	public IReadOnlyDictionary<int, KeyBinding> Bindings => _bindings;

	/// <summary>
	/// Gives a key id its display text, or null when the id names nothing.
	/// </summary>
	public Func<int, string?>? KeyNames { get; set; }

	/// <summary>
	/// Raised by <see cref="Reload"/> once the bindings have been rebuilt.
	/// </summary>
	public event Action? Changed;

	/// <summary>
	/// Loads the keymap, optionally writing the defaults for actions the settings have no value for.
	/// </summary>
	public static KeyMap Load(GameData data, bool writeMissingDefaults = false, int language = 0)
	{
		var keys = BindableKeys.Load(data);
		// The settings and screenshot flag are read through delegates so that Reload sees the
		// options as they are then, not as they were at load.
		var map = new KeyMap(data.Get2DA("keymap"), () => data.Options.Keymapping, () => data.Options.Game.EnableScreenShot != 0, language, id => TalkTableName(data, keys, id));
		map.Build(writeMissingDefaults);
		return map;
	}

	/// <summary>
	/// Builds a keymap from a 2da and a settings collection directly, for tools that have no game
	/// data behind them.
	/// </summary>
	public static KeyMap FromTable(TwoDATable keymap, KeymappingSettings settings, bool writeMissingDefaults = false, int language = 0, bool screenshots = false)
	{
		var map = new KeyMap(keymap, () => settings, () => screenshots, language, null);
		map.Build(writeMissingDefaults);
		return map;
	}

	/// <summary>
	/// Rebuilds the bindings from the settings.
	/// </summary>
	public void Reload()
	{
		// Reload never writes defaults, so WrittenDefaults is empty afterwards.
		Build(false);
		Changed?.Invoke();
	}

	/// <summary>
	/// The actions named <paramref name="name"/>, across every group and page. A name can be shared
	/// by several actions.
	/// </summary>
	public IEnumerable<KeyAction> Named(string name) => _byName[name];

	/// <summary>
	/// The action whose label is <paramref name="label"/>, for code that names actions by label.
	/// </summary>
	public KeyAction ByLabel(string label)
		=> _actions.FirstOrDefault(a => a.Label.Equals(label, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The key an action is bound to, or null when it is unbound.
	/// </summary>
	public int? BoundKey(KeyAction action)
	{
		if (!_bindings.TryGetValue(action.Event, out var binding))
			return null;
		// A paired binding holds the B key as Key and the A key as SecondKey, so the A half reads
		// the second slot.
		return action.Half == KeyHalf.A ? binding.SecondKey : binding.Key;
	}

	/// <summary>
	/// True when <paramref name="inputEvent"/> is bound and active in <paramref name="context"/>.
	/// </summary>
	public bool IsActive(int inputEvent, InputContexts context)
		=> _bindings.TryGetValue(inputEvent, out var binding) && (binding.Active & context) != 0;

	/// <summary>
	/// Every key bound to <paramref name="name"/> that is active in <paramref name="context"/>.
	/// </summary>
	public IEnumerable<int> KeysFor(string name, InputContexts context)
	{
		foreach (var action in _byName[name])
		{
			if (KeyIn(action, context) is int key)
				yield return key;
		}
	}

	/// <summary>
	/// Fills <paramref name="keys"/> with every key bound to <paramref name="name"/> that is active
	/// in <paramref name="context"/>, in the order <see cref="KeysFor"/> yields them.
	/// </summary>
	/// <remarks>
	/// For polling loops, where enumerating the bindings allocates every frame.
	/// </remarks>
	public void KeysFor(string name, InputContexts context, List<int> keys)
	{
		keys.Clear();

		// The lookup's groupings are indexed here without an enumerator, so polling each frame
		// does not allocate; other sequences fall back to the foreach below.
		if (_byName[name] is IList<KeyAction> list)
		{
			for (var i = 0; i < list.Count; i++)
			{
				if (KeyIn(list[i], context) is int key)
					keys.Add(key);
			}
			return;
		}

		foreach (var action in _byName[name])
		{
			if (KeyIn(action, context) is int key)
				keys.Add(key);
		}
	}

	/// <summary>
	/// Fills <paramref name="keys"/> with every key bound to <paramref name="name"/> in
	/// <paramref name="context"/>: keys of remappable actions ahead of the others, without
	/// duplicates across the actions sharing the name.
	/// </summary>
	public void BindableKeysFor(string name, InputContexts context, List<int> keys)
	{
		keys.Clear();
		// Pass 0 takes remappable actions and pass 1 the rest, so remappable keys come first; a
		// key already listed is skipped, keeping the first owner.
		for (var pass = 0; pass < 2; pass++)
		{
			foreach (var action in _byName[name])
			{
				if (action.Remappable != (pass == 0) || KeyIn(action, context) is not int key || keys.Contains(key)) continue;
				keys.Add(key);
			}
		}
	}

	/// <summary>
	/// Yields no key for a disabled action, one whose event is inactive in the context, or one
	/// bound to 0, so key 0 never reaches callers.
	/// </summary>
	private int? KeyIn(KeyAction action, InputContexts context)
		=> action.Disabled || !IsActive(action.Event, context) || BoundKey(action) is not (int key and not 0) ? null : key;

	/// <summary>
	/// True when a bound and active binding carries <paramref name="keyId"/>, as either its own key
	/// or its alternate, whatever the action is. 0 carries no binding and never matches.
	/// </summary>
	public bool UsesKey(int keyId, InputContexts context)
	{
		if (keyId == 0)
			return false;

		foreach (var binding in _bindings.Values)
		{
			if ((binding.Active & context) != 0 && (binding.Key == keyId || binding.SecondKey == keyId))
				return true;
		}

		return false;
	}

	/// <summary>
	/// True when any action named <paramref name="name"/> has <paramref name="keyId"/> active in
	/// <paramref name="context"/>. 0 carries no binding and never matches.
	/// </summary>
	public bool Matches(string name, int keyId, InputContexts context)
	{
		if (keyId == 0)
			return false;

		if (_byName[name] is IList<KeyAction> list)
		{
			for (var i = 0; i < list.Count; i++)
			{
				if (KeyIn(list[i], context) == keyId)
					return true;
			}
			return false;
		}

		return KeysFor(name, context).Contains(keyId);
	}

	/// <summary>
	/// The display text of a key id, or null when the wiring does not know the key.
	/// </summary>
	public string? KeyName(int keyId) => KeyNames?.Invoke(keyId);

	/// <summary>
	/// The display text of the first bound key of the action <paramref name="action"/>, or null
	/// when it has none.
	/// </summary>
	public string? Key(string action)
		=> Named(action).Where(a => !a.Disabled).Select(BoundKey).FirstOrDefault(k => k is > 0) is int key
			? KeyName(key)
			: null;

	/// <summary>
	/// The display text of the first bound key of a remappable <paramref name="action"/>, falling
	/// back to its first bound key when no remappable one has a key.
	/// </summary>
	public string? BindableKey(string action)
		=> Named(action).Where(a => !a.Disabled && a.Remappable).Select(BoundKey).FirstOrDefault(k => k is > 0) is int key
			? KeyName(key)
			: Key(action);

	/// <summary>
	/// Substitutes <c>&lt;Action&gt;</c> placeholders with the current bindings.
	/// </summary>
	public string SubstituteKeys(string text)
		=> Regex.Replace(text, "<([A-Za-z0-9_]+)>", m => BindableKey(m.Groups[1].Value) ?? m.Value);

	/// <summary>
	/// The display name of a bindable key out of the talk table, for <see cref="KeyNames"/>.
	/// </summary>
	public static string? TalkTableName(GameData data, BindableKeys keys, int id)
	{
		if (keys.Get(id) is not BindableKey key)
			return null;

		// A string reference of 0 or below, or an empty talk table string, falls back to the raw
		// key name.
		if (key.KeyNameStrRef > 0 && data.Tlk.GetString((uint)key.KeyNameStrRef) is { Length: > 0 } name)
			return name;

		// A "KEYBOARD_" prefix is cut off, so "KEYBOARD_F1" shows as "F1".
		return key.KeyName.StartsWith("KEYBOARD_", StringComparison.Ordinal) ? key.KeyName[9..] : key.KeyName;
	}

	private void Build(bool writeMissingDefaults)
	{
		var settings = _settings.Invoke();
		// Bindings are rebuilt from scratch, so Active flags from a previous build never survive.
		_bindings.Clear();
		_actions = ReadActions(_table, _language);
		_byName = _actions.ToLookup(a => a.Name, StringComparer.OrdinalIgnoreCase);

		var written = new List<(int Event, char? Axis, int Key)>();
		var order = new List<KeyBinding>();

		void Add(KeyBinding binding)
		{
			// TryAdd keeps the first binding of an event, so the order of the loops below is the
			// priority: hard-coded, then PrintScreen, singles, then pairs.
			if (_bindings.TryAdd(binding.Event, binding))
				order.Add(binding);
		}

		int? KeyFor(KeyAction action)
		{
			// A saved setting wins, even 0; the 2da default is only used when the settings have no
			// value.
			if (settings?.Get(action.Event, action.Axis) is int wanted)
				return wanted;

			// A negative or missing default leaves the action unbound.
			if (action.Default is not (int fallback and >= 0))
				return null;

			// A default of 0 is returned but never written, so WrittenDefaults holds only real
			// keys.
			if (writeMissingDefaults && fallback != 0 && settings is not null)
			{
				settings.Set(action.Event, action.Axis, fallback);
				written.Add((action.Event, action.Axis, fallback));
			}

			return fallback;
		}

		foreach (var (inputEvent, key, contexts) in HardCoded)
			Add(new KeyBinding(inputEvent, key, null, contexts));

		if (_screenshots())
			Add(new KeyBinding(PrintScreenEvent, 38, null, InputContexts.PC | InputContexts.PCGUI | InputContexts.FreeLook));

		// Single actions claim their event in event order; a later duplicate is ignored.
		foreach (var action in _actions.Where(a => a.Half is KeyHalf.Single && !a.Disabled).OrderBy(a => a.Event))
		{
			if (KeyFor(action) is int key)
				Add(new KeyBinding(action.Event, key, null, action.Contexts));
		}

		// A first half and its B partner share one binding: the B key first, the A key second.
		foreach (var a in _actions.Where(a => a.Half == KeyHalf.A && !a.Disabled).OrderBy(a => a.Event))
		{
			// An A half with no B row of the same event is skipped entirely.
			var partner = _actions.FirstOrDefault(b => b.Half == KeyHalf.B && b.Event == a.Event);
			if (partner is null)
				continue;

			var primary = KeyFor(a);
			var second = KeyFor(partner);
			// Both halves need a key; if either is unbound the pair gets no binding.
			if (primary is not int key1 || second is not int key2)
				continue;

			// Two halves on the same nonzero key get no binding; e.g. A=5, B=5 adds nothing, while
			// A=0, B=0 still adds one.
			if (key2 != key1 || key2 == 0)
				Add(new KeyBinding(a.Event, key2, key1, a.Contexts));
		}

		// Per context, in order: a binding becomes active there only when none of its keys below
		// NoKey was taken by an earlier binding already active in that context.
		foreach (var context in ContextOrder)
		{
			// Clash detection is per context, so the same key may be active in two bindings when
			// their contexts differ.
			var seen = new HashSet<int>();

			foreach (var binding in order)
			{
				if ((binding.Contexts & context) == 0)
					continue;

				// Keys at or above NoKey are left out here, so e.g. two bindings both on key 140
				// can both become active.
				var keys = binding.Keys.Where(k => k < NoKey).ToList();
				if (keys.Any(seen.Contains))
					continue;

				binding.Active |= context;
				seen.UnionWith(keys);
			}
		}

		WrittenDefaults = written;
	}

	/// <summary>
	/// Reads the actions out of keymap.2da, in table order. Rows need not be contiguous and may be
	/// numbered into pages.
	/// </summary>
	public static List<KeyAction> ReadActions(TwoDATable table, int language = 0)
	{
		var column = DefaultColumn(table, language);
		var actions = new List<KeyAction>();
		for (int row = 0; row < table.RowCount; row++)
		{
			var match = LabelPattern.Match(table.RowLabels[row]);
			if (!match.Success)
				continue;

			// A label's suffix "a" or "b" makes a pair half; no suffix is a single action.
			var half = match.Groups[2].Value.ToLowerInvariant() switch { "a" => KeyHalf.A, "b" => KeyHalf.B, _ => KeyHalf.Single };

			var contexts = InputContexts.None;
			// ContextColumns and ContextOrder are matched by index, so the two arrays must stay in
			// the same order.
			for (int i = 0; i < ContextColumns.Length; i++)
			{
				if ((table.GetInt(row, ContextColumns[i]) ?? 0) != 0)
					contexts |= ContextOrder[i];
			}

			// A repeat setting exists only when repeatable is nonzero and both wait and rate are
			// present.
			var repeat = (table.GetInt(row, "repeatable") ?? 0) != 0 && table.GetInt(row, "repeatwait") is int wait && table.GetInt(row, "repeatrate") is int rate
				? (Wait: wait, Rate: rate)
				: ((int Wait, int Rate)?)null;

			var scale = (table.GetInt(row, "scale") ?? 0) != 0 && table.GetFloat(row, "scalemag") is float magnitude && table.GetFloat(row, "scaleexp") is float exponent
				? (Magnitude: magnitude, Exponent: exponent)
				: ((float Magnitude, float Exponent)?)null;

			actions.Add(new KeyAction(
				Row: row,
				Label: table.RowLabels[row],
				Event: int.Parse(match.Groups[1].Value),
				Half: half,
				Name: table.GetString(row, "name") ?? "",
				ActionStrRef: table.GetInt(row, "actionstrref"),
				DescStrRef: table.GetInt(row, "descstrref"),
				Page: table.GetInt(row, "page") ?? 0,
				SortPos: table.GetInt(row, "sortpos") ?? 0,
				Remappable: (table.GetInt(row, "remappable") ?? 0) != 0,
				ForceDisplay: (table.GetInt(row, "forcedisplay") ?? 0) != 0,
				Disabled: table.GetInt(row, "disabled") == 1,
				Contexts: contexts,
				Default: table.GetInt(row, column),
				Language0: table.GetInt(row, "language0"),
				EventType: table.GetInt(row, "eventtype") ?? 0,
				Repeat: repeat,
				Scale: scale));
		}
		return actions;
	}

	/// <summary>
	/// The 2da default column for a language. <c>language0</c> is used when the language's column
	/// is missing or gives no enabled single action a key.
	/// </summary>
	public static string DefaultColumn(TwoDATable table, int language)
	{
		var column = "language" + language;
		// Language 0, or a column absent from the table, always gives language0.
		if (language != 0 && table.ColumnIndex(column) >= 0)
		{
			for (int row = 0; row < table.RowCount; row++)
			{
				var match = LabelPattern.Match(table.RowLabels[row]);
				// A column counts only when some enabled single action has a value of 0 or more in
				// it; a column of all blanks or negatives falls back.
				if (match.Success && match.Groups[2].Value.Length == 0 && table.GetInt(row, "disabled") != 1 && table.GetInt(row, column) is int lang && lang >= 0)
					return column;
			}
		}
		return "language0";
	}

	private static readonly Regex LabelPattern = new(@"^action(\d+)([ab]?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>
	/// The bindings added ahead of keymap.2da's: event, key and the contexts they may be active in.
	/// </summary>
	public static readonly (int Event, int Key, InputContexts Contexts)[] HardCoded =
	[
		(181, 6, InputContexts.PCGUI | InputContexts.Dialog | InputContexts.FreeLook),
		(182, 9, InputContexts.PCGUI | InputContexts.Dialog),
		(183, 10, InputContexts.PCGUI | InputContexts.Dialog),
		(184, 7, InputContexts.PCGUI | InputContexts.Dialog),
		(185, 8, InputContexts.PCGUI | InputContexts.Dialog),
		(187, 88, InputContexts.PCGUI | InputContexts.Dialog),
	];

	// The order contexts are resolved in, and the order of the context columns.
	private static readonly InputContexts[] ContextOrder =
	[
		InputContexts.PC,
		InputContexts.MiniGame,
		InputContexts.PCGUI,
		InputContexts.Dialog,
		InputContexts.FreeLook,
		InputContexts.Movie,
	];

	private static readonly string[] ContextColumns = ["icpc", "icminigame", "icpcgui", "icdialog", "icfreelook", "icmovie"];

	/// <summary>
	/// Key ids from this one up take no part in resolving key clashes between bindings.
	/// </summary>
	public const int NoKey = 132;

	/// <summary>
	/// The PrintScreen event, bound when screenshots are enabled.
	/// </summary>
	public const int PrintScreenEvent = 80;

	/// <summary>
	/// The minigame mouse-emulation events.
	/// </summary>
	public const int MiniGameMouseXEvent = 23;
	public const int MiniGameMouseYEvent = 24;
	public const int MiniGameMouseFireEvent = 25;
}
