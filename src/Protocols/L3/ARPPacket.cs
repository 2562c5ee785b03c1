using System;
using System.Text;
using RLA.Protocols.L2;

namespace RLA.Protocols.L3
{
	/// <summary>
	/// This class is used to encode and decode the native Address Resolution Protocol.
	/// It inherits from the Layer class so that we can encapsulate an Ethernet packet.
	/// </summary>
	public class ARPPacket : Layer3Packet {

		#region static-constructors
		/// <summary>
		/// Used to decode a byte array representing an ARP packet.  Returns
		/// a newly constructed ARPPacket packet object with it's layer data
		/// set to the encapsulated ARP packet.
		/// </summary>
		/// <param name="packet">A reference to a byte array that contains the Ethernet packet.</param>
		/// <param name="nPos">The position within the supplied byte array of where the ARP packet is stored.</param>
		/// <param name="nLen">The total length of the ARP packet.</param>
		public static ARPPacket ParseARPPacket(ref byte[] packet, uint nPos, uint nLen) {
			// The private constructor is reached only through this factory; the buffer is shared
			// by reference, not copied.
			return new ARPPacket(ref packet, nPos, nLen);
		}
		#endregion

		#region Constructors
		/// <summary>This constructor creates a blank ARPPacket object.</summary>
		public ARPPacket() : base() { }

		/// <summary>
		/// This constructor takes in the data array, the position within the data,
		/// and the length of the ARP packet.
		/// </summary>
		private ARPPacket(ref byte[] packet, uint nPos, uint nLen) : base(ref packet, nPos, nLen) { }
		#endregion

		#region Public-Properties
		/// <summary>
		/// The upper-level protocol name, always returns "ARP".
		/// </summary>
		public override String Name { get { return "ARP"; } }

		/// <summary>
		/// The IEEE 802 local network technology "code page".  This is
		/// used to determine what each hardware address means, e.g. 
		/// is code page 1, then each address field contains an Ethernet address.
		/// </summary>
		public uint HardwareType { get { return GetUIntAt(0, 16); } }

		/// <summary>
		/// Whether or not the address system used is a valid protocol
		/// on this machine.  It can also used to determine what each 
		/// address field contains.
		/// </summary>
		public uint ProtocolType { get { return GetUIntAt(16, 16); } }

		/// <summary>
		/// Specifies the length of hardware addresses on the network.
		/// This value should always be positive, and should be the
		/// length of hardware addressed used on a local network, e.g. 
		/// if you are on an Ethernet network, the length would be 6 bytes.
		/// </summary>
		public uint HardwareLen { get { return GetUIntAt(32, 8); } }

		/// <summary>
		/// Whether a protocol address is used or not so you can
		/// determine what each address field contains, e.g. if you
		/// are running IP, the value would definitely not be zero,
		/// it would be 4 for IP addresses, because this specifies the
		/// length of network protocol addresses.
		/// Should be non-zero.
		/// </summary>
		public uint ProtocolLen { get { return GetUIntAt(40, 8); } }

		/// <summary>
		/// Specifies the type of ARP packet it is.
		/// </summary>
		public uint Operation { get { return GetUIntAt(48, 16); } }

		/// <summary>
		/// Hardware address of the station that sent the ARP request or reply.
		/// </summary>
		public byte[] SenderHardwareAddr { get { return GetBytesAt(8, HardwareLen); } }

		/// <summary>
		/// Protocol address of the station that sent the ARP request or reply.
		/// </summary>
		public byte[] SenderProtocolAddr { get { return GetBytesAt(8 + HardwareLen, ProtocolLen); } }

		/// <summary>
		/// Hardware address of the station that is the target of this ARP packet.
		/// </summary>
		public byte[] TargetHardwareAddr { get { return GetBytesAt(8 + HardwareLen + ProtocolLen, HardwareLen); } }

		/// <summary>
		/// Protocol address of the station that is the target of this packet.
		/// </summary>
		public byte[] TargetProtocolAddr { get { return GetBytesAt(8 + HardwareLen * 2 + ProtocolLen, ProtocolLen); } }

		/// <summary>
		/// The Ethernet Type number specific to only ARP packets (0x0806).
		/// </summary>
		public override ushort EtherType { get { return 0x0806; } }

		/// <summary>
		/// Gets a byte-wise description of the available data fields
		/// provided by this packet.
		/// </summary>
		public override PacketDataField[] GetAllDataFields() {
			// Keys here must match the keys used in ParsePacket so each value finds its field
			// description.
			PacketDataField[] fields = new PacketDataField[9];
			fields[0] = new PacketDataField("htype", "H/Ware Type", PacketDataField.DATATYPE_NUMBER);
			fields[1] = new PacketDataField("ptype", "Prot Type", PacketDataField.DATATYPE_NUMBER);
			fields[2] = new PacketDataField("hlen", "H/Ware Len", PacketDataField.DATATYPE_NUMBER);
			fields[3] = new PacketDataField("plen", "Prot Len", PacketDataField.DATATYPE_NUMBER);
			fields[4] = new PacketDataField("oper", "Operation", PacketDataField.DATATYPE_NUMBER);
			fields[5] = new PacketDataField("sha", "Sender H/W", PacketDataField.DATATYPE_BYTEARRAY);
			fields[6] = new PacketDataField("spa", "Sender Prot", PacketDataField.DATATYPE_BYTEARRAY);
			fields[7] = new PacketDataField("tha", "Target H/W", PacketDataField.DATATYPE_BYTEARRAY);
			fields[8] = new PacketDataField("tpa", "Target Prot", PacketDataField.DATATYPE_BYTEARRAY);
			return fields;
		}
		#endregion

