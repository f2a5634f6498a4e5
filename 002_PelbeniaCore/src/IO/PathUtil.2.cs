namespace Pelbenia.Core.IO;


/// <summary>
/// Case-insensitive path lookups: an exact spelling is preferred when it exists, otherwise the first entry
/// whose name matches ignoring case.
/// </summary>
public static class PathUtil
{
	/// <summary>Finds <paramref name="name" /> in <paramref name="folder" />: the exact path when it exists or the
	/// folder does not, otherwise the first entry whose name matches ignoring case, and the exact path again when
	/// none does.
	/// </summary>
	public static string FileIn(string folder, string name)
	{
		string exact = Path.Combine(folder, name);
		// A missing folder skips enumeration and the exact path comes back even though it does not
		// exist.
		if (!File.Exists(exact) && !Directory.Exists(exact) && Directory.Exists(folder))
		{
			// The first case-insensitive match in enumeration order wins when several differ only
			// by case.
			string? match = Directory.EnumerateFileSystemEntries(folder).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase));
			return match ?? exact;
		}
		return exact;
	}

	/// <summary>Walks <paramref name="relativePath" />, which may be a bare relative path or an absolute one,
	/// one segment at a time, preferring an exact spelling and falling back to the first case-insensitive one.
	/// Returns <c>null</c> on a genuine miss.</summary>
	public static string? ResolveCaseInsensitive(string root, string relativePath)
	{
		string current = root;
		// Empty segments from doubled or leading separators are dropped, so "a//b" walks "a" then
		// "b".
		foreach (string segment in relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
		{
			string exact = Path.Combine(current, segment);
			if (File.Exists(exact) || Directory.Exists(exact))
			{
				current = exact;
				continue;
			}
			// A missing directory ends the walk with null instead of letting the enumeration
			// throw.
			if (!Directory.Exists(current))
			{
				return null;
			}
			string? match = Directory.EnumerateFileSystemEntries(current).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), segment, StringComparison.OrdinalIgnoreCase));
			if (match == null)
			{
				return null;
			}
			current = match;
		}
		return current;
	}
}
