using System;

namespace RLA
{
	/// <summary>
	/// Static helpers shared by the layers, the dialogues and the reporting.
	/// </summary>
	public static class U
	{
		/* Get the big-endian bit field of nBits bits at an absolute bit offset in an array of bytes */
		public static uint GetUIntAt(byte[] by, uint nBitPos, int nBits)
		{
			return (uint) GetULongAt(by, nBitPos, (uint) nBits);
		}

		/* Get the big-endian bit field of nBits bits at an absolute bit offset in an array of bytes */
		public static ulong GetULongAt(byte[] by, uint nBitPos, uint nBits)
		{
			ulong lValue = 0;
			for (uint nBit = nBitPos; nBit < nBitPos + nBits; ++nBit)
				lValue = (lValue << 1) | (uint) ((by[nBit / 8] >> (int) (7 - nBit % 8)) & 1);
			return lValue;
		}

		/* Get a copy of nBytes bytes at a byte offset in an array of bytes */
		public static byte[] GetBytesAt(byte[] by, uint nPos, uint nBytes)
		{
			byte[] byOut = new byte[nBytes];
			Array.Copy(by, nPos, byOut, 0, nBytes);
			return byOut;
		}

		/* Turn each byte into one char, as StringTokenizer reads bytes */
		public static string ToString(byte[] by)
		{
			if (by == null)
				return null;

			char[] chs = new char[by.Length];
			for (int i = 0; i < by.Length; ++i)
				chs[i] = (char) by[i];
			return new string(chs);
		}

		/* Turn each char into one byte: the reverse of ToString */
		public static byte[] ToByteArray(string str)
		{
			byte[] by = new byte[str.Length];
			for (int i = 0; i < str.Length; ++i)
				by[i] = (byte) str[i];
			return by;
		}

		/* Two hex digits for each byte, e.g. 0A 00 01 gives "0A0001" */
		public static string ByteArrayToHexString(byte[] by)
		{
			return BitConverter.ToString(by).Replace("-", "");
		}

		/* The number in a string, or the fallback when there is none */
		public static int ParseInt(string str, int nDefault)
		{
			int n;
			return int.TryParse(str, out n) ? n : nDefault;
		}

		/* Encode a value for a form-encoded query */
		public static string UrlEncode(string str)
		{
			return Uri.EscapeDataString(str);
		}
	}
}
