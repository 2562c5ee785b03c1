using System;
using System.Collections.Generic;

namespace RLA.Protocols.L4
{
	/// <summary>
	/// IGMP header parser. Offsets passed to GetUIntAt are bit offsets from the start of the IGMP
	/// header, and GetBytesAt takes byte offsets. The positions stored in each PacketDataValue add
	/// m_nPos * 8, which makes them absolute in the captured buffer.
	/// </summary>
	public class IGMPPacket : Layer4Packet
    {
		public static IGMPPacket ParseIGMPPacket(ref byte[] packet, uint nPos, uint nLen)
		{
			return new IGMPPacket(ref packet, nPos, nLen);
		}
		
		public IGMPPacket() {}
		
		private IGMPPacket(ref byte[] packet, uint nPos, uint nLen)
			: base(ref packet, nPos, nLen)
		{}
		
		
		public override string Name
		{
			get { return "IGMP"; }
		}
		
		public override byte IPv4ProtocolNumber
		{
			// i'm not even sure this is the right spot to return this (pretty sure it is, though)
			get { return 0x02; }
		}
		
		/// <summary>
		/// Every byte from the IGMP start to the end of the captured buffer counts as header, so
		/// nothing is left as payload above this layer.
		/// </summary>
		public override uint HeaderLength
		{
			// just whine ;)
			get { return (uint)m_packet.Length - m_nPos; }
		}
		
		/// <summary>
		/// IGMP has no ports. -1 means none, and HTTPProtocol's host fallback treats a negative
		/// port as absent.
		/// </summary>
		public override int GetSrcPort()
		{
			return -1;
		}
		
		public override int GetDstPort()
		{
			return -1;
		}
		
		/// <summary>
		/// These names are the keys that ParsePacket uses. The "group." fields repeat per group
		/// record and are indexed by {record, source}.
		/// </summary>
		public override PacketDataField[] GetAllDataFields()
		{
			return new PacketDataField[] {				
				new PacketDataField("type", "Type", PacketDataField.DATATYPE_NUMBER,
					"The IGMP packet type code.\r\n" +
					"\r\n" +
					"17 = Membership query\r\n" +
					"34 = Membership report"
				),
				new PacketDataField("maxrespcode", "Max Resp Code", PacketDataField.DATATYPE_NUMBER,
					"The IGMP max response code, which defines the maximum time allowed before " +
					"sending a report. For IGMPv1 and IGMPv2 queries this is set to zero."
				),
				new PacketDataField("maxresptime", "Max Resp Time", PacketDataField.DATATYPE_NUMBER,
					"The IGMP max response time, which is defined in the packet by the Max Response Code."
				),
				new PacketDataField("cksum", "Checksum", PacketDataField.DATATYPE_NUMBER,
					"IGMP checksum to ensure data accuracy. Calculated as the 16-bit one's complement " +
					"of the one's complement sum of the whole IGMP message."
				),
				new PacketDataField("groupip", "Group Address", PacketDataField.DATATYPE_STRING,
					"The IGMP multicast address being queried (set to zero for a General Query)."
				),
				new PacketDataField("resv", "Reserved", PacketDataField.DATATYPE_NUMBER,
					"Reserved for future use"
				),
				new PacketDataField("s", "S Flag", PacketDataField.DATATYPE_NUMBER,
					"The IGMP S-Flag.\r\n" +
					"\r\n" +
					"1 = Suppress router-side processing\r\n" +
					"0 = Do not suppress router-side processing"
				),
				new PacketDataField("qrv", "Querier Robustness", PacketDataField.DATATYPE_NUMBER,
					"The IGMP Querier's Robustness Variable, which indicates on a scale of 1 " +
					"through 7 how susceptible to packet loss the querier is known to be."
				),
				new PacketDataField("qqic", "Querier Interval Code", PacketDataField.DATATYPE_NUMBER,
					"The IGMP Querier's Query Interval Code, which defines the number of seconds "+
					"between General Queries that the querier will send."
				),
				new PacketDataField("qqit", "Querier Interval Time", PacketDataField.DATATYPE_NUMBER,
					"The IGMP Querier's Query Interval Time, which defines the number of seconds "+
					"between General Queries that the querier will send. It is defined in the packet " +
					"by the Querier's Query Interval Code value."
				),
				new PacketDataField("numsources", "Num Sources", PacketDataField.DATATYPE_NUMBER,
					"The IGMP number of sources, which indicates how many source addresses are mentioned "+
					"in the packet."
				),
				new PacketDataField("numgroups", "Num Group Recs", PacketDataField.DATATYPE_NUMBER,
					"The number of IGMP Group Records that this packet contains."
				),
				new PacketDataField("srcaddr", "Source Address", PacketDataField.DATATYPE_NUMBER,
					"An IGMP Source IP address."
				),
				new PacketDataField("group.type", "Type", PacketDataField.DATATYPE_NUMBER,
					"The IGMP Group Record type.\r\n" +
					"\r\n" +
					"1 = Current-State Record / MODE_IS_INCLUDE\r\n" +
					"2 = Current-State Record / MODE_IS_EXCLUDE\r\n" +
					"3 = Filter-Mode-Change Record / CHANGE_TO_INCLUDE_MODE\r\n" +
					"4 = Filter-Mode-Change Record / CHANGE_TO_EXCLUDE_MODE\r\n" +
					"5 = Source-List-Change Record / ALLOW_NEW_SOURCES\r\n" +
					"6 = Source-List-Change Record / BLOCK_OLD_SOURCES"
				),
				new PacketDataField("group.auxlen", "Aux Data Len", PacketDataField.DATATYPE_NUMBER,
					"The number of 4-byte blocks taken up by the auxiliary data portion at the end of this packet."
				),
				new PacketDataField("group.numsources", "Num Sources", PacketDataField.DATATYPE_NUMBER,
					"The IGMP group record number of sources, which indicates how many source addresses "+
					"are mentioned in the group record."
				),
				new PacketDataField("group.mcaddr", "Multicast IP", PacketDataField.DATATYPE_STRING,
					"The multicast IP address that this group record refers to."
				),
				new PacketDataField("group.srcaddr", "Source IP", PacketDataField.DATATYPE_STRING,
					"An IGMP Group Record source IP address"
				),
				new PacketDataField("group.aux", "Aux Data", PacketDataField.DATATYPE_BYTEARRAY,
					"Auxiliary data added to this group record"
				)
			};
		}
		
