namespace RLA
{
	/// <summary>
	/// Maps header identifiers to the parser for the next layer up.
	/// </summary>
	public class Protocol
	{
		public static Layer3Packet FromEtherType(uint nEtherType)
		{
			switch (nEtherType)
			{
				case 0x0800:
					return new RLA.Protocols.L3.IPv4Packet();
				case 0x0806:
					return new RLA.Protocols.L3.ARPPacket();
				// 0x86dd falls through to null, so frames with that ethertype get no layer-3
				// packet.
				case 0x86dd:
				default:
					return null;
			}
		}
		public static Layer3Packet FromEtherType(
			uint nEtherType,
			ref byte[] byPacket,
			uint nPos,
			uint nLen)
		{
			switch (nEtherType)
			{
				case 0x0800:
					return RLA.Protocols.L3.IPv4Packet.ParseIPv4Packet(
						ref byPacket,
						nPos,
						nLen);
				case 0x0806:
					return RLA.Protocols.L3.ARPPacket.ParseARPPacket(
						ref byPacket,
						nPos,
						nLen);
				case 0x86dd:
				default:
					return null;
			}
		}
		public static Layer4Packet FromIPv4ProtocolNumber(
			uint nProtocol,
			ref byte[] byPacket,
			uint nPos,
			uint nLen)
		{
			switch (nProtocol)
			{
				case 1:
					return Protocols.L4.ICMPPacket.ParseICMPPacket(
						ref byPacket,
						nPos,
						nLen);
				case 2:
					return Protocols.L4.IGMPPacket.ParseIGMPPacket(
						ref byPacket,
						nPos,
						nLen);
				case 6:
					return Protocols.L4.TCPPacket.ParseTCPPacket(
						ref byPacket,
						nPos,
						nLen);
				case 17:
					return Protocols.L4.UDPPacket.ParseUDPPacket(
						ref byPacket,
						nPos,
						nLen);
				// Unrecognised protocol numbers still produce a packet object instead of null.
				default:
					return new UnknownLayer4Packet(
						ref byPacket,
						nPos,
						nLen);
			}
		}
		public static string ToIPv4Address(byte[] byAddr)
		{
			return ToIPv4Address(byAddr, 0);
		}
		public static string ToIPv4Address(byte[] byAddr, int nPos)
		{
			return new RLA.Protocols.L3.IPv4Packet().ToProtocolAddressString(byAddr, nPos);
		}
		public static string ToIPv6Address(byte[] byAddr)
		{
			return ToIPv6Address(byAddr, 0);
		}
		/// <summary>
		/// Address bytes are not decoded; the same placeholder is always returned.
		/// </summary>
		public static string ToIPv6Address(byte[] byAddr, int nPos)
		{
			return "[IPv6]";
		}
		public static string ToMACAddress(byte[] byAddr)
		{
			return new RLA.Protocols.L2.EthernetPacket().ToProtocolAddressString(byAddr);
		}
	}
}
