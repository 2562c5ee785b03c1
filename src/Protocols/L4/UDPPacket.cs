namespace RLA.Protocols.L4
{
	public class UDPPacket : Layer4Packet
	{
		private static uint MINLENGTH = 8;

		/// <summary>
		/// Returns null when fewer than 8 bytes remain from nPos.
		/// </summary>
		public static UDPPacket ParseUDPPacket(
			ref byte[] packet,
			uint nPos,
			uint nLen)
		{
			if (packet.Length - nPos < MINLENGTH)
				return null;

			return new UDPPacket(ref packet, nPos, nLen);
		}

		public UDPPacket() : base() { }

		private UDPPacket(ref byte[] packet,
			uint nPos,
			uint nLen) : base(ref packet, nPos, nLen) { }

		public override string Name { get { return "UDP"; } }

		public override byte IPv4ProtocolNumber { get { return 17; } }

		public override uint HeaderLength { get { return 8; } }

		public override int GetSrcPort()
		{
			return (int) GetUIntAt(0, 16);
		}

		public override int GetDstPort()
		{
			return (int) GetUIntAt(16, 16);
		}

		/// <summary>
		/// Length (16 bits) of header and data, as the datagram states it.
		/// </summary>
		public uint Length { get { return GetUIntAt(32, 16); } }

		public uint Checksum { get { return GetUIntAt(48, 16); } }

		public override PacketDataField[] GetAllDataFields()
		{
			return new PacketDataField[] {
				new PacketDataField("srcport", "Src Port", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("dstport", "Dst Port", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("length", "Length", PacketDataField.DATATYPE_NUMBER),
				new PacketDataField("cksum", "Checksum", PacketDataField.DATATYPE_NUMBER)
			};
		}

		protected override bool ParsePacket()
		{
			DataValues = new PacketDataValue[] {
				new PacketDataValue("srcport", GetSrcPort(), (int) m_nPos * 8, 16),
				new PacketDataValue("dstport", GetDstPort(), (int) m_nPos * 8 + 16, 16),
				new PacketDataValue("length", Length, (int) m_nPos * 8 + 32, 16),
				new PacketDataValue("cksum", Checksum, (int) m_nPos * 8 + 48, 16)
			};
			Description = "UDP " + GetSrcPort() + " ==> " + GetDstPort();

			return true;
		}
	}
}
