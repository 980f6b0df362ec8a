/*
 * Encrypts and decrypts byte arrays with Rijndael in CBC mode. A 32-byte key and then a 16-byte IV
 * are taken from successive output of Rfc2898DeriveBytes, with 20 iterations over the passphrase
 * and ASCII salt. Decryption reverses encryption only with the same passphrase and salt.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Risk.Platform.DbAccess.Calculators
{
	class RijndaelHelper
	{
		public static byte[] EncryptBytes(byte[] inputBytes, string passPhrase, string saltValue)
		{
			var symmetricKey = new RijndaelManaged {Mode = CipherMode.CBC};
			// Rfc2898DeriveBytes rejects salts shorter than 8 bytes.
			var saltBytes = Encoding.ASCII.GetBytes(saltValue);
			var password = new Rfc2898DeriveBytes(passPhrase, saltBytes, 20);
			var encryptor = symmetricKey.CreateEncryptor(password.GetBytes(32), password.GetBytes(16));
			var ms = new MemoryStream();

			var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
			cs.Write(inputBytes, 0, inputBytes.Length);
			cs.FlushFinalBlock();
			var result = ms.ToArray();
			ms.Close();
			cs.Close();
			return result;
		}

		internal static byte[] DecryptBytes(byte[] encryptedBytes, string passPhrase, string saltValue, out int decryptedCount)
		{
			var symmetricKey = new RijndaelManaged {Mode = CipherMode.CBC};
			var saltBytes = Encoding.ASCII.GetBytes(saltValue);
			var password = new Rfc2898DeriveBytes(passPhrase, saltBytes, 20);
			var decryptor = symmetricKey.CreateDecryptor(password.GetBytes(32), password.GetBytes(16));
			var ms = new MemoryStream(encryptedBytes);
			var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
			// The buffer is as long as the ciphertext, but padding makes the plaintext shorter, so
			// only the first decryptedCount bytes hold data.
			var result = new byte[encryptedBytes.Length];
			decryptedCount = cs.ReadAtLeast(result, result.Length, false);
			ms.Close();
			cs.Close();
			return result;
		}
	}
}
