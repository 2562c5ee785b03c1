using System;
using System.Collections.Generic;

namespace RLA.Protocols.L4
{
	public class TCPPacket : Layer4Packet
	{
		public const uint FLAGS_FIN = 0x01;
		public const uint FLAGS_SYN = 0x02;
		public const uint FLAGS_RST = 0x04;
		public const uint FLAGS_PSH = 0x08;
		public const uint FLAGS_ACK = 0x10;
		public const uint FLAGS_URG = 0x20;
		public const uint FLAGS_ECE = 0x40;
		public const uint FLAGS_CWR = 0x80;

		private static readonly string[] FLAG_NAMES = {
			"FIN", "SYN", "RST", "PSH", "ACK", "URG", "ECE", "CWR"
		};

		/// <summary>
		/// 20 bytes is the TCP header without options.
		/// </summary>
		private static uint MINLENGTH = 20;

		/// <summary>
		/// Returns null when fewer than 20 bytes remain from nPos.
		/// </summary>
		public static TCPPacket ParseTCPPacket(
			ref byte[] packet,
			uint nPos,
			uint nLen)
		{
			if (packet.Length - nPos < MINLENGTH)
				return null;

			return new TCPPacket(ref packet, nPos, nLen);
		}

		public TCPPacket() : base() { }

		private TCPPacket(ref byte[] packet,
			uint nPos,
			uint nLen) : base(ref packet, nPos, nLen) { }

		public override string Name { get { return "TCP"; } }

		public override byte IPv4ProtocolNumber { get { return 6; } }

		public override int GetSrcPort()
		{
			return (int) GetUIntAt(0, 16);
		}

		public override int GetDstPort()
		{
			return (int) GetUIntAt(16, 16);
		}

		public uint SequenceNumber { get { return GetUIntAt(32, 32); } }

		public uint AcknowledgementNumber { get { return GetUIntAt(64, 32); } }

		/// <summary>
		/// Data offset (4 bits): the header length in 32 bit words.
		/// </summary>
		public uint DataOffset { get { return GetUIntAt(96, 4); } }

		/// <summary>
		/// The header length in bytes, e.g. data offset 5 gives 20.
		/// </summary>
		public override uint HeaderLength { get { return DataOffset * 4; } }

		public uint Flags { get { return GetUIntAt(104, 8); } }

		public uint Window { get { return GetUIntAt(112, 16); } }

		public uint Checksum { get { return GetUIntAt(128, 16); } }

		public uint UrgentPointer { get { return GetUIntAt(144, 16); } }

		/// <summary>
		/// The options run from byte 20 up to the header length.
		/// </summary>
		public byte[] Options { get { return GetBytesAt(20, HeaderLength - 20); } }

		public override PacketDataField[] GetAllDataFields()
		{
			return new PacketDataField[] {
				new PacketDataField("srcport", "Src Port", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("dstport", "Dst Port", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("seq", "Sequence", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("ack", "Acknowledgement", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("headerlen", "Header Len", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("flags", "Flags", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("window", "Window", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("cksum", "Checksum", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("urgent", "Urgent Pointer", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("options", "Options", PacketDataField.DATATYPE_BYTEARRAY)
			};
		}

		/// <summary>
		/// Bit offsets are absolute within the whole buffer, as in the other layers.
		/// </summary>
		protected override bool ParsePacket()
		{
			uint nFlags = Flags;
			string strFlags = GetFlagsDescription(nFlags);

			DataValues = new PacketDataValue[] {
				new PacketDataValue("srcport", GetSrcPort(), (int) m_nPos * 8, 16),
				new PacketDataValue("dstport", GetDstPort(), (int) m_nPos * 8 + 16, 16),
				new PacketDataValue("seq", SequenceNumber, (int) m_nPos * 8 + 32, 32),
				new PacketDataValue("ack", AcknowledgementNumber, (int) m_nPos * 8 + 64, 32),
				new PacketDataValue("headerlen", HeaderLength, (int) m_nPos * 8 + 96, 4),
				new PacketDataValue("flags", nFlags, (int) m_nPos * 8 + 104, 8, "" + nFlags + " - " + strFlags),
				new PacketDataValue("window", Window, (int) m_nPos * 8 + 112, 16),
				new PacketDataValue("cksum", Checksum, (int) m_nPos * 8 + 128, 16),
				new PacketDataValue("urgent", UrgentPointer, (int) m_nPos * 8 + 144, 16),
				new PacketDataValue("options", Options, (int) m_nPos * 8 + 160, (int) (HeaderLength - 20) * 8)
			};
			Description = "TCP " + GetSrcPort() + " ==> " + GetDstPort() + " [" + strFlags + "]";

			return true;
		}

		/**
		 * Name the flags that are set, e.g. 0x12 gives "SYN, ACK".
		 */
		private static string GetFlagsDescription(uint nFlags)
		{
			List<string> names = new List<string>();
			for (int i = 0; i < FLAG_NAMES.Length; ++i)
			{
				if ((nFlags & (1U << i)) != 0)
					names.Add(FLAG_NAMES[i]);
			}
			return String.Join(", ", names.ToArray());
		}
	}
}
