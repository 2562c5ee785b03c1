using System;

namespace RLA.Protocols.L3
{
	/// <summary>
	/// IPv4 packet object.
	/// </summary>
	public class IPv4Packet : Layer3Packet
	{
		// Static method that creates a new IPv4 packet if there is enough information in the given packet.
		public static IPv4Packet ParseIPv4Packet( ref byte[] packet, uint nPos, uint nLen )
		{
			// This checks only that 20 bytes remain from nPos; nLen and the header length in IHL
			// are not checked against the buffer here.
			if ( packet.Length - nPos < MINLENGTH )
				return null;

			return new IPv4Packet( ref packet, nPos, nLen );
		}

		/// <summary>
		/// 20 bytes is the fixed IPv4 header without options, i.e. five 32 bit words.
		/// </summary>
		private static uint MINLENGTH = 20;

		/// <summary>
		/// Create a new IPv4 packet.
		/// </summary>
		public IPv4Packet()
		{
		}

		// Create a new IPv4 packet from a packet given.
		private IPv4Packet( ref byte[] packet, uint nPos, uint nLen )
			: base( ref packet, nPos, nLen )
		{
		}

		public override string Name
		{
			get { return "IPv4"; }
		}

		public override ushort EtherType
		{
			get { return 0x0800; }
		}



		public override string ToProtocolAddressString( byte[] byAddr, int nPos )
		{
			uint lAddr = 0;
			// This returns "-" rather than throwing when fewer than four bytes follow nPos.
			if ( byAddr.Length < nPos + 4 )
				return "-";

			for ( int nByte = 0; nByte < 4; ++nByte )
				lAddr |= ( ( (uint)byAddr[nByte + nPos] ) << ( ( 3 - nByte ) * 8 ) );
			return ToIPv4Address( lAddr );
		}

		/// <summary>
		/// Returns a list of all data fields that IPv4 packets may contain.
		/// </summary>
		public override PacketDataField[] GetAllDataFields()
		{
			// The internal names here must match the names given to PacketDataValue in ParsePacket
			// so that values line up with their definitions.
			PacketDataField[] fields = new PacketDataField[]
			{
					new PacketDataField( "version", "Version", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "headerlen", "Header Len", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "tos", "TOS", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "totallen", "Length", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "id", "ID", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "flags", "Flags", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "fragment", "Fragment", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "ttl", "TTL", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "protocol", "Protocol", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "checksum", "Checksum", PacketDataField.DATATYPE_NUMBER ),
					new PacketDataField( "srcip", "Src IP", PacketDataField.DATATYPE_STRING ),
					new PacketDataField( "dstip", "Dst IP", PacketDataField.DATATYPE_STRING ),
					new PacketDataField( "options", "Options", PacketDataField.DATATYPE_BYTEARRAY ),
			};
			return fields;
		}

		// Parses the packet's settings and stores them in accessible data values
		protected override bool ParsePacket()
		{
			string srcIP = ToIPv4Address( SourceAddress );
			string dstIP = ToIPv4Address( DestinationAddress );

			// Each value records a bit offset and width from the start of the whole buffer, so
			// m_nPos is in bytes and multiplied by 8. For example, with the header at byte 14, TTL
			// sits at 14*8+64 = 176, width 8.
			DataValues = new PacketDataValue[]
			{
					new PacketDataValue( "version", Version, (int)m_nPos*8,4),
					new PacketDataValue( "headerlen", IHL, (int)m_nPos*8+4,4),
					new PacketDataValue( "tos", TypeOfService, (int)m_nPos*8+8,8),
					new PacketDataValue( "totallen", TotalLength, (int)m_nPos*8+16,16),
					new PacketDataValue( "id", Identification, (int)m_nPos*8+32,16),
					new PacketDataValue( "flags", Flags, (int)m_nPos*8+48,3),
					new PacketDataValue( "fragment", FragmentOffset, (int)m_nPos*8+51,13),
					new PacketDataValue( "ttl", TimeToLive, (int)m_nPos*8+64,8),
					new PacketDataValue( "protocol", this.Protocol, (int)m_nPos*8+72,8),
					new PacketDataValue( "checksum", HeaderChecksum, (int)m_nPos*8+80,16),
					new PacketDataValue( "srcip", srcIP, (int)m_nPos*8+96,32),
					new PacketDataValue( "dstip", dstIP, (int)m_nPos*8+128,32),
					new PacketDataValue( "options", Options, (int)m_nPos*8+160,(int)(IHL > 5 ? IHL-5 : 0)*32),
			};

			// The addresses are formatted once and reused here, rather than being read from the
			// packet again.
			Description = "IPv4 " + srcIP + " ==> " + dstIP;
			return true;
		}

