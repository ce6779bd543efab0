/*
 * Builds an AES instance with a 256-bit key and a 16-byte IV, both fixed in code as ASCII strings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Support
{
	internal static class AesFactory
	{
		public static Aes CreateAes()
		{
			Aes aes = Aes.Create();
			aes.KeySize = 256;
			aes.Key = GetKey();
			// The IV must be 16 bytes, the AES block size.
			aes.IV = GetIv();
			return aes;
		}

		private static byte[] GetKey()
		{
			return Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_AES_KEY____");
		}

		private static byte[] GetIv()
		{
			return Encoding.ASCII.GetBytes("REPLACE_IV_16B__");
		}
	}
}
