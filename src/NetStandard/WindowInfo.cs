namespace LogicNP.CryptoLicensing.NetStandard
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Text, byte and encoding helpers shared by the licence code.
	/// </summary>
	internal static class WindowInfo
	{
		/// <summary>
		/// Base32 alphabet without 'Z' and '-', which serials use as fillers.
		/// </summary>
		private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXY3456789";

		internal static bool PublishEmulator(string text)
		{
			return text == null || text.Length == 0;
		}

		internal static bool PublishEmulator(Array array)
		{
			return array == null || array.Length == 0;
		}

		internal static string UnregisterAddin(string code)
		{
			return code == null ? null : Regex.Replace(code, @"\s+", string.Empty);
		}

		internal static string JoinDialog(string url, string method)
		{
			return url.TrimEnd('/') + "/" + method;
		}

		internal static string FormatCommand(string[] names, string[] values)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < names.Length; i++)
			{
				if (i > 0)
					sb.Append('&');
				sb.Append(names[i]).Append('=').Append(WebUtility.UrlEncode(values[i] ?? string.Empty));
			}
			return sb.ToString();
		}

		internal static string[] FormatStream(string text, string[] separators)
		{
			return text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
		}

		internal static LicenseFeatures ClearPciture(byte[] bytes)
		{
			byte[] word = new byte[4];
			Array.Copy(bytes, word, Math.Min(bytes.Length, 4));
			return (LicenseFeatures)(word[0] | word[1] << 8 | word[2] << 16 | word[3] << 24);
		}

		internal static byte[] SplitPackage(byte[] bytes)
		{
			return bytes == null ? null : (byte[])bytes.Clone();
		}

		internal static byte[] FindServer(byte[][] parts)
		{
			int length = 0;
			foreach (byte[] part in parts)
				length += part.Length;
			byte[] result = new byte[length];
			int offset = 0;
			foreach (byte[] part in parts)
			{
				Buffer.BlockCopy(part, 0, result, offset, part.Length);
				offset += part.Length;
			}
			return result;
		}

		internal static void GenerateDockingPane(byte[] data, out byte[] first, out byte[] rest, int length)
		{
			first = new byte[length];
			rest = new byte[data.Length - length];
			Buffer.BlockCopy(data, 0, first, 0, length);
			Buffer.BlockCopy(data, length, rest, 0, rest.Length);
		}

		internal static bool ListPane(byte[] a, int aIndex, byte[] b, int bIndex, int count)
		{
			if (a == null || b == null || a.Length - aIndex < count || b.Length - bIndex < count)
				return false;
			for (int i = 0; i < count; i++)
			{
				if (a[aIndex + i] != b[bIndex + i])
					return false;
			}
			return true;
		}

		internal static byte[] AddPage(byte[] hash)
		{
			byte[] header = new byte[8];
			Buffer.BlockCopy(hash, 0, header, 0, 8);
			return header;
		}

		/// <summary>
		/// Base32, 5 bits a symbol, most significant first, no padding.
		/// </summary>
		internal static string DeleteRegistry(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
			int buffer = 0, bits = 0;
			foreach (byte b in bytes)
			{
				buffer = (buffer << 8) | b;
				bits += 8;
				while (bits >= 5)
				{
					bits -= 5;
					sb.Append(Base32Alphabet[(buffer >> bits) & 31]);
				}
			}
			if (bits > 0)
				sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
			return sb.ToString();
		}

		/// <summary>
		/// Reverses DeleteRegistry; '-' is skipped, case is ignored, leftover bits under a byte are
		/// dropped, and any other symbol gives null.
		/// </summary>
		internal static byte[] NavigateAssembly(string text)
		{
			if (text == null)
				return null;
			List<byte> result = new List<byte>(text.Length * 5 / 8);
			int buffer = 0, bits = 0;
			foreach (char c in text)
			{
				if (c == '-')
					continue;
				int value = Base32Alphabet.IndexOf(char.ToUpperInvariant(c));
				if (value < 0)
					return null;
				buffer = (buffer << 5) | value;
				bits += 5;
				if (bits >= 8)
				{
					bits -= 8;
					result.Add((byte)(buffer >> bits));
				}
			}
			return result.ToArray();
		}

		internal static string ViewBitmap(string text, string separator, int groupLength, bool fromEnd)
		{
			StringBuilder sb = new StringBuilder();
			int first = fromEnd ? text.Length % groupLength : groupLength;
			if (first == 0)
				first = groupLength;
			for (int i = 0; i < text.Length; )
			{
				int length = Math.Min(i == 0 ? first : groupLength, text.Length - i);
				if (i > 0)
					sb.Append(separator);
				sb.Append(text, i, length);
				i += length;
			}
			return sb.ToString();
		}

		internal static string ReduceView(string text)
		{
			return ReduceView(text, false);
		}

		/// <summary>
		/// The MD5 of the text as a GUID string, in braces unless noBraces.
		/// </summary>
		internal static string ReduceView(string text, bool noBraces)
		{
			return new Guid(EmulatorOptions.DisposeAddin(text ?? string.Empty, 32771u)).ToString(noBraces ? "D" : "B");
		}

		internal static string OrderComponent(string wildcard)
		{
			return "^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
		}

		internal static void TestActivator(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = (byte)~bytes[i];
		}

		internal static void BatchBuildTreeNode(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] ^= 0x5A;
		}
	}
}
