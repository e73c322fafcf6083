namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	using System.Numerics;
	using System.Security.Cryptography;
	using System.Text;

	/// <summary>
	/// Hashes, RSA key blobs and licence-code signatures.
	/// </summary>
	internal static class EmulatorOptions
	{
		internal const uint MD5AlgorithmId = 32771u;
		private const uint PublicBlobMagic = 0x31415352;
		private const uint PrivateBlobMagic = 0x32415352;

		internal static byte[] DisposeAddin(byte[] data, uint algorithm)
		{
			if (algorithm != MD5AlgorithmId)
				return null;
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(data);
		}

		internal static byte[] DisposeAddin(byte[][] parts, uint algorithm)
		{
			return DisposeAddin(WindowInfo.FindServer(parts), algorithm);
		}

		internal static byte[] DisposeAddin(string text, uint algorithm)
		{
			return DisposeAddin(Encoding.UTF8.GetBytes(text), algorithm);
		}

		/// <summary>
		/// An RSA key blob as ExportCspBlob lays it out; the private exponent is read only from a
		/// private blob.
		/// </summary>
		internal class KeyBlob
		{
			internal int BitLength;
			internal BigInteger Exponent;
			internal BigInteger Modulus;
			internal BigInteger PrivateExponent;
			internal bool IsPrivate;

			internal KeyBlob(byte[] key)
			{
				if (key == null || key.Length < 20 || (key[0] != 6 && key[0] != 7) || key[1] != 2)
					throw new CryptographicException("The key is not an RSA key blob.");
				this.IsPrivate = key[0] == 7;
				uint magic = BitConverter.ToUInt32(key, 8);
				this.BitLength = BitConverter.ToInt32(key, 12);
				int length = this.BitLength / 8, half = this.BitLength / 16;
				if (magic != (this.IsPrivate ? PrivateBlobMagic : PublicBlobMagic) || this.BitLength <= 0 || this.BitLength % 16 != 0
					|| key.Length < 20 + length + (this.IsPrivate ? 5 * half + length : 0))
					throw new CryptographicException("The RSA key blob is malformed.");
				this.Exponent = new BigInteger(BitConverter.ToUInt32(key, 16));
				this.Modulus = ReadNumber(key, 20, length);
				if (this.IsPrivate)
					this.PrivateExponent = ReadNumber(key, 20 + length + 5 * half, length);
				if (this.Modulus.IsZero)
					throw new CryptographicException("The RSA key blob is malformed.");
			}

			internal int Length
			{
				get { return this.BitLength / 8; }
			}
		}

		/// <summary>
		/// An unsigned little-endian number.
		/// </summary>
		internal static BigInteger ReadNumber(byte[] data, int offset, int length)
		{
			byte[] number = new byte[length + 1];
			Buffer.BlockCopy(data, offset, number, 0, length);
			return new BigInteger(number);
		}

		/// <summary>
		/// The number as exactly length little-endian bytes.
		/// </summary>
		internal static byte[] WriteNumber(BigInteger number, int length)
		{
			byte[] bytes = number.ToByteArray();
			byte[] result = new byte[length];
			Buffer.BlockCopy(bytes, 0, result, 0, Math.Min(bytes.Length, length));
			return result;
		}

		internal static int CleanWindow(byte[] key)
		{
			return new KeyBlob(key).BitLength;
		}

		private static BigInteger HashNumber(byte[] data, KeyBlob key)
		{
			byte[] hash = DisposeAddin(data, MD5AlgorithmId);
			return ReadNumber(hash, 0, hash.Length) % key.Modulus;
		}

		internal static byte[] NavigateEmulator(byte[] key, byte[] data)
		{
			KeyBlob blob = new KeyBlob(key);
			if (!blob.IsPrivate)
				throw new CryptographicException("Signing needs a private key blob.");
			return WriteNumber(BigInteger.ModPow(HashNumber(data, blob), blob.PrivateExponent, blob.Modulus), blob.Length);
		}

		private static bool VerifySignature(KeyBlob key, byte[] data, byte[] signature)
		{
			BigInteger s = ReadNumber(signature, 0, signature.Length);
			return s < key.Modulus && BigInteger.ModPow(s, key.Exponent, key.Modulus) == HashNumber(data, key);
		}

		internal static string UpdateOutline(byte[] data, byte[] signature)
		{
			return Convert.ToBase64String(WindowInfo.FindServer(new byte[][] { data, signature }));
		}

		internal static string ShowReference(byte[] data, byte[] signature, int groupLength, bool fromEnd)
		{
			return WindowInfo.ViewBitmap(WindowInfo.DeleteRegistry(WindowInfo.FindServer(new byte[][] { data, signature })), "-", groupLength, fromEnd);
		}

		/// <summary>
		/// Verifies the licence code against the key and, when the signature holds, loads its
		/// data into the licence.
		/// </summary>
		internal static bool ExitDomain(CryptoLicense license, byte[] key)
		{
			KeyBlob blob = new KeyBlob(key);
			byte[] code = blob.BitLength == 64 ? WindowInfo.NavigateAssembly(license.parentGenerator) : Convert.FromBase64String(license.parentGenerator);
			if (code == null || code.Length < 4 + blob.Length)
				throw new FormatException("The license code is malformed.");
			byte[] data, signature;
			WindowInfo.GenerateDockingPane(code, out data, out signature, code.Length - blob.Length);
			if (!VerifySignature(blob, data, signature))
				return false;
			license.ListActivity(data);
			return true;
		}
	}
}
