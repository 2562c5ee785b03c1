using System;

namespace RLA.Protocols.L4
{
	public class ICMPPacket : Layer4Packet
	{
		/// <summary>
		/// No length check is made, so a short buffer only fails when fields are read.
		/// </summary>
		public static ICMPPacket ParseICMPPacket(
			ref byte[] packet,
			uint nPos,
			uint nLen)
		{
			return new ICMPPacket(ref packet, nPos, nLen);
		}

		public ICMPPacket() : base() { }

		private ICMPPacket(ref byte[] packet,
			uint nPos,
			uint nLen) : base(ref packet, nPos, nLen) { }

		public override string Name { get { return "ICMP"; } }

		public override byte IPv4ProtocolNumber { get { return 1; } }

		/// <summary>
		/// The header is 8 bytes, the 64 bits within which ParsePacket reads its fields.
		/// </summary>
		public override uint HeaderLength { get { return 8; } }

		/// <summary>
		/// ICMP has no ports; -1 marks their absence.
		/// </summary>
		public override int GetSrcPort()
		{
			return -1;
		}

		public override int GetDstPort()
		{
			return -1;
		}

		public override PacketDataField[] GetAllDataFields()
		{
			return new PacketDataField[] {
				new PacketDataField("type", "Type", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("code", "Code", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("cksum", "Checksum", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("id", "ID", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("seq", "Sequence", PacketDataField.DATATYPE_NUMBER)
			};
		}

		/**
		 * Parse the packet and get descriptive strings
		 * for its code and type.
		 */
		protected override bool ParsePacket()
		{
			// Type is the first byte and code the second; both are read relative to this header.
			uint nType = GetUIntAt(0, 8);
			uint nCode = GetUIntAt(8, 8);
			string strTypeDescrip = GetTypeDescription(nType);
			string strCodeDescrip = GetCodeDescription(nType, nCode);

			PacketDataValue[] datavalues = new PacketDataValue[5];
			// Shows the number alone when the type is unknown, e.g. "0 - Echo Reply" versus "7".
			datavalues[0] = new PacketDataValue("type", nType, (int) (m_nPos * 8), 8, "" + nType + (strTypeDescrip != null ? " - " + strTypeDescrip : ""));
			datavalues[1] = new PacketDataValue("code", nCode, (int) (m_nPos * 8 + 8), 8, "" + nCode + (strCodeDescrip != null ? " - " + strCodeDescrip : ""));
			datavalues[2] = new PacketDataValue("cksum", GetUIntAt(16, 16), (int) m_nPos * 8 + 16, 16);
			datavalues[3] = new PacketDataValue("id", GetUIntAt(32, 16), (int) m_nPos * 8 + 32, 16);
			datavalues[4] = new PacketDataValue("seq", GetUIntAt(48, 16), (int) m_nPos * 8 + 48, 16);
			DataValues = datavalues;
			Description = "ICMP " + (strTypeDescrip != null ? strTypeDescrip : "[Unknown Type]");

			return true;
		}

		/**
		 * Get the description for this ICMP type.
		 * Returns null if the type is unknown.
		 */
		private static string GetTypeDescription(uint nType)
		{
			switch (nType)
			{
				case 0:
					return "Echo Reply";
				case 3:
					return "Destination Unreachable";
				case 4:
					return "Source Quench";
				case 5:
					return "Redirect Message";
				case 6:
					return "Alternate Host Address";
				case 8:
					return "Echo Request";
				case 9:
					return "Router Advertisement";
				case 10:
					return "Router Solicitation";
				case 11:
					return "Time Exceeded";
				case 12:
					return "Parameter Problem";
				case 13:
					return "Timestamp";
				case 14:
					return "Timestamp Reply";
				case 15:
					return "Information Request";
				case 16:
					return "Information Reply";
				case 17:
					return "Address Mask Request";
				case 18:
					return "Address Mask Reply";
				case 30:
					return "Traceroute";
				case 31:
					return "Datagram Conversion Error";
				case 32:
					return "Mobile Host Redirect";
				case 33:
					return "Where-Are-You";
				case 34:
					return "Here-I-Am";
				case 35:
					return "Mobile Registration Request";
				case 36:
					return "Mobile Registration Reply";
				case 37:
					return "Domain Name Request";
				case 38:
					return "Domain Name Reply";
				case 39:
					return "SKIP Algorithm Discovery";
				case 40:
					return "Photuris";
				case 41:
					return "Experimental";
				default:
					return null;
			}
		}

		/**
		 * Get the description for this ICMP code and type.
		 * Returns null if the type or code is unknown.
		 */
		private static string GetCodeDescription(uint nType, uint nCode)
		{
			// Combines type and code into one key, e.g. type 3 with code 1 becomes 0x301.
			switch ((nType << 8) | nCode)
			{
				case 0x300:
					return "Destination network unreachable";
				case 0x301:
					return "Destination host unreachable";
				case 0x302:
					return "Destination protocol unreachable";
				case 0x303:
					return "Destination port unreachable";
				case 0x304:
					return "Fragmentation required, and DF set";
				case 0x305:
					return "Source route failed";
				case 0x306:
					return "Destination network unknown";
				case 0x307:
					return "Destination host unknown";
				case 0x308:
					return "Source host isolated";
				case 0x309:
					return "Network administratively prohibited";
				case 0x30A:
					return "Host administratively prohibited";
				case 0x30B:
					return "Network unreachable for TOS";
				case 0x30C:
					return "Host unreachable for TOS";
				case 0x30D:
					return "Communication administratively prohibited";
				case 0x30E:
					return "Host precedence violation";
				case 0x30F:
					return "Precedence cutoff in effect";
				case 0x500:
					return "Redirect for network";
				case 0x501:
					return "Redirect for host";
				case 0x502:
					return "Redirect for TOS & network";
				case 0x503:
					return "Redirect for TOS & host";
				case 0x600:
					return "Alternate host address";
				case 0x900:
					return "Router advertisement";
				case 0x910:
					return "No route common traffic";
				case 0xB00:
					return "TTL exceeded in transit";
				case 0xB01:
					return "Fragment reassembly time exceeded";
				case 0xC00:
					return "Pointer indicates the error";
				case 0xC01:
					return "Missing a required option";
				case 0xC02:
					return "Bad length";
				case 0x2800:
					return "Bad SPI";
				case 0x2801:
					return "Authentication failed";
				case 0x2802:
					return "Decompression failed";
				case 0x2803:
					return "Decryption failed";
				case 0x2804:
					return "Need authentication";
				case 0x2805:
					return "Need authorization";
				default:
					return null;
			}
		}
	}
}
