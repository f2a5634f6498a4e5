/*
 * Keeps a table as column names, row labels and one flat row-major cell array, plus a
 * case-insensitive name-to-column map built in the constructor. Read checks the 8-byte signature
 * and hands off to the binary or text parser; both end in the constructor. Write and WriteBinary
 * turn a table back into bytes. Every getter goes through Cell's bounds check and falls back to
 * DefaultValue only for positions outside the table. Numbers are parsed by small C-style scanners
 * whose integer rules differ between binary and text tables and, for text, by GameKind. The With
 * methods leave this instance unchanged and return a new table built on fresh cell arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.TwoDA;

/// <summary>
/// In-memory 2DA table, read from and written to the text ("2DA V2.0") and
/// binary ("2DA V2.b") forms. An empty cell reads as null; in text tables
/// "****" also marks an empty cell, while binary tables keep it as written.
/// </summary>
public sealed class TwoDATable
{
	/// <summary>
	/// Header order matters: a column's position here is its offset within every row of _cells.
	/// </summary>
	private readonly string[] _columns;

	private readonly string[] _rowLabels;

	/// <summary>
	/// Row-major: cell (row, column) sits at row * column count + column, so in a 3-column table
	/// row 2 occupies indices 6 to 8; "" marks an empty cell.
	/// </summary>
	private readonly string[] _cells;

	/// <summary>
	/// Ignores case, so "Label" and "LABEL" resolve to the same column.
	/// </summary>
	private readonly Dictionary<string, int> _columnIndex;

	public TwoDATable(IEnumerable<string> columns, IEnumerable<string> rowLabels, string[] cells, string defaultValue = null, bool isBinary = false, GameKind game = GameKind.K1)
	{
		IsBinary = isBinary;
		this.Game = game;
		// An empty default is stored as null, so it counts as no default at all in the getters and
		// in Write.
		DefaultValue = (string.IsNullOrEmpty(defaultValue) ? null : defaultValue);
		_columns = columns.ToArray();
		_rowLabels = rowLabels.ToArray();
		if (cells.Length != _columns.Length * _rowLabels.Length)
		{
			throw new ArgumentException("Cell count does not match rows x columns.", "cells");
		}
		_cells = cells;
		_columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < _columns.Length; i++)
		{
			// With duplicate names the first one wins; later duplicates still own cells but can
			// only be reached by index.
			_columnIndex.TryAdd(_columns[i], i);
		}
	}

	public IReadOnlyList<string> Columns => _columns;

	public IReadOnlyList<string> RowLabels => _rowLabels;

	public int RowCount => _rowLabels.Length;

	public string DefaultValue { get; }

	public int FindRow(string label)
	{
		// Returns -1 when no label matches, or the first match ignoring case.
		return Array.FindIndex(_rowLabels, (string l) => l.Equals(label, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The first row whose cell in the column equals the value, ignoring case; null when none does.</summary>
	public int? Find(string column, string value)
	{
		int index = ColumnIndex(column);
		// The index >= 0 test stops the scan at once for an unknown column; comparing through
		// GetString means Find(column, null) matches empty cells.
		for (int row = 0; index >= 0 && row < RowCount; row++)
		{
			if (string.Equals(GetString(row, index), value, StringComparison.OrdinalIgnoreCase))
			{
				return row;
			}
		}
		return null;
	}

	public int ColumnIndex(string column)
	{
		// An unknown name yields -1, which Cell treats as out of range, so named getters then
		// return the default.
		if (!_columnIndex.TryGetValue(column, out var value))
		{
			return -1;
		}
		return value;
	}

	public bool IsBinary { get; }

	public GameKind Game { get; }

	private string Cell(int row, int column)
	{
		// The unsigned casts turn negative indices into huge values, so one comparison per axis
		// rejects both ends.
		if ((uint)row < (uint)RowCount && (uint)column < (uint)_columns.Length)
		{
			return _cells[row * _columns.Length + column];
		}
		return null;
	}

	public string GetString(int row, int column)
	{
		string cell = Cell(row, column);
		// Only positions outside the table get DefaultValue; an empty cell inside it stays null.
		if (cell == null)
		{
			return DefaultValue;
		}
		if (cell.Length != 0)
		{
			// The text reader already stores "****" as "", so this catches "****" put in later
			// through WithRow or WithCells.
			if (!IsBinary && cell == "****")
			{
				return null;
			}
			return cell;
		}
		return null;
	}

	public string GetString(int row, string column)
	{
		return GetString(row, ColumnIndex(column));
	}

	public int? GetInt(int row, string column)
	{
		return GetInt(row, ColumnIndex(column));
	}

	public int? GetInt(int row, int column)
	{
		// Mirrors GetString: outside positions parse DefaultValue with Atol and the table's game,
		// empty cells give null.
		string cell = Cell(row, column);
		if (cell == null)
		{
			if (DefaultValue != null)
			{
				return Atol(DefaultValue, Game);
			}
			return null;
		}
		if (cell.Length == 0)
		{
			return null;
		}
		// Binary cells go through ScanInt, which honours hex and octal prefixes. Text cells honour
		// only an unsigned, unspaced "0x" prefix and are otherwise decimal. So "010" reads 8 from
		// a binary table but 10 from a text one, and " 0x1F" in text reads 0.
		if (IsBinary)
		{
			return ScanInt(cell);
		}
		if (cell.Length >= 3 && cell[0] == '0' && (cell[1] == 'X' || cell[1] == 'x'))
		{
			// The 32-bit result is reinterpreted, so "0xFFFFFFFF" gives -1 and "0xZZ" gives 0.
			return (int)Digits(cell, 2, 16, out _);
		}
		return Atol(cell, Game);
	}

	public float? GetFloat(int row, string column)
	{
		return GetFloat(row, ColumnIndex(column));
	}

	public float? GetFloat(int row, int column)
	{
		// Text that starts with no digits parses to 0, not null; null comes only from empty cells
		// or a missing default.
		string cell = Cell(row, column);
		if (cell == null)
		{
			if (DefaultValue != null)
			{
				return ParseFloat(DefaultValue);
			}
			return null;
		}
		if (cell.Length != 0)
		{
			return ParseFloat(cell);
		}
		return null;
	}

	private static bool IsCSpace(char c)
	{
		// Space plus chars 9 to 13; subtracting in unsigned form makes chars below 9 wrap to large
		// values and fail.
		return c == ' ' || (uint)(c - 9) <= 4u;
	}

	private static int SkipSpaceAndSign(string s, out bool negative)
	{
		int i = 0;
		while (i < s.Length && IsCSpace(s[i]))
		{
			i++;
		}
		// Only one sign character is consumed, and only '-' sets negative.
		negative = i < s.Length && s[i] == '-';
		if (i < s.Length && (s[i] == '+' || s[i] == '-'))
		{
			i++;
		}
		return i;
	}

	private static int DigitValue(char c)
	{
		if (c >= '0' && c <= '9')
		{
			return c - 48;
		}
		if (c >= 'a' && c <= 'z')
		{
			return c - 97 + 10;
		}
		if (c >= 'A' && c <= 'Z')
		{
			return c - 65 + 10;
		}
		// 99 exceeds every radix used here, so any other char ends the digit run.
		return 99;
	}

	/// <summary>
	/// Reads digits of the given radix into a 32-bit accumulator, and also
	/// through an exact 64-bit accumulator clamped at 2^40 so the caller can
	/// tell an overflowed value from a small one.
	/// </summary>
	private static uint Digits(string s, int start, int radix, out ulong exact)
	{
		// narrow wraps modulo 2^32 in unchecked arithmetic.
		uint narrow = 0u;
		exact = 0uL;
		for (int i = start; i < s.Length; i++)
		{
			int digit = DigitValue(s[i]);
			if (digit >= radix)
			{
				break;
			}
			narrow = narrow * (uint)radix + (uint)digit;
			// Capping exact at 2^40 keeps exact * 16 far below the ulong limit while still telling
			// values past the int range apart; "3000000000" leaves exact at 3000000000.
			exact = Math.Min(exact * (ulong)radix + (ulong)digit, 1099511627776uL);
		}
		return narrow;
	}

	internal static int ScanInt(string s)
	{
		int i = SkipSpaceAndSign(s, out var negative);
		uint magnitude;
		// Base follows the prefix: "0x" means hex, a leading 0 means octal, otherwise decimal, so
		// "017" gives 15 and "-0x10" gives -16. There is no overflow clamp, so "4294967297" wraps
		// to 1.
		if (i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'X' || s[i + 1] == 'x'))
		{
			magnitude = Digits(s, i + 2, 16, out var _);
		}
		else if (i < s.Length && s[i] == '0')
		{
			magnitude = Digits(s, i, 8, out var _);
		}
		else
		{
			magnitude = Digits(s, i, 10, out var _);
		}
		if (!negative)
		{
			return (int)magnitude;
		}
		return 0 - (int)magnitude;
	}

	internal static int Atol(string s, GameKind game)
	{
		int i = SkipSpaceAndSign(s, out var negative);
		uint magnitude = Digits(s, i, 10, out var exact);
		// Only TSL saturates; other games wrap. "3000000000" gives int.MaxValue under TSL and
		// -1294967296 under K1. "-2147483648" is not above the negative limit and falls through to
		// int.MinValue.
		if (game == GameKind.TSL)
		{
			if (!negative && exact > 2147483647uL)
			{
				return int.MaxValue;
			}
			if (negative && exact > 2147483648uL)
			{
				return int.MinValue;
			}
		}
		if (!negative)
		{
			return (int)magnitude;
		}
		return 0 - (int)magnitude;
	}

	internal static float ParseFloat(string s)
	{
		// Scans a C-style prefix: spaces, sign, digits, an optional fraction, then an optional D
		// or E exponent; anything after that is ignored. So "1.5D2xyz" gives 150, "-.5" gives
		// -0.5, and "." or "2e" give 0 and 2.
		int start = SkipSpaceAndSign(s, out var negative);
		int numberStart = start;
		int digitCount = 0;
		while (start < s.Length && char.IsAsciiDigit(s[start]))
		{
			start++;
			digitCount++;
		}
		if (start < s.Length && s[start] == '.')
		{
			start++;
			while (start < s.Length && char.IsAsciiDigit(s[start]))
			{
				start++;
				digitCount++;
			}
		}
		if (digitCount == 0)
		{
			return 0f;
		}
		// The sign is left out here and applied at the end, so Parse needs no leading-sign style.
		string text = s[numberStart..start];
		if (start < s.Length && (s[start] == 'D' || s[start] == 'E' || s[start] == 'd' || s[start] == 'e'))
		{
			int exponentEnd = start + 1;
			if (exponentEnd < s.Length && (s[exponentEnd] == '+' || s[exponentEnd] == '-'))
			{
				exponentEnd++;
			}
			int exponentStart = exponentEnd;
			while (exponentEnd < s.Length && char.IsAsciiDigit(s[exponentEnd]))
			{
				exponentEnd++;
			}
			if (exponentEnd > exponentStart)
			{
				// A D exponent is rewritten as e, and an exponent with no digits is dropped, so
				// Parse sees only forms it accepts.
				text = text + "e" + s[(start + 1)..exponentEnd];
			}
		}
		double magnitude = double.Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
		return (float)(negative ? (0.0 - magnitude) : magnitude);
	}

	public TwoDATable WithRow(IReadOnlyDictionary<string, string> cells, string label = null)
	{
		// Columns missing from the dictionary get "" (empty); keys that name no column are
		// ignored, and key matching uses the dictionary's own comparer.
		string[] newRow = new string[_columns.Length];
		for (int i = 0; i < newRow.Length; i++)
		{
			newRow[i] = cells.GetValueOrDefault(_columns[i], "");
		}
		string[] columns = _columns;
		string[] copy = new string[1 + _rowLabels.Length];
		new ReadOnlySpan<string>(_rowLabels).CopyTo(new Span<string>(copy).Slice(0, _rowLabels.Length));
		// The default label is the old row count, so a row appended to two rows is labelled "2".
		copy[_rowLabels.Length] = label ?? RowCount.ToString(CultureInfo.InvariantCulture);
		string[] rowLabels = copy;
		copy = new string[_cells.Length + newRow.Length];
		new ReadOnlySpan<string>(_cells).CopyTo(new Span<string>(copy).Slice(0, _cells.Length));
		new ReadOnlySpan<string>(newRow).CopyTo(new Span<string>(copy).Slice(_cells.Length, newRow.Length));
		string[] newCells = copy;
		return new TwoDATable(columns, rowLabels, newCells, DefaultValue, IsBinary, Game);
	}

	public TwoDATable WithColumns(IReadOnlyList<string> columns)
	{
		// New names are checked against existing columns ignoring case, matching ColumnIndex.
		string existing = columns.FirstOrDefault((string c) => ColumnIndex(c) >= 0);
		if (existing != null)
		{
			throw new ArgumentException("Column " + existing + " exists already.", "columns");
		}
		int width = _columns.Length + columns.Count;
		string[] newCells = new string[width * RowCount];
		for (int i = 0; i < RowCount; i++)
		{
			// Each old row is copied into the wider stride, and the new columns are filled with
			// "", so they read as empty rather than as the default.
			Array.Copy(_cells, i * _columns.Length, newCells, i * width, _columns.Length);
			Array.Fill(newCells, "", i * width + _columns.Length, columns.Count);
		}
		string[] allColumns = _columns.Concat(columns).ToArray();
		return new TwoDATable(allColumns, _rowLabels, newCells, DefaultValue, IsBinary, Game);
	}

	public TwoDATable WithCells(int row, IReadOnlyDictionary<string, string> cells)
	{
		if ((uint)row >= (uint)RowCount)
		{
			throw new ArgumentOutOfRangeException("row");
		}
		// Edits go to a clone, so an unknown column that throws partway leaves this table
		// untouched.
		string[] newCells = (string[])_cells.Clone();
		foreach (var (column, value) in cells)
		{
			int index = ColumnIndex(column);
			if (index < 0)
			{
				throw new ArgumentException("No column " + column + ".", "cells");
			}
			newCells[row * _columns.Length + index] = value;
		}
		return new TwoDATable(_columns, _rowLabels, newCells, DefaultValue, IsBinary, Game);
	}

	public byte[] Write()
	{
		// Emits the "2DA V2.0" text form that ReadText parses; cells are written raw, not through
		// GetString.
		StringBuilder stringBuilder = new StringBuilder("2DA V2.0\n");
		if (DefaultValue != null)
		{
			stringBuilder.Append("DEFAULT: ").Append(Quoted(DefaultValue))
				.Append('\n');
		}
		// The blank line before the column names is skipped by ReadText's header search.
		stringBuilder.Append('\n').AppendJoin(' ', _columns.Select(Quoted)).Append('\n');
		for (int i = 0; i < RowCount; i++)
		{
			stringBuilder.Append(Quoted(_rowLabels[i]));
			for (int j = 0; j < _columns.Length; j++)
			{
				stringBuilder.Append(' ').Append(Quoted(_cells[i * _columns.Length + j]));
			}
			stringBuilder.Append('\n');
		}
		// Always encoded with KotorEncoding.Default, whatever code page the table was read with.
		return KotorEncoding.Default.GetBytes(stringBuilder.ToString());
	}

	/// <summary>
	/// Writes the "2DA V2.b" binary form: 9-character magic, tab-terminated
	/// column headers closed by a null byte, a 32-bit row count, a
	/// tab-terminated label per row, then one 16-bit offset per cell into a
	/// string block of unique null-terminated values in first-use order.
	/// </summary>
	public byte[] WriteBinary()
	{
		Encoding stringEncoding = KotorEncoding.Default;
		using MemoryStream memoryStream = new MemoryStream();
		using BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
		// Nine bytes including the newline, matching the position at which ReadBinaryChecked
		// starts.
		binaryWriter.Write(Encoding.ASCII.GetBytes("2DA V2.b\n"));
		foreach (string column in _columns)
		{
			binaryWriter.Write(stringEncoding.GetBytes(column));
			binaryWriter.Write((byte)9);
		}
		// This zero byte ends the header block that the reader collects with ReadUntil(…, 0).
		binaryWriter.Write((byte)0);
		binaryWriter.Write((uint)RowCount);
		foreach (string label in _rowLabels)
		{
			binaryWriter.Write(stringEncoding.GetBytes(label));
			binaryWriter.Write((byte)9);
		}
		// Equal cells (exact, ordinal) share one stored string: cells "a", "b", "a" get offsets 0,
		// 2, 0 over the block "a\0b\0".
		Dictionary<string, int> offsets = new Dictionary<string, int>(StringComparer.Ordinal);
		using MemoryStream strings = new MemoryStream();
		ushort[] cellOffsets = new ushort[_cells.Length];
		for (int j = 0; j < _cells.Length; j++)
		{
			if (!offsets.TryGetValue(_cells[j], out var offset))
			{
				offset = (int)strings.Length;
				// Each string's start must fit a 16-bit offset; the later length check keeps the
				// size field written at the end within 16 bits.
				if (offset > 65535)
				{
					throw new InvalidDataException("2DA cell data is larger than a V2.b table's 16-bit offsets reach.");
				}
				offsets[_cells[j]] = offset;
				strings.Write(stringEncoding.GetBytes(_cells[j]));
				strings.WriteByte(0);
			}
			cellOffsets[j] = (ushort)offset;
		}
		if (strings.Length > 65535)
		{
			throw new InvalidDataException("2DA cell data is larger than a V2.b table's 16-bit size field holds.");
		}
		foreach (ushort cellOffset in cellOffsets)
		{
			binaryWriter.Write(cellOffset);
		}
		binaryWriter.Write((ushort)strings.Length);
		binaryWriter.Write(strings.ToArray());
		binaryWriter.Flush();
		return memoryStream.ToArray();
	}

	/// <summary>
	/// Raw values: empty cells appear as "", and binary "****" stays as written.
	/// </summary>
	public IReadOnlyList<string> Cells => _cells;

	private static string Quoted(string cell)
	{
		if (cell.Length == 0)
		{
			return "****";
		}
		if (cell.Any(char.IsWhiteSpace))
		{
			return "\"" + cell + "\"";
		}
		return cell;
	}

	public static TwoDATable Read(byte[] data, GameKind game = GameKind.K1, TextCodePage page = null)
	{
		if (data.Length < 8)
		{
			throw new InvalidDataException("2DA data is too short.");
		}
		// Only the first 8 bytes are compared; the binary form's ninth byte is skipped, not
		// checked.
		return Encoding.ASCII.GetString(data, 0, 8) switch
		{
			"2DA V2.b" => ReadBinary(data, game, page?.Encoding ?? KotorEncoding.Default), 
			"2DA V2.0" => ReadText(data, game, page?.Encoding ?? KotorEncoding.Default), 
			var text => throw new InvalidDataException("Unknown 2DA signature '" + text + "'."), 
		};
	}

	private static TwoDATable ReadBinary(byte[] data, GameKind game, Encoding encoding)
	{
		// Turns a BinaryReader running out of data into InvalidDataException, the same type the
		// other parse errors use.
		try
		{
			return ReadBinaryChecked(data, game, encoding);
		}
		catch (EndOfStreamException)
		{
			throw new InvalidDataException("2DA V2.b data ends early.");
		}
	}

	private static TwoDATable ReadBinaryChecked(byte[] data, GameKind game, Encoding encoding)
	{
		using BinaryReader binaryReader = new BinaryReader(new MemoryStream(data), KotorEncoding.Default);
		binaryReader.BaseStream.Position = 9L;
		string header = ReadUntil(binaryReader, 0);
		// A non-empty header needs at least one tab, so even a single column must be written as
		// "name\t"; an empty header gives zero columns.
		if (header.Length > 0 && !header.Contains('\t'))
		{
			throw new InvalidDataException("2DA V2.b column headers are not tab-separated.");
		}
		// RemoveEmptyEntries drops the empty piece after the final tab.
		string[] columns = header.Split('\t', StringSplitOptions.RemoveEmptyEntries);
		uint rowCount = binaryReader.ReadUInt32();
		// Each row label needs at least its tab byte, so a larger count cannot fit and is rejected
		// before the arrays are allocated.
		if (rowCount > data.Length)
		{
			throw new InvalidDataException($"2DA V2.b row count {rowCount} is larger than the file.");
		}
		string[] rowLabels = new string[rowCount];
		for (int i = 0; i < rowCount; i++)
		{
			rowLabels[i] = ReadUntil(binaryReader, 9);
		}
		int cellCount = checked((int)rowCount) * columns.Length;
		ushort[] offsets = new ushort[cellCount];
		for (int j = 0; j < cellCount; j++)
		{
			offsets[j] = binaryReader.ReadUInt16();
		}
		binaryReader.ReadUInt16();
		// Cell offsets count from this position, the start of the string block.
		int position = (int)binaryReader.BaseStream.Position;
		string[] cells = new string[cellCount];
		// Caches per offset, so a shared string is decoded once and its cells share one instance.
		Dictionary<ushort, string> decoded = new Dictionary<ushort, string>();
		for (int k = 0; k < cellCount; k++)
		{
			if (!decoded.TryGetValue(offsets[k], out var cell))
			{
				int start = position + offsets[k];
				if (start >= data.Length)
				{
					throw new InvalidDataException("2DA cell offset beyond the end of the data.");
				}
				int end = Array.IndexOf(data, (byte)0, start);
				if (end < 0)
				{
					throw new InvalidDataException("Unterminated 2DA cell string.");
				}
				cell = encoding.GetString(data, start, end - start);
				decoded[offsets[k]] = cell;
			}
			cells[k] = cell;
		}
		// Binary tables carry no default, so out-of-range reads give null.
		return new TwoDATable(columns, rowLabels, cells, null, isBinary: true, game);
	}

	private static TwoDATable ReadText(byte[] data, GameKind game, Encoding encoding)
	{
		List<string> lines = encoding.GetString(data).Split(new char[2] { '\r', '\n' }).ToList();
		string defaultValue = null;
		int index;
		// Consumes blank and DEFAULT lines; the first other non-blank line is the column header.
		// "DEFAULT: x", "DEFAULT :x", "DEFAULT : x" and "DEFAULT x" are all accepted, and a later
		// DEFAULT line replaces an earlier one.
		for (index = 1; index < lines.Count; index++)
		{
			List<string> tokens = Tokenize(lines[index]);
			if (tokens.Count <= 0)
			{
				continue;
			}
			if (tokens[0].Equals("DEFAULT:", StringComparison.OrdinalIgnoreCase))
			{
				defaultValue = tokens.ElementAtOrDefault(1);
			}
			else
			{
				if (!tokens[0].Equals("DEFAULT", StringComparison.OrdinalIgnoreCase))
				{
					break;
				}
				string next = tokens.ElementAtOrDefault(1);
				if (next != null && next.StartsWith(':'))
				{
					defaultValue = ((next.Length == 1) ? tokens.ElementAtOrDefault(2) : next[1..]);
				}
				else
				{
					defaultValue = tokens.ElementAtOrDefault(1);
				}
			}
		}
		if (index >= lines.Count)
		{
			throw new InvalidDataException("2DA text file has no column header line.");
		}
		List<string> columns = Tokenize(lines[index++]);
		List<string> rowLabels = new List<string>();
		List<string> cells = new List<string>();
		for (; index < lines.Count; index++)
		{
			List<string> tokens = Tokenize(lines[index]);
			if (tokens.Count == 0)
			{
				continue;
			}
			// The first token is the label and the rest fill the columns in order. Extra tokens
			// are dropped, and missing ones take the default or "". With columns a, b, c and
			// DEFAULT 7, the line "0 x" gives cells "x", "7", "7".
			rowLabels.Add(tokens[0]);
			for (int i = 0; i < columns.Count; i++)
			{
				cells.Add((i + 1 >= tokens.Count) ? (defaultValue ?? "") : ((!(tokens[i + 1] == "****")) ? tokens[i + 1] : ""));
			}
		}
		return new TwoDATable(columns, rowLabels, cells.ToArray(), defaultValue, isBinary: false, game);
	}

	private static bool IsTokenBreak(char c)
	{
		// Only space and tab separate tokens.
		if (c != '\t')
		{
			return c == ' ';
		}
		return true;
	}

	private static List<string> Tokenize(string line)
	{
		List<string> tokens = new List<string>();
		int i = 0;
		while (i < line.Length)
		{
			if (IsTokenBreak(line[i]))
			{
				i++;
				continue;
			}
			if (line[i] == '"')
			{
				// A quote starts a token only at a token boundary and runs to the next quote with
				// no escapes; an unclosed quote takes the rest of the line, and "" yields an empty
				// token.
				int close = line.IndexOf('"', i + 1);
				if (close < 0)
				{
					close = line.Length;
				}
				tokens.Add(line[(i + 1)..close]);
				i = close + 1;
				continue;
			}
			int start = i;
			while (i < line.Length && !IsTokenBreak(line[i]))
			{
				i++;
			}
			tokens.Add(line[start..i]);
		}
		return tokens;
	}

	private static string ReadUntil(BinaryReader reader, byte terminator)
	{
		List<byte> bytes = new List<byte>();
		byte b;
		// The terminator is consumed but not kept; if it never appears, ReadByte throws
		// EndOfStreamException, which ReadBinary converts.
		while ((b = reader.ReadByte()) != terminator)
		{
			bytes.Add(b);
		}
		return KotorEncoding.Default.GetString(bytes.ToArray());
	}
}