		#region Public-Methods
		/// <summary>
		/// Overriden to parse the encapsulated ARP packet.
		/// </summary>
		protected override bool ParsePacket() {
			// Operation is read once and reused for both the value and the description text.
			uint op = Operation;
			string opdesc = GetOperationDescription(op);

			PacketDataValue[] datavalues = new PacketDataValue[9];
			// Bit offsets are absolute within the whole buffer, so the layer start m_nPos is
			// converted to bits and the field offset added.
			datavalues[0] = new PacketDataValue("htype",  HardwareType, (int)m_nPos * 8, 16);
			datavalues[1] = new PacketDataValue("ptype",  ProtocolType, (int)m_nPos * 8 + 16, 16);
			datavalues[2] = new PacketDataValue("hlen",   HardwareLen,  (int)m_nPos * 8 + 32, 8);
			datavalues[3] = new PacketDataValue("plen",   ProtocolLen,  (int)m_nPos * 8 + 40, 8);
			datavalues[4] = new PacketDataValue("oper",   op,           (int)m_nPos * 8 + 48, 16, op + (opdesc != null ? " - " + opdesc : ""));
			// Addresses start at byte 8 (bit 64) after the fixed header; with Ethernet and IPv4
			// (hlen 6, plen 4) sha is bits 64-111 past the layer start.
			datavalues[5] = new PacketDataValue("sha", SenderHardwareAddr, (int)m_nPos * 8 + 64, (int)HardwareLen * 8, ToHardwareAddress(HardwareType, SenderHardwareAddr));
			// Each later address starts after the ones before it; for hlen 6, plen 4 this gives
			// byte offsets 8, 14, 18 and 24.
			datavalues[6] = new PacketDataValue("spa", SenderProtocolAddr, (int)(m_nPos + HardwareLen) * 8 + 64, (int)ProtocolLen * 8, ToProtocolAddress(ProtocolType, SenderProtocolAddr));
			datavalues[7] = new PacketDataValue("tha", TargetHardwareAddr, (int)(m_nPos + HardwareLen + ProtocolLen) * 8 + 64, (int)HardwareLen * 8, ToHardwareAddress(HardwareType, TargetHardwareAddr));
			datavalues[8] = new PacketDataValue("tpa", TargetProtocolAddr, (int)(m_nPos + HardwareLen * 2 + ProtocolLen) * 8 + 64, (int)ProtocolLen * 8, ToProtocolAddress(ProtocolType, TargetProtocolAddr));
			DataValues = datavalues;

			// Unknown operation codes fall back to the plain protocol name.
			Description = opdesc == null ? "ARP" : opdesc;
			return true;
		}

		/// <summary>
		/// Returns null for codes outside 1 to 9, which callers use to leave out the description.
		/// </summary>
		private static string GetOperationDescription(uint oper) {
			switch (oper) {
				case 1: return "ARP Request";
				case 2: return "ARP Reply";
				case 3: return "RARP Request";
				case 4: return "RARP Reply";
				case 5: return "DRARP Request";
				case 6: return "DRARP Reply";
				case 7: return "DRARP Error";
				case 8: return "InARP Request";
				case 9: return "InARP Reply";
				default: return null;
			}
		}

		/// <summary>
		/// The protocol type field shares the EtherType numbering, so the matching layer 3 class
		/// formats the address; otherwise raw hex is used.
		/// </summary>
		private static string ToProtocolAddress(uint nEtherType, byte[] byAddr) {
			Layer3Packet pckLayer3 = Protocol.FromEtherType(nEtherType);
			return (pckLayer3 != null ? pckLayer3.ToProtocolAddressString(byAddr, 0) : ToAnyAddress(byAddr));
		}

		private static string ToHardwareAddress(uint nHardwareType, byte[] byAddr) {
			// Hardware type 1 is Ethernet; any other type is shown as raw hex.
			return (nHardwareType == 1 ? new EthernetPacket().ToProtocolAddressString(byAddr) : ToAnyAddress(byAddr));
		}

		/// <summary>
		/// Hex digits are joined with no separator, e.g. bytes 0A 00 01 give "0A0001"; an empty
		/// array gives an empty string.
		/// </summary>
		private static string ToAnyAddress(byte[] byAddr) {
			StringBuilder sbOut = new StringBuilder();
			for (int i = 0; i < byAddr.Length; ++i)
				sbOut.AppendFormat("{0:X2}", byAddr[i]);
			return sbOut.ToString();
		}

		/// <summary>
		/// Overridden to return no value, because there are no addresses that
		/// we support for ARP packets in RLA.
		/// </summary>
		public override String GetDstAddress() { return "-"; }

		/// <summary>
		/// Overridden to return no value, because there are no addresses that
		/// we support for ARP packets in RLA.
		/// </summary>
		public override String GetSrcAddress() { return "-"; }
		#endregion
	}
}
