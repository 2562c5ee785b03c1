namespace RLA
{
	/// <summary>
	/// The payload of an IPv4 packet whose protocol number has no parser: all of it is data.
	/// </summary>
	public class UnknownLayer4Packet : Layer4Packet
	{
		public UnknownLayer4Packet(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }

		public override string Name { get { return "Unknown"; } }

		/// <summary>
		/// The protocol number is not known here; 255 is the reserved number.
		/// </summary>
		public override byte IPv4ProtocolNumber { get { return 255; } }

		public override uint HeaderLength { get { return 0; } }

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
				new PacketDataField("data", "Data", PacketDataField.DATATYPE_BYTEARRAY)
			};
		}

		protected override bool ParsePacket()
		{
			byte[] data = GetData();
			DataValues = new PacketDataValue[] {
				new PacketDataValue("data", data, (int) m_nPos * 8, data.Length * 8)
			};
			Description = "Unknown protocol, " + data.Length + " bytes";

			return true;
		}
	}
}
