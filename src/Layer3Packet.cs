using System;

namespace RLA
{
	/// <summary>
	/// Layer 3 packets are any packets that have an "Ethernet Type" number
	/// asociated with them.  This is typically protocols like IP and ARP.
	/// These protocols are able to be the payload of an ethernet packet.
	/// </summary>
	public abstract class Layer3Packet : Layer
	{
		/// <summary>
		/// Gets the source protocol address string representation.
		/// </summary>
		public abstract string GetSrcAddress();

		/// <summary>
		/// Gets the destination protocol address string representation.
		/// </summary>
		public abstract string GetDstAddress();

		/// <summary>
		/// The Ethernet Type number that identifies this layer 3 packet.
		/// </summary>
		public abstract ushort EtherType { get; }

		#region Constructors
		/// <summary>See Layer constructor.</summary>
		protected Layer3Packet() : base() { }

		/// <summary>See Layer constructor.</summary>
		protected Layer3Packet(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }
		#endregion

		/// <summary>
		/// Converts a protocol level address into a human readable string.
		/// This should be overriden by any protocol layer packet that uses a
		/// non-standard address format (besides IP address).
		/// </summary>
		/// <param name="byAddr">Byte array containing the protocol address.</param>
		/// <param name="nPos">Position in the supplied byte array at which the protocol address can be found.</param>
		/// <returns>Protocol level address formatted into a string.</returns>
		public virtual string ToProtocolAddressString(byte[] byAddr, int nPos) { return null; }

		/// <summary>
		/// If this layer is of a transport protocol, this method returns the value of the layer length
		/// field contained in this layer.
		/// </summary>
		public virtual uint GetDataLength() { return 0; }

		/// <summary>
		/// Gets the transport layer packet of this layer.  If this layer is
		/// not a transport layer, a null reference will be returned.
		/// </summary>
		public virtual Layer4Packet GetLayer4Packet() { return null; }

	}
}
