using System.Globalization;
using System.Text;

namespace Pelbenia.Core.IO;


/// <summary>
/// Reads-modifies-writes an INI file, preserving every comment and statement it does not touch.
/// </summary>
public sealed class IniFile
{
	private readonly List<string> _lines = [];

	public static Encoding FileEncoding => Encoding.Latin1;


	public static IniFile Parse(string text)
	{
		var file = new IniFile();
		// Lines are kept with "\n" endings internally and turned back into "\r\n" only on output.
		string normalized = text.Replace("\r\n", "\n");
		for (int index = 0; index < normalized.Length; )
		{
			int newline = normalized.IndexOf('\n', index);
			int next = newline < 0 ? normalized.Length : newline + 1;
			// Each stored line keeps its own newline, so a last line without one stays without
			// one.
			file._lines.Add(normalized[index..next]);
			index = next;
		}
		return file;
	}

	public static IniFile Load(string? path)
	{
		if (path == null || !File.Exists(path))
		{
			return new IniFile();
		}
		return Parse(File.ReadAllText(path, FileEncoding));
	}

	/// <returns>The value after the <c>=</c> exactly as stored, or <c>null</c> when the key is absent.</returns>
	public string? Get(string section, string key)
	{
		int line = FindKey(section, key, out _);
		if (line < 0)
		{
			return null;
		}
		string content = Content(_lines[line]);
		// With no '=' in a line this would return the whole line, but FindKey only matches lines
		// with '=' right after the key.
		return content[(content.IndexOf('=') + 1)..];
	}

	public int? GetInt(string section, string key)
	{
		string? value = Get(section, key);
		return value == null ? null : Atol(value);
	}

	public double? GetFloat(string section, string key)
	{
		string? value = Get(section, key);
		return value == null ? null : Atof(value);
	}

	public void Set(string section, string key, string value)
	{
		string replacement = $"{key}={value}\n";
		int existing = FindKey(section, key, out int header);
		if (existing >= 0)
		{
			_lines[existing] = replacement;
			return;
		}

		if (header >= 0)
		{
			// A header that was the file's last line without a newline gets one before a key is
			// put under it.
			if (!_lines[header].EndsWith('\n'))
			{
				_lines[header] += "\n";
			}
			// A new key goes right under its header, above the section's existing keys.
			_lines.Insert(header + 1, replacement);
			return;
		}

		// A new section goes at the end: a last line without its newline only gets one, otherwise a blank line
		// separates the section from what comes before it.
		if (_lines.Count > 0 && !_lines[^1].EndsWith('\n'))
		{
			_lines[^1] += "\n";
		}
		else
		{
			_lines.Add("\n");
		}
		_lines.Add($"[{section}]\n");
		_lines.Add(replacement);
	}

	public void Set(string section, string key, int value)
		=> Set(section, key, value.ToString(CultureInfo.InvariantCulture));

	/// <summary>Removes the key, dropping its line.</summary>
	/// <returns>Whether the key was there to remove.</returns>
	public bool Remove(string section, string key)
	{
		int line = FindKey(section, key, out _);
		if (line < 0)
		{
			return false;
		}
		_lines.RemoveAt(line);
		return true;
	}

	/// <summary>
	/// Every stored "\n" is written back as "\r\n", so a file read with bare "\n" endings is saved
	/// with CRLF.
	/// </summary>
	public override string ToString() => string.Concat(_lines).Replace("\n", "\r\n");