		// Returns the source address of this layer3 packet
		public override string GetSrcAddress()
		{
			return ToIPv4Address( SourceAddress );
		}

		// Returns the ultimate destination address of this layer3 packet
		public override string GetDstAddress()
		{
			return ToIPv4Address( DestinationAddress );
		}

		// Converts the given ip number to it's IPv4 string representation e.g. 127.0.0.1
		private static string ToIPv4Address( uint ip )
		{
			return ( string.Format( "{0:d}.{1:d}.{2:d}.{3:d}", ( ip >> 24 ) & 0xFF, ( ip >> 16 ) & 0xFF, ( ip >> 8 ) & 0xFF, ip & 0xFF ) );
		}

		/// <summary>
		/// Version (4 bits)
		/// </summary>
		public uint Version
		{
			// The offsets in the getters are relative to this header's start, unlike the absolute
			// offsets stored in DataValues.
			get { return GetUIntAt( 0 * 8, 4 ); }
		}

		/// <summary>
		/// IHL (4 bits) - Internet Header Length is the length of the internet header in 32 bit words
		/// </summary>
		public uint IHL
		{
			get { return GetUIntAt( ( 0 * 8 + 4 ), 4 ); }
		}

		/// <summary>
		/// Layer3 Normal header length in bytes
		/// </summary>
		public override uint HeaderLength
		{
			// For example, IHL 5 gives 20 bytes and IHL 15, the largest 4 bit value, gives 60
			// bytes.
			get { return IHL * 4; }
		}

		/// <summary>
		/// Type of Service (8 bits)
		/// </summary>
		public uint TypeOfService
		{
			get { return GetUIntAt( 1 * 8, 8 ); }
		}

		/// <summary>
		/// Total Length (16 bits)
		/// </summary>
		public override uint TotalLength
		{
			get { return GetUIntAt( 2 * 8, 16 ); }
		}

		/// <summary>
		/// Identification (16 bits)
		/// </summary>
		public uint Identification
		{
			get { return GetUIntAt( 4 * 8 + 0, 16 ); }
		}

		/// <summary>
		/// Flags (3 bits)
		/// </summary>
		public uint Flags
		{
			get { return GetUIntAt( 6 * 8 + 0, 3 ); }
		}

		/// <summary>
		/// Fragment Offset (13-bits)
		/// </summary>
		public uint FragmentOffset
		{
			get { return GetUIntAt( 6 * 8 + 3, 13 ); }
		}

		/// <summary>
		/// Time to Live (8 bits)
		/// </summary>
		public uint TimeToLive
		{
			get { return GetUIntAt( 8 * 8, 8 ); }
		}

		/// <summary>
		/// Protocol (8 bits)
		/// </summary>
		public uint Protocol
		{
			get { return GetUIntAt( 9 * 8, 8 ); }
		}

		/// <summary>
		/// Header Checksum (16 bits)
		/// </summary>
		public uint HeaderChecksum
		{
			get { return GetUIntAt( 10 * 8, 16 ); }
		}

		/// <summary>
		/// Source Address (32 bits)
		/// </summary>
		public uint SourceAddress
		{
			get { return GetUIntAt( 96, 32 ); }
		}

		/// <summary>
		/// Destination Address (32 bits)
		/// </summary>
		public uint DestinationAddress
		{
			get { return GetUIntAt( 128, 32 ); }
		}

		/// <summary>
		/// Options (some number of bits)
		/// </summary>
		public byte[] Options
		{
			// The options run from byte 20 up to the header length: with IHL 6 this is 4 bytes.
			// With IHL below 5 there are none.
			get { return GetBytesAt( 20, IHL > 5 ? (IHL - 5) * 4 : 0 ); }
		}

		
		/// <summary>
		/// Returns the number of data bytes after this packet (and presumably also including Layer 3 options)
		/// </summary>
		public override uint GetDataLength()
		{
			// For example, TotalLength 60 with IHL 5 leaves 40 bytes. If TotalLength is smaller
			// than the header, the uint result wraps.
			return TotalLength - IHL * 4;
		}

		// Returns the next layer4 packet within this packet. Returns null if none were found.
		public override Layer4Packet GetLayer4Packet()
		{
			uint posNext = m_nPos + HeaderLength;
			// If the header length reaches or passes the end of the captured buffer, no layer 4
			// packet is returned.
			if ( posNext >= m_packet.Length )
				return null;

			// The length passed on is taken from the header's TotalLength, not from the bytes
			// actually captured, so it can exceed what remains in the buffer.
			return RLA.Protocol.FromIPv4ProtocolNumber( this.Protocol, ref m_packet, posNext, TotalLength - HeaderLength );
		}
	}
}
