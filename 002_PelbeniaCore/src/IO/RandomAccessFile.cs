using Microsoft.Win32.SafeHandles;

namespace Pelbenia.Core.IO;


/// <summary>
/// A positioned, non-buffering view over a file opened for random access.
/// </summary>
internal sealed class RandomAccessFile : IDisposable
{
	private readonly SafeFileHandle _handle;

	public RandomAccessFile(string path)
	{
		Path = path;
		_handle = File.OpenHandle(
			path,
			FileMode.Open,
			FileAccess.Read,
			FileShare.Read,
			FileOptions.RandomAccess);
	}

	public string Path { get; }

	public long Length => RandomAccess.GetLength(_handle);

	public byte[] ReadAt(long offset, int size)
	{
		byte[] buffer = new byte[size];
		int total = 0;
		// RandomAccess.Read may return fewer bytes than asked, so reading loops until the buffer
		// is full.
		while (total < size)
		{
			int read = RandomAccess.Read(_handle, buffer.AsSpan(total), offset + total);
			// A zero-byte read means the file ended before size bytes, so it throws rather than
			// returning a partial buffer.
			if (read == 0)
			{
				throw new EndOfStreamException($"Unexpected end of '{Path}' reading {size} bytes at {offset}.");
			}
			total += read;
		}
		return buffer;
	}

	/// <summary>
	/// A framed reader over this file. Its position is independent of
	/// <see cref="ReadAt" /> and of every other reader opened the same way.
	/// </summary>
	public BinaryReader OpenReader()
		=> new(new FileStream(this.Path, FileMode.Open, FileAccess.Read, FileShare.Read), KotorEncoding.Default, leaveOpen: false);

	public void Dispose() => _handle.Dispose();
}