	public void Save(string? path)
	{
		string? directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}
		File.WriteAllText(path!, ToString(), FileEncoding);
	}


	/// <summary>Port of the original's <c>atol</c>: leading whitespace, an optional sign, then digits,
	/// saturating at the range of an <c>int</c>.</summary>
	public static int Atol(string text)
	{
		int index = SkipSpace(text, 0);
		bool negative = false;
		if (index < text.Length && text[index] is '+' or '-')
		{
			negative = text[index++] == '-';
		}
		long value = 0;
		while (index < text.Length && char.IsAsciiDigit(text[index]))
		{
			// Capping at 2^32 stops the long overflowing on long digit runs while still saturating
			// the int after the sign.
			value = Math.Min(value * 10 + (text[index++] - '0'), 4294967296L);
		}
		// "-99999999999" gives int.MinValue; text with no digits gives 0.
		return (int)Math.Clamp(negative ? -value : value, int.MinValue, int.MaxValue);
	}

	/// <summary>Port of the original's <c>atof</c>: leading whitespace, an optional sign, digits with an
	/// optional decimal part, and an optional exponent, stopping at the first character that does not fit.
	/// An exponent marker with no digits after it is left out of the number.
	/// </summary>
	public static double Atof(string text)
	{
		int index = SkipSpace(text, 0);
		int first = index;
		if (index < text.Length && text[index] is '+' or '-')
		{
			index++;
		}
		int digits = 0;
		while (index < text.Length && char.IsAsciiDigit(text[index]))
		{
			digits++;
			index++;
		}
		if (index < text.Length && text[index] == '.')
		{
			index++;
			while (index < text.Length && char.IsAsciiDigit(text[index]))
			{
				digits++;
				index++;
			}
		}
		// A lone sign or "." gives 0 rather than a parse error.
		if (digits == 0)
		{
			// Nothing numeric starts here.
			return 0.0;
		}

		int end = index;
		if (index < text.Length && text[index] is 'E' or 'e')
		{
			int exponent = index + 1;
			if (exponent < text.Length && text[exponent] is '+' or '-')
			{
				exponent++;
			}

			int exponentDigits = exponent;
			while (exponent < text.Length && char.IsAsciiDigit(text[exponent]))
			{
				exponent++;
			}
			// "1e" or "1e+" parses as 1, with the exponent marker left out.
			if (exponent > exponentDigits)
			{
				end = exponent;
			}
		}
		return double.Parse(text.AsSpan(first, end - first), NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	private static int SkipSpace(string text, int i)
	{
		while (i < text.Length && text[i] is ' ' or '\t' or '\r' or '\n' or '\v' or '\f')
		{
			i++;
		}
		return i;
	}

	/// <returns>The logical content of a stored line, excluding its trailing newline.</returns>
	private static string Content(string line) => line.EndsWith('\n') ? line[..^1] : line;

	/// <summary>Recognises <c>[SectionName]</c> and extracts the name. Deliberately ignores anything after the
	/// closing bracket, matching the original's <c>find(']')</c> behaviour.</summary>
	private static bool IsHeader(string line, out string name)
	{
		name = "";
		if (line.Length == 0 || line[0] != '[')
		{
			return false;
		}
		string content = Content(line);
		int close = content.IndexOf(']');
		name = close < 0 ? content[1..] : content[1..close];
		return true;
	}

	private int FindSection(string section)
	{
		for (int index = 0; index < _lines.Count; index++)
		{
			// Section names are compared case-sensitively; the first matching header wins.
			if (IsHeader(_lines[index], out string name) && name == section)
			{
				return index;
			}
		}
		return -1;
	}

	/// <summary>Finds a key among the lines between its section header and the next header, so equal keys in
	/// different sections never interfere.</summary>
	private int FindKey(string section, string key, out int header)
	{
		header = FindSection(section);
		if (header < 0)
		{
			return -1;
		}
		for (int index = header + 1; index < _lines.Count; index++)
		{
			string line = _lines[index];
			if (IsHeader(line, out _))
			{
				return -1;
			}
			// Key matching is exact and case-sensitive, with no space allowed before '='.
			if (line.Length > key.Length && line[key.Length] == '=' && line.StartsWith(key, StringComparison.Ordinal) && line.IndexOf('=') == key.Length)
			{
				return index;
			}
		}
		return -1;
	}
}
