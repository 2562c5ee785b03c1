using System.Linq;
using RLA;
using RLA.Protocols.L4;
using Xunit;
using static RLA.Tests.Frames;

namespace RLA.Tests
{
	/// <summary>
	/// Frames decoded through new Packet(bytes, time), as the sniffer makes them.
	/// </summary>
	public class DecodingTests
	{
		[Fact]
		public void TcpFrameDecodesEachLayer()
		{
			// The time argument is in microseconds, so 1500000 reads back as MsTime 1500.
			Packet p = new Packet(Tcp(40000, 80, 1000, TCPPacket.FLAGS_SYN | TCPPacket.FLAGS_ACK, "hi"), 1500000);

			Assert.Equal("TCP", p.ProtocolName);
			Assert.Equal(1500, p.MsTime);
			Assert.Equal("Ethernet 00-11-22-33-44-55 ==> 66-77-88-99-aa-bb", p.Layer2Packet.Description);
			Assert.Equal("66-77-88-99-aa-bb", Value(p.Layer2Packet, "dstmac"));
			// 2048 is the IPv4 EtherType 0x0800 shown in decimal.
			Assert.Equal("2048", Value(p.Layer2Packet, "ethertype"));

			Layer ip = p.Layer3Packet;
			Assert.Equal("IPv4 192.0.2.1 ==> 192.0.2.2", ip.Description);
			// The header length is counted in 32-bit words: 20 bytes with no options gives 5.
			Assert.Equal("5", Value(ip, "headerlen"));
			// 46 = 20 IPv4 header + 24 TCP header (20 plus 4 option bytes) + 2 data bytes.
			Assert.Equal("46", Value(ip, "totallen"));
			// Flags are the top 3 bits of byte 0x21 (001 = 1); the fragment offset is 0x0123 = 291
			// from the low 13 bits.
			Assert.Equal("1", Value(ip, "flags"));
			Assert.Equal("291", Value(ip, "fragment"));
			Assert.Equal("64", Value(ip, "ttl"));
			Assert.Equal("6", Value(ip, "protocol"));
			// The checksum is the fixed 0xbeef from Frames and is not recomputed.
			Assert.Equal("48879", Value(ip, "checksum"));

			TCPPacket tcp = (TCPPacket) p.Layer4Packet;
			Assert.Equal("TCP 40000 ==> 80 [SYN, ACK]", tcp.Description);
			// The relative numbering used by Dialogue is absent here; seq is the raw field.
			Assert.Equal("1000", Value(tcp, "seq"));
			Assert.Equal("7", Value(tcp, "ack"));
			// Data offset nibble 6 gives 6 * 4 = 24 bytes.
			Assert.Equal("24", Value(tcp, "headerlen"));
			// 18 = SYN (2) | ACK (16).
			Assert.Equal("18 - SYN, ACK", Value(tcp, "flags"));
			Assert.Equal("8192", Value(tcp, "window"));
			Assert.Equal("01020304", Value(tcp, "options"));
			Assert.Equal("hi", U.ToString(tcp.GetData()));
		}

		[Fact]
		public void IPv4HeaderLengthBelowFiveHasNoOptions()
		{
			// Unknown protocol 99 keeps this frame to the IPv4 layer alone.
			byte[] frame = IPv4(99, U.ToByteArray("xyz"));
			// Byte 14 is the first IPv4 byte after the 14-byte Ethernet header; 0x44 is version 4
			// with header length 4 words.
			frame[14] = 0x44;
			Packet p = new Packet(frame, 1);

			Assert.Equal("IPv4 192.0.2.1 ==> 192.0.2.2", p.Layer3Packet.Description);
			Assert.Equal("", Value(p.Layer3Packet, "options"));
		}

		[Fact]
		public void UdpFrameDecodes()
		{
			// Source 5353, destination 53, length 11 = 8-byte header + 3 data bytes, checksum
			// 0x1111 = 4369.
			byte[] udp = Be16(5353).Concat(Be16(53)).Concat(Be16(11)).Concat(Be16(0x1111)).Concat(U.ToByteArray("abc")).ToArray();
			Packet p = new Packet(IPv4(17, udp), 1);

			Assert.Equal("UDP", p.ProtocolName);
			Assert.Equal("UDP 5353 ==> 53", p.Layer4Packet.Description);
			Assert.Equal("11", Value(p.Layer4Packet, "length"));
			Assert.Equal("4369", Value(p.Layer4Packet, "cksum"));
			Assert.Equal("abc", U.ToString(p.Layer4Packet.GetData()));
		}

		[Fact]
		public void ArpRequestDecodes()
		{
			// Hardware type 1, protocol type 0x0800, address lengths 6 and 4, operation 1; the
			// target MAC is left as zeros.
			byte[] arp = new byte[] { 0, 1, 8, 0, 6, 4, 0, 1 }.Concat(MAC_A).Concat(IP_A).Concat(new byte[6]).Concat(IP_B).ToArray();
			Packet p = new Packet(Ethernet(0x0806, arp), 1);

			Assert.Equal("ARP", p.ProtocolName);
			// ARP has no layer 4, so its fields sit on the layer 3 packet.
			Assert.Null(p.Layer4Packet);
			Assert.Equal("ARP Request", p.Layer3Packet.Description);
			Assert.Equal("1 - ARP Request", Value(p.Layer3Packet, "oper"));
			Assert.Equal("00-11-22-33-44-55", Value(p.Layer3Packet, "sha"));
			Assert.Equal("192.0.2.1", Value(p.Layer3Packet, "spa"));
			Assert.Equal("00-00-00-00-00-00", Value(p.Layer3Packet, "tha"));
			Assert.Equal("192.0.2.2", Value(p.Layer3Packet, "tpa"));
		}

