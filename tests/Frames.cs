using System;
using System.Collections.Generic;
using System.Linq;
using RLA;

namespace RLA.Tests
{
	/// <summary>
	/// Builds frames byte by byte: Ethernet, then IPv4 or ARP, then the layer 4 header and data.
	/// </summary>
	static class Frames
	{
		public static readonly byte[] MAC_A = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 };
		public static readonly byte[] MAC_B = { 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb };
		public static readonly byte[] IP_A = { 192, 0, 2, 1 };
		public static readonly byte[] IP_B = { 192, 0, 2, 2 };

		public static byte[] Ethernet(ushort nEtherType, byte[] payload)
		{
			// Destination MAC first, so MAC_A is the sender; EtherType ends a 14-byte header.
			return MAC_B.Concat(MAC_A).Concat(Be16(nEtherType)).Concat(payload).ToArray();
		}

		public static byte[] IPv4(byte nProtocol, byte[] payload, byte[] options = null)
		{
			options = options ?? new byte[0];
			int nHeader = 20 + options.Length;
			// Version 4 in the high nibble, header length in words; options must come in multiples
			// of 4 bytes.
			List<byte> by = new List<byte> { (byte) (0x40 | nHeader / 4), 0 };
			by.AddRange(Be16(nHeader + payload.Length));
			by.AddRange(new byte[] { 0x12, 0x34, 0x20 | 0x01, 0x23, 64, nProtocol, 0xbe, 0xef });
			by.AddRange(IP_A);
			by.AddRange(IP_B);
			by.AddRange(options);
			by.AddRange(payload);
			// 0x0800 marks the payload as IPv4.
			return Ethernet(0x0800, by.ToArray());
		}

		public static byte[] Tcp(ushort nSrcPort, ushort nDstPort, uint nSeq, uint nFlags, string strData, bool bReverse = false)
		{
			List<byte> by = new List<byte>();
			by.AddRange(Be16(nSrcPort));
			by.AddRange(Be16(nDstPort));
			by.AddRange(Be32(nSeq));
			by.AddRange(Be32(7));
			by.AddRange(new byte[] { 0x60, (byte) nFlags, 0x20, 0x00, 0xab, 0xcd, 0, 0 });
			by.AddRange(new byte[] { 1, 2, 3, 4 });
			by.AddRange(U.ToByteArray(strData));
			byte[] frame = IPv4(6, by.ToArray());
			if (bReverse)
			{
				// Offsets 26 and 30 are the IPv4 source and destination (14 + 12 and 14 + 16); the
				// MACs are not swapped.
				Array.Copy(IP_B, 0, frame, 26, 4);
				Array.Copy(IP_A, 0, frame, 30, 4);
			}
			return frame;
		}

		public static byte[] Be16(int n)
		{
			// Only the low 16 bits of n are kept.
			return new byte[] { (byte) (n >> 8), (byte) n };
		}

		public static byte[] Be32(uint n)
		{
			return new byte[] { (byte) (n >> 24), (byte) (n >> 16), (byte) (n >> 8), (byte) n };
		}

		/// <summary> The DisplayValue of the first value of a layer with that field name </summary>
		public static string Value(Layer layer, string strField)
		{
			// First throws when no value has that field, so a missing field fails the test.
			return layer.DataValues.First(v => v.Field == strField).DisplayValue;
		}
	}
}
