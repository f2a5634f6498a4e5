/*
 * Reads fixed-width text fields and checks the type-and-version signature at a resource's start,
 * decoding through KotorEncoding.Default; ExpectSignature needs the reader positioned at that
 * signature.
 */
using System.Text;

namespace Pelbenia.Core.IO;


/// <summary>Shared reads for the little-endian layouts every KOTOR resource uses.</summary>
internal static class BinaryReaderExtensions
{
	public static string ReadFixedString(this BinaryReader reader, int length)
	{
		byte[] bytes = reader.ReadBytes(length);
		// ReadBytes returns a short array at the stream's end instead of throwing.
		if (bytes.Length != length)
		{
			throw new EndOfStreamException();
		}
		// The text stops at the first NUL: four bytes "ERF" plus NUL give "ERF".
		int nul = Array.IndexOf(bytes, (byte)0);
		return KotorEncoding.Default.GetString(bytes, 0, nul >= 0 ? nul : length);
	}

	public static void ExpectSignature(this BinaryReader reader, string fileType, string version)
	{
		string type = reader.ReadFixedString(4);
		string ver = reader.ReadFixedString(4);
		if (type != fileType || ver != version)
		{
			throw new InvalidDataException($"Expected '{fileType}{version}' signature, got '{type}{ver}'.");
		}
	}
}
