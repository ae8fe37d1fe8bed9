// Replacement for the framework library: SimpleAES, text encrypted with the runtime's AES under this replacement's own key.
using System;
using System.Security.Cryptography;
using System.Text;

namespace ColossalFramework.Security
{
	// Encrypt gives base64 of a fresh 16-byte IV followed by the AES-256-CBC cipher text of the UTF-8 text.
	public class SimpleAES
	{
		private static readonly byte[] kKey = SHA256.HashData(Encoding.UTF8.GetBytes("CityGame framework replacement: settings key"));

		public string Encrypt(string text)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = kKey;
				aes.GenerateIV();
				byte[] plain = Encoding.UTF8.GetBytes(text);
				byte[] cipher = aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7);
				byte[] result = new byte[aes.IV.Length + cipher.Length];
				Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
				Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
				return Convert.ToBase64String(result);
			}
		}

		public string Decrypt(string encrypted)
		{
			byte[] data = Convert.FromBase64String(encrypted);
			using (Aes aes = Aes.Create())
			{
				aes.Key = kKey;
				byte[] iv = new byte[16];
				Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
				byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(data, iv.Length, data.Length - iv.Length), iv, PaddingMode.PKCS7);
				return Encoding.UTF8.GetString(plain);
			}
		}
	}
}
