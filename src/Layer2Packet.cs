namespace RLA
{
	/**
	 * A link-layer packet.
	 * Provides the ability to get the source and destination addresses, and
	 * to get the next-layer protocol.
	 */
	public abstract class Layer2Packet : Layer
	{
		protected Layer2Packet() { }

		protected Layer2Packet(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }


		/// <summary> Get whether this packet is complete. </summary>
		public abstract bool IsOK();

		/// <summary> Get this packet's source MAC address. </summary>
		public abstract string GetSrcAddress();

		/// <summary> Get this packet's destination MAC address. </summary>
		public abstract string GetDstAddress();

		/** Return the Layer3Packet contained within this packet.
		 */
		public abstract Layer3Packet GetLayer3Packet();
	}
}