		[Fact]
		public void IcmpEchoRequestKeepsItsPayload()
		{
			byte[] payload = Enumerable.Range(0, 56).Select(i => (byte) i).ToArray();
			// Type 8, code 0, checksum 0x1234, id 1, seq 7, then 56 payload bytes.
			byte[] icmp = new byte[] { 8, 0, 0x12, 0x34, 0, 1, 0, 7 }.Concat(payload).ToArray();
			Packet p = new Packet(IPv4(1, icmp), 1);

			Assert.Equal("ICMP", p.ProtocolName);
			Assert.Equal("ICMP Echo Request", p.Layer4Packet.Description);
			Assert.Equal("8 - Echo Request", Value(p.Layer4Packet, "type"));
			Assert.Equal("1", Value(p.Layer4Packet, "id"));
			Assert.Equal("7", Value(p.Layer4Packet, "seq"));
			Assert.Equal(56U, p.Layer4Packet.GetDataLength());
			Assert.Equal(payload, p.Layer4Packet.GetData());
		}

		[Fact]
		public void IgmpV3QueryListsEverySource()
		{
			// Max resp code 0x8A is exponent 0, mantissa 10: (10 | 0x10) << 3 = 208; the frame ends at the last source
			byte[] igmp = { 0x11, 0x8A, 0, 0, 0, 0, 0, 0, 0x02, 125, 0, 2, 192, 0, 2, 7, 192, 0, 2, 8 };
			// Four option bytes make the IPv4 header 24 bytes, which the decoder must skip to find
			// IGMP.
			Packet p = new Packet(IPv4(2, igmp, new byte[] { 0x94, 0x04, 0, 0 }), 1);

			Assert.Equal("IGMP", p.ProtocolName);
			Assert.Equal("94040000", Value(p.Layer3Packet, "options"));
			Layer igmpLayer = p.Layer4Packet;
			Assert.Equal("IGMP Membership query", igmpLayer.Description);
			Assert.Equal("17 - Membership query", Value(igmpLayer, "type"));
			Assert.Equal("208", Value(igmpLayer, "maxresptime"));
			// QRV is the low 3 bits of byte 0x02 and QQIC is the next byte, 125.
			Assert.Equal("2", Value(igmpLayer, "qrv"));
			Assert.Equal("125", Value(igmpLayer, "qqit"));
			Assert.Equal(new[] { "192.0.2.7", "192.0.2.8" },
				igmpLayer.DataValues.Where(v => v.Field == "srcaddr").Select(v => v.DisplayValue));
		}

		[Fact]
		public void IgmpV3ReportListsItsGroupRecords()
		{
			byte[] igmp = { 0x22, 0, 0, 0, 0, 0, 0, 1, 4, 0, 0, 1, 239, 1, 2, 3, 192, 0, 2, 9 };
			Packet p = new Packet(IPv4(2, igmp), 1);

			Layer igmpLayer = p.Layer4Packet;
			Assert.Equal("IGMP Membership report", igmpLayer.Description);
			Assert.Equal("1", Value(igmpLayer, "numgroups"));
			Assert.Equal("4 - Filter-Mode-Change Record / CHANGE_TO_EXCLUDE_MODE", Value(igmpLayer, "group.type"));
			Assert.Equal("239.1.2.3", Value(igmpLayer, "group.mcaddr"));
			Assert.Equal("192.0.2.9", Value(igmpLayer, "group.srcaddr"));
		}

		[Fact]
		public void IgmpV2QueryPaddedToTheEthernetMinimumStaysV2()
		{
			byte[] igmp = { 0x11, 100, 0, 0, 239, 1, 2, 3 };
			// 18 zero bytes bring the frame to 14 + 20 + 8 + 18 = 60 bytes, while the IPv4 total
			// length still counts only the 8 IGMP bytes.
			Packet p = new Packet(IPv4(2, igmp).Concat(new byte[18]).ToArray(), 1);

			Assert.Equal("100", Value(p.Layer4Packet, "maxresptime"));
			Assert.Equal("239.1.2.3", Value(p.Layer4Packet, "groupip"));
			Assert.DoesNotContain(p.Layer4Packet.DataValues, v => v.Field == "qrv");
		}

		[Fact]
		public void IgmpQueryOfInvalidLengthSetsError()
		{
			// Ten bytes is too long for an 8-byte query and too short for the 12-byte v3 query
			// header.
			Packet p = new Packet(IPv4(2, new byte[10] { 0x11, 0, 0, 0, 0, 0, 0, 0, 0, 0 }), 1);

			Assert.Equal("IGMP", p.ProtocolName);
			Assert.Null(p.Layer4Packet.Description);
			Assert.StartsWith("Invalid packet length", p.Layer4Packet.Error);
		}

		[Fact]
		public void UnknownProtocolNumberKeepsItsData()
		{
			Packet p = new Packet(IPv4(99, U.ToByteArray("xyz")), 1);

			Assert.Equal("Unknown", p.ProtocolName);
			Assert.Equal("Unknown protocol, 3 bytes", p.Layer4Packet.Description);
			// The unknown payload is shown as upper-case hex of "xyz".
			Assert.Equal("78797A", Value(p.Layer4Packet, "data"));
		}
	}
}
