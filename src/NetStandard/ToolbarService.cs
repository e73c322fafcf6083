namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	using System.IO;
	using System.Numerics;
	using System.Security.Cryptography;

	/// <summary>
	/// The RSA mode of service parameters: length-prefixed data in blocks one byte shorter than
	/// the modulus, each raised to the public exponent.
	/// </summary>
	internal static class ToolbarService
	{
		internal static byte[] Encrypt(byte[] data, byte[] key)
		{
			EmulatorOptions.KeyBlob blob = new EmulatorOptions.KeyBlob(key);
			byte[] plain = WindowInfo.FindServer(new byte[][] { BitConverter.GetBytes(data.Length), data });
			int blockLength = blob.Length - 1;
			MemoryStream result = new MemoryStream();
			for (int offset = 0; offset < plain.Length; offset += blockLength)
			{
				BigInteger block = EmulatorOptions.ReadNumber(plain, offset, Math.Min(blockLength, plain.Length - offset));
				byte[] encrypted = EmulatorOptions.WriteNumber(BigInteger.ModPow(block, blob.Exponent, blob.Modulus), blob.Length);
				result.Write(encrypted, 0, encrypted.Length);
			}
			return result.ToArray();
		}

		internal static byte[] Decrypt(byte[] data, byte[] key)
		{
			EmulatorOptions.KeyBlob blob = new EmulatorOptions.KeyBlob(key);
			if (data.Length == 0 || data.Length % blob.Length != 0)
				throw new CryptographicException("The encrypted data is malformed.");
			MemoryStream plain = new MemoryStream();
			for (int offset = 0; offset < data.Length; offset += blob.Length)
			{
				BigInteger block = EmulatorOptions.ReadNumber(data, offset, blob.Length);
				byte[] decrypted = EmulatorOptions.WriteNumber(BigInteger.ModPow(block, blob.Exponent, blob.Modulus), blob.Length - 1);
				plain.Write(decrypted, 0, decrypted.Length);
			}
			byte[] bytes = plain.ToArray();
			int length = BitConverter.ToInt32(bytes, 0);
			if (length < 0 || length > bytes.Length - 4)
				throw new CryptographicException("The encrypted data is malformed.");
			byte[] result = new byte[length];
			Buffer.BlockCopy(bytes, 4, result, 0, length);
			return result;
		}
	}
}