		protected override bool ParsePacket()
		{
			/* parse the header - the first 4 bytes are the same in each packet
			 * (versions 1 through 3, of course) */
			
			uint nType = this.GetUIntAt(0, 8);
			// This is null for any type other than 0x11 and 0x22. Such packets keep only the type
			// value and get the plain "IGMP" description at the end.
			string sTypeDescription = GetTypeDescription(nType);
			
			List<PacketDataValue> dataValues = new List<PacketDataValue>();
			
			// type code only exists on 1st and 4th numbers on the 1st row of 32 bits,
			// which is why the bit offset is always m_nPos * 8
			dataValues.Add(new PacketDataValue(
				"type", nType, (int)(m_nPos * 8), 8,
				"" + nType + (sTypeDescription != null ? " - " + sTypeDescription : "")
			));
			
			
			// 0x11 = 17 and 0x22 = 34, the two type codes listed in the field help.
			if (nType == 0x11)
			{
				/*
				 * MEMBERSHIP QUERY
				 */
				
				// next a one-byte max resp code is stored which is either a number of seconds
				// or represents an exponent with a prefix and mantissa.  if the most significant
				// bit is 0, this is a number of seconds, otherwise it is (1 + suffix) * (2 ^ nexp)
				uint nMaxRespCode = this.GetUIntAt(8, 8);
				// calculate the respcode - algorithm given in RFC 3376 Section 4.1.1
				uint nMaxRespTime = (nMaxRespCode < 0x80 ?
					nMaxRespCode :
					((this.GetUIntAt(12, 4) | 0x10)//qqi mantissa
						// exponent
					 << ((int)this.GetUIntAt(9, 3) + 3))
				);
				
				
				// the IGMP version is uncertain, but this next part indicates it
				// we start with v3, step down to 2 or 1 or as required
				uint nIgmpVer = 3;
				// Queries take their length from m_nLen, while reports below use the remainder of
				// the buffer.
				uint nPktLen = m_nLen;
				
				// Lengths 0-7 and 9-11 are rejected. Exactly 8 means v1 or v2, and 12 or more
				// means v3.
				if (nPktLen != 8 && nPktLen < 12)
				{
					Error = "Invalid packet length: RFC 3376 requires v1/2 IGMP packets to be 8 bytes in length, "+
						"and v3 packets to be >=12 bytes in length";
					return false;
				}
				else if (nPktLen == 8)
				{
					// assume version 2 or 1.
					// v0 is a General Query, and v>0 specifies a group address, but still Query type
					nIgmpVer = (uint)(nMaxRespCode == 0 ? 1 : 2);
				}
				
				
				// num of source addresses
				// next:		*num_source_addresses
				// specify large endian byte order
				uint nqqic = nIgmpVer == 3 ? this.GetUIntAt(72, 8) : 0;
				// For v1 and v2, nqqic is 0, so the exponent branch and its read past byte 8 never
				// run. Example: qqic 0x90 gives (0 | 0x10) << (1 + 3) = 256.
				uint nqqi = (nqqic < 128 ? nqqic : (((this.GetUIntAt(76, 4) | 0x10)//qqi mantissa
								// exponent
								<< ((int)this.GetUIntAt(73, 3) + 3))));
				uint nNumSources = nIgmpVer == 3 ? this.GetUIntAt(80, 16) : 0;
				
				dataValues.Add(new PacketDataValue("maxrespcode", nMaxRespCode, (int)m_nPos * 8 +  8, 8));
				// The derived time is shown over the same 8 bits as the code it comes from; qqit
				// below does the same over qqic.
				dataValues.Add(new PacketDataValue("maxresptime", nMaxRespTime, (int)m_nPos * 8 +  8, 8));
				dataValues.Add(new PacketDataValue("cksum", this.GetUIntAt(16, 16), (int)m_nPos * 8 + 16, 16));
				dataValues.Add(new PacketDataValue("groupip", Protocol.ToIPv4Address(this.GetBytesAt(4, 4)), (int)m_nPos * 8 + 32, 32));
				
				if (nIgmpVer == 3)
				{
					// The v3 query fields start at bit 64, the byte right after the group address.
					dataValues.Add(new PacketDataValue("resv", this.GetUIntAt(64, 4), (int)m_nPos * 8 + 64, 4));
					dataValues.Add(new PacketDataValue("s", this.GetUIntAt(68, 1), (int)m_nPos * 8 + 68, 1));
					dataValues.Add(new PacketDataValue("qrv", this.GetUIntAt(69, 3), (int)m_nPos * 8 + 69, 3));
					dataValues.Add(new PacketDataValue("qqic", nqqic, (int)m_nPos * 8 + 72, 8));
					dataValues.Add(new PacketDataValue("qqit", nqqi, (int)m_nPos * 8 + 72, 8));
					dataValues.Add(new PacketDataValue("numsources", nNumSources, (int)m_nPos * 8 + 80, 16));
					
					// The loop stops at the end of the captured buffer, so a Num Sources larger
					// than the data lists only the addresses that fit. Source i sits at byte 12 +
					// 4i and needs m_nPos + 16 + 4i bytes in the buffer.
					for (uint i = 0; i < nNumSources && (m_nPos + 12 + (i + 1) * 4) <= m_packet.Length; i++)
						dataValues.Add(new PacketDataValue(
							"srcaddr", Protocol.ToIPv4Address(this.GetBytesAt(12 + i * 4, 4)),
							(int)m_nPos * 8 + 96 + (int)(i * 32), 32, new uint[] {i}
						));
				}
				
				this.Description = "IGMP " + sTypeDescription;
			}
			else if (nType == 0x22)
			{
				/*
				 * MEMBERSHIP REPORT
				 */
				
				uint nPktBits = ((uint)m_packet.Length - m_nPos) * 8;
				
				// The full 8-byte report header must be present, because numgroups is read from
				// bits 48-63.
				if (nPktBits < 64)
				{
					Error = "Invalid packet length: RFC 3376 requires v3 membership reports to be >=8 bytes in length";
					return false;
				}
				
				uint nNumGroupRecords = this.GetUIntAt(48, 16);
				
				
				dataValues.Add(new PacketDataValue("resv", this.GetUIntAt(8, 8), (int)m_nPos * 8 + 8, 8));
				dataValues.Add(new PacketDataValue("cksum", this.GetUIntAt(16, 16), (int)m_nPos * 8 + 16, 16));
				// The second reserved field reuses the "resv" name, and index 1 tells it apart
				// from the first.
				dataValues.Add(new PacketDataValue("resv", this.GetUIntAt(32, 16), (int)m_nPos * 8 + 32, 16, new uint[] {1}));
				dataValues.Add(new PacketDataValue("numgroups", nNumGroupRecords, (int)m_nPos * 8 + 48, 16));
				
				// i is a bit offset from the IGMP start, and group records begin at byte 8. Every
				// step below is a multiple of 8, so i / 8 is always an exact byte offset.
				uint i = 64;
				
				// parse each group record
				for (uint g = 0; g < nNumGroupRecords && i + 64 <= nPktBits; g++)
				{
					// Each record starts with 64 fixed bits: type, aux length, source count and
					// multicast address. The loop guard ensures all of them lie inside the buffer.
					uint nGroupType = this.GetUIntAt(i, 8), nAuxDataLen = this.GetUIntAt(i + 8, 8), nNumSources = this.GetUIntAt(i + 16, 16);
					
					// Per-record values use index {g, 0}, and each source address uses {g, a}.
					dataValues.Add(new PacketDataValue("group.type", nGroupType, (int)(m_nPos * 8 + i), 8, new uint[] {g, 0}, ""+nGroupType+" - "+GetGroupTypeDescription(nGroupType)));
					i += 8;
					dataValues.Add(new PacketDataValue("group.auxlen", nAuxDataLen, (int)(m_nPos * 8 + i), 8, new uint[] {g, 0}));
					i += 8;
					dataValues.Add(new PacketDataValue("group.numsources", nNumSources, (int)(m_nPos * 8 + i), 16, new uint[] {g, 0}));
					i += 16;
					dataValues.Add(new PacketDataValue("group.mcaddr", Protocol.ToIPv4Address(this.GetBytesAt(i / 8, 4)), (int)(m_nPos * 8 + i), 32, new uint[] {g, 0}));
					i += 32;
					
					// get the source addresses
					for (uint a = 0; a < nNumSources && i + 32 <= nPktBits; a++)
					{
						// Sources are read only while a whole 32 bits remain, so a truncated
						// record yields fewer addresses than it declares.
						dataValues.Add(new PacketDataValue("group.srcaddr", Protocol.ToIPv4Address(this.GetBytesAt(i / 8, 4)), (int)(m_nPos * 8 + i), 32, new uint[] {g, a}));
						i += 32;
					}
					
					// get the auxiliary data, whose length counts 32-bit words
					if (nAuxDataLen * 32 > nPktBits - i)
						break;
					// Aux length counts 32-bit words, so aux len 2 is 8 bytes (64 bits). When the
					// aux data does not fit, the break above ends parsing of this record and all
					// later ones. i never exceeds nPktBits at that check, so the subtraction
					// cannot wrap.
					dataValues.Add(new PacketDataValue("group.aux", this.GetBytesAt(i / 8, nAuxDataLen * 4), (int)(m_nPos * 8 + i), (int)(nAuxDataLen * 32), new uint[] {g, 0}));
					i += nAuxDataLen * 32;
				}
				
				this.Description = "IGMP " + sTypeDescription;
			}
			
			// Unknown types still parse successfully, carrying just the type field.
			if (sTypeDescription == null)
				Description = "IGMP";
			DataValues = dataValues.ToArray();
			
			return true;
		}
		
		private static string GetTypeDescription(uint nType)
		{
			switch (nType)
			{
				case 0x11: return "Membership query";
				case 0x22: return "Membership report";
			}
			
			return null;
		}
		
		
		private static string GetGroupTypeDescription(uint nType)
		{
			switch (nType)
			{
				case 1: return "Current-State Record / MODE_IS_INCLUDE";
				case 2: return "Current-State Record / MODE_IS_EXCLUDE";
				case 3: return "Filter-Mode-Change Record / CHANGE_TO_INCLUDE_MODE";
				case 4: return "Filter-Mode-Change Record / CHANGE_TO_EXCLUDE_MODE";
				case 5: return "Source-List-Change Record / ALLOW_NEW_SOURCES";
				case 6: return "Source-List-Change Record / BLOCK_OLD_SOURCES";
			}
			
			return null;
		}
    }
}
