namespace RLA
{
	public abstract class Layer4Packet : Layer
	{
		protected Layer4Packet() { }

		protected Layer4Packet(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }

		/**
		 * Get the length of the data inside this packet, NOT including the headers
		 */
		public virtual uint GetDataLength()
		{
			return TotalLength - HeaderLength;
		}

		/**
		 * Get the data inside this packet, without the headers
		 */
		public virtual byte[] GetData()
		{
			uint nLen = TotalLength - HeaderLength;
			uint nPos = m_nPos + HeaderLength;

			// Returns null when the buffer holds fewer bytes than the stated data length, e.g. a
			// truncated capture.
			if (m_packet.Length - (long) nPos < nLen)
				return null;

			byte[] by = new byte[nLen];
			System.Array.Copy(m_packet, nPos, by, 0, by.Length);
			return by;
		}

		/**
		 * Get the source port.
		 * Example: 80
		 */
		public abstract int GetSrcPort();

		/**
		 * Get the destination port.
		 * Example: 80
		 */
		public abstract int GetDstPort();

		/**
		 * Get the length of this layer's header.
		 */
		public abstract override uint HeaderLength { get; }

		/**
		 * Get the IPv4 Protocol number for this layer-4 protocol.
		 */
		public abstract byte IPv4ProtocolNumber { get; }
	}
}
