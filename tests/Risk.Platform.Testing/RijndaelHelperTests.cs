/*
 * Round-trips 5000 bytes from a Random seeded with 7 through EncryptBytes and DecryptBytes with
 * the same pass phrase and salt, then checks the reported count and that many leading decrypted
 * bytes against the input.
 */
using System;
using System.Linq;
using Risk.Platform.DbAccess.Calculators;
using Xunit;

namespace Risk.Platform.Testing
{
	public class RijndaelHelperTests
	{
		[Fact]
		public void DecryptBytesReturnsEveryByteOfDataSpanningManyBlocks()
		{
			var data = new byte[5000];
			new Random(7).NextBytes(data);

			int decryptedCount;
			var decrypted = RijndaelHelper.DecryptBytes(RijndaelHelper.EncryptBytes(data, "pass phrase", "salt value"),
				"pass phrase", "salt value", out decryptedCount);

			Assert.Equal(data.Length, decryptedCount);
			Assert.Equal(data, decrypted.Take(decryptedCount));
		}
	}
}
