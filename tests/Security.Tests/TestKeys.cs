using System;
using System.Numerics;
using LogicNP.CryptoLicensing;

namespace Security.Tests
{
	/// <summary>
	/// Keys for the tests. None is a key pair: one is Base64 of bytes that are no key blob, the
	/// other a public RSA blob of random numbers whose private half was never made. No licence
	/// code is signed, so every code here is refused.
	/// </summary>
	internal static class TestKeys
	{
		public const string NotABlob = "bm90IGEga2V5IGJsb2I=";

		public static readonly BigInteger Modulus;
		public static readonly string PublicBlob64;

		static TestKeys()
		{
			byte[] modulus = new byte[8];
			new Random(20261213).NextBytes(modulus);
			modulus[7] |= 0x80;
			modulus[0] |= 1;
			Modulus = new BigInteger(modulus, isUnsigned: true);
			byte[] blob = new byte[28];
			blob[0] = 6;
			blob[1] = 2;
			BitConverter.GetBytes(0x0000A400).CopyTo(blob, 4);
			BitConverter.GetBytes(0x31415352).CopyTo(blob, 8);
			BitConverter.GetBytes(64).CopyTo(blob, 12);
			BitConverter.GetBytes(65537).CopyTo(blob, 16);
			modulus.CopyTo(blob, 20);
			PublicBlob64 = Convert.ToBase64String(blob);
		}

		/// <summary>
		/// A well-formed Base32 code (the form for 64-bit keys) whose signature does not hold.
		/// </summary>
		public static string UnsignedCode()
		{
			byte[] data = new byte[20];
			new Random().NextBytes(data);
			return new CryptoLicense().EncodeToBase32String(data);
		}

		public static CryptoLicense Refused()
		{
			return new CryptoLicense(UnsignedCode(), PublicBlob64);
		}
	}
}
