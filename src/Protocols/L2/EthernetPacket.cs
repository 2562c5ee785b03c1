using System;

namespace RLA.Protocols.L2
{
	/**
	 * Ethernet frame.
	 */
	public class EthernetPacket : Layer2Packet
	{
		private static uint MINLENGTH = 14;

		/**
		 * Attempt to parse an ethernet packet.
		 * Note that we are lenient here in order to run the broadest
		 * range of unit tests.
		 */
		public static EthernetPacket ParseEthernetPacket(
			ref byte[] packet, uint nPos, uint nLen)
		{
			// Only rejects buffers shorter than the 14-byte header; nLen is not checked against
			// the buffer length.
			if (packet.Length + nPos < MINLENGTH)
				return null;
			else
				return new EthernetPacket(ref packet, nPos, nLen);
		}

		public EthernetPacket() : base() { }

		/**
		 * Create an ethernet packet wrapper around a byte array.
		 * This constructor assumes that the byte array is already
		 * well-formed.
		 */
		private EthernetPacket(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }

		public override PacketDataField[] GetAllDataFields()
		{
			return new PacketDataField[] {
				new PacketDataField("srcmac", "Src MAC", PacketDataField.DATATYPE_STRING),
				new PacketDataField("dstmac", "Dst MAC", PacketDataField.DATATYPE_STRING),
				new PacketDataField("ethertype", "Ethertype", PacketDataField.DATATYPE_NUMBER)
			};
		}

		/// <summary>
		/// Fields are listed in wire order: destination MAC at bit 0, source at bit 48, ethertype
		/// at bit 96, all offset by this frame's position.
		/// </summary>
		protected override bool ParsePacket()
		{
			long lSrcAddress = GetSrcAddressLong();
			long lDstAddress = GetDstAddressLong();
			string strSrcAddress = ToMacAddress(lSrcAddress);
			string strDstAddress = ToMacAddress(lDstAddress);

			PacketDataValue[] datavalues = new PacketDataValue[3];
			datavalues[0] = new PacketDataValue("dstmac", lDstAddress, (int) m_nPos * 8, 48, strDstAddress);
			datavalues[1] = new PacketDataValue("srcmac", lSrcAddress, (int) m_nPos * 8 + 48, 48, strSrcAddress);
			datavalues[2] = new PacketDataValue("ethertype", EtherType, (int) m_nPos * 8 + 96, 16);
			DataValues = datavalues;
			Description = "Ethernet " + strSrcAddress + " ==> " + strDstAddress;

			return true;
		}

		/**
		 * Get the source address as a long.
		 */
		private long GetSrcAddressLong()
		{
			// The source address follows the 6-byte destination address, so it starts at bit 48.
			return (long) GetULongAt(48, 48);
		}

		/**
		 * Get the destination address as a long.
		 */
		private long GetDstAddressLong()
		{
			return (long) GetULongAt(0, 48);
		}

		/**
		 * Get the source address as a string in the format AA-BB-CC-DD-EE-FF.
		 */
		public override string GetSrcAddress()
		{
			return ToMacAddress(GetSrcAddressLong());
		}

		/**
		 * Get the destination address as a string in the format AA-BB-CC-DD-EE-FF.
		 */
		public override string GetDstAddress()
		{
			return ToMacAddress(GetDstAddressLong());
		}

		/**
		 * Return that the length of the header is 14.
		 */
		public override uint HeaderLength
		{
			get { return 14; }
		}

		/** Get the name of this layer */
		public override string Name { get { return "Ethernet"; } }

		/* Get the ethertype as an unsigned int. */
		private uint EtherType
		{
			get { return GetUIntAt(12 * 8, 16); }
		}

		/* Convert a 6-byte array into a dash-delimited string of hex bytes. */
		public string ToProtocolAddressString(byte[] byAddr)
		{
			// Packs six bytes big-endian, e.g. 00 11 22 33 44 55 becomes 0x001122334455.
			ulong lAddr = 0;

			// Arrays shorter than six bytes give "-" rather than throwing.
			if (byAddr.Length < 6)
				return "-";

			for (int i = 0; i < 6; ++i)
				lAddr |= ((ulong) byAddr[i]) << (5 - i) * 8;

			return ToMacAddress((long) lAddr);
		}

		/**
		 * Return a string in the format AA-BB-CC-DD-EE-FF, given a 48-bit
		 * number.
		 * We need to split this into six octets and convert each to a
		 * two-character hex string.
		 */
		private static string ToMacAddress(long addr)
		{
			// Takes octets from the most significant end: i = 0 shifts right by 40 bits and i = 5
			// by 0.
			object[] args = new object[6];
			for (int i = 0; i < args.Length; ++i)
				args[i] = (addr >> ((6 - (i + 1)) * 8)) & 0xFF; //Last mask is for sign escape

			return String.Format("{0:x2}-{1:x2}-{2:x2}-{3:x2}-{4:x2}-{5:x2}", args);
		}

		/* Check whether a packet is probably correctly formed,
		 * by checking that its addresses can be read. */
		public override bool IsOK()
		{
			return GetSrcAddress() != null && GetDstAddress() != null;
		}

		/**
		 * If there is a Layer3Packet contained inside this packet, retrieve it.
		 */
		public override Layer3Packet GetLayer3Packet()
		{
			// The inner packet starts at HeaderLength (14) from the buffer start, so this assumes
			// the frame begins at offset 0, as Packet constructs it.
			return Protocol.FromEtherType(EtherType, ref m_packet, HeaderLength, TotalLength - HeaderLength);
		}
	}
}
