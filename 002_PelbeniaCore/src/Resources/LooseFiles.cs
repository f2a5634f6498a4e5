namespace Pelbenia.Core.Resources;

/// <summary>
/// One loose file that may or may not be there.
/// </summary>
public static class LooseFiles
{
	public static byte[]? TryRead(string path)
	{
		// Only a missing file or folder yields null; access or I/O errors still throw.
		try { return File.ReadAllBytes(path); }
		catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
	}
}
