// Small working replacement for the Snappy.NET library's SnappyCodec, written from its callers in FloodAusCalculator
// and QuakeNzLatLongLookup; it hands on to the Snappier package.
using System;

namespace Snappy
{
	public static class SnappyCodec
	{
		/// <summary>
		/// Reads the uncompressed length from the head of a compressed block (bytes after the block are ignored).
		/// </summary>
		public static int GetUncompressedLength(byte[] input)
		{
			return global::Snappier.Snappy.GetUncompressedLength(input);
		}

		/// <summary>
		/// Uncompresses input[offset, offset + length) into output from outOffset; returns the uncompressed length.
		/// </summary>
		public static int Uncompress(byte[] input, int offset, int length, byte[] output, int outOffset)
		{
			return global::Snappier.Snappy.Decompress(new ReadOnlySpan<byte>(input, offset, length), output.AsSpan(outOffset));
		}
	}
}
