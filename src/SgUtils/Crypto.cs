using System;
using System.Security.Cryptography;
using System.Text;

namespace SgUtils {
	public static class Crypto {
		const string Passphrase = "SgUtils.Crypto profiles";

		// Base64 of a 16-byte IV followed by the AES-256-CBC ciphertext of the UTF-8 text
		public static string Decrypt(string text) {
			var data = Convert.FromBase64String(text);
			using (var aes = Aes.Create()) {
				aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Passphrase));
				return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
			}
		}
	}
}
