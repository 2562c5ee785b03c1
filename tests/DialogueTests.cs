using RLA;
using RLA.Protocols.L4;
using Xunit;
using static RLA.Tests.Frames;

namespace RLA.Tests
{
	/// <summary>
	/// Client 192.0.2.1:40000 talks to server 192.0.2.2:80; packet times are given in milliseconds.
	/// </summary>
	public class DialogueTests
	{
		private static Packet Client(uint nSeq, uint nFlags, string strData, ulong lMs)
		{
			// Packets take microseconds; these helpers take milliseconds.
			return new Packet(Tcp(40000, 80, nSeq, nFlags, strData), lMs * 1000);
		}

		private static Packet Server(uint nSeq, uint nFlags, string strData, ulong lMs)
		{
			// Swaps the IP addresses as well as the ports.
			return new Packet(Tcp(80, 40000, nSeq, nFlags, strData, true), lMs * 1000);
		}

		[Fact]
		public void SegmentsArePutTogetherBySequenceNumber()
		{
			Dialogue d = new Dialogue(Client(100, TCPPacket.FLAGS_SYN, "", 1));
			d.AddPacket(Client(100, TCPPacket.FLAGS_SYN, "", 1));
			d.AddPacket(Server(5000, TCPPacket.FLAGS_SYN | TCPPacket.FLAGS_ACK, "", 2));

			// "GET / HTTP/1.1\r\n\r\n" is bytes 1 to 18; its second part comes first
			d.AddPacket(Client(109, TCPPacket.FLAGS_ACK, "TP/1.1\r\n\r\n", 3));
			// Bytes 1 to 8 are still missing, so there is no stream yet.
			Assert.Empty(d.GetStreamData(true));
			// Zero means not found; the match lies beyond the gap.
			Assert.Equal(0U, d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"), 0, true));
			Assert.Equal(3, d.GetTimeForByte(18, true));
			// Zero is returned for a byte not yet received.
			Assert.Equal(0, d.GetTimeForByte(8, true));

			d.AddPacket(Client(101, TCPPacket.FLAGS_ACK, "GET / HT", 4));
			// A repeated segment is kept once, as first seen
			d.AddPacket(Client(101, TCPPacket.FLAGS_ACK, "XXXXXXXX", 5));

			// Sequence numbers are relative to the SYN: 101 after a SYN at 100 is byte 1.
			Assert.Equal(1U, d.FirstSeqClientToServer);
			Assert.Equal("GET / HTTP/1.1\r\n\r\n", U.ToString(d.GetStreamData(true)));
			// Both bounds are inclusive: bytes 7 to 10 are "HTTP".
			Assert.Equal("HTTP", U.ToString(d.GetStreamData(true, 7, 10)));
			Assert.Equal(4, d.GetTimeForByte(1, true));
			Assert.Equal(0, d.GetTimeForByte(19, true));
			// The result is the sequence number of the last byte of the match: "\r\n" "\r\n"
			// occupies bytes 15 to 18.
			Assert.Equal(18U, d.GetSeqForFirstInstanceOf(U.ToByteArray("\r\n\r\n"), 0, true));
			// Searching from byte 2 skips the "GET" at byte 1.
			Assert.Equal(0U, d.GetSeqForFirstInstanceOf(U.ToByteArray("GET"), 2, true));

			d.AddPacket(Server(5001, TCPPacket.FLAGS_ACK, "HTTP/1.1 200 OK\r\n", 6));
			Assert.Equal(1U, d.FirstSeqServerToClient);
			Assert.Equal(5U, d.GetSeqForFirstInstanceOf(U.ToByteArray("HTTP/"), 0, false));
			Assert.Equal(6, d.GetTimeForByte(5, false));
			// 119 is the next byte after the 18 sent.
			Assert.True(d.IsClientToServer(Client(119, TCPPacket.FLAGS_ACK, "", 7)));
			Assert.False(d.IsClientToServer(Server(5018, TCPPacket.FLAGS_ACK, "", 7)));
		}

		[Fact]
		public void JoinedMidConnectionTheFirstSenderIsTheClient()
		{
			Dialogue d = new Dialogue(Server(9000, TCPPacket.FLAGS_ACK, "abc", 1));
			d.AddPacket(Server(9000, TCPPacket.FLAGS_ACK, "abc", 1));

			Assert.False(d.IsClientToServer(Client(1, TCPPacket.FLAGS_ACK, "", 2)));
			Assert.Equal("abc", U.ToString(d.GetStreamData(true)));

			// A SYN-ACK's sender is the server
			Assert.True(new Dialogue(Server(1, TCPPacket.FLAGS_SYN | TCPPacket.FLAGS_ACK, "", 1)).IsClientToServer(Client(1, 0, "", 1)));
		}

		[Fact]
		public void KilledDialogueTakesNoMoreBytesButSeesItsEnd()
		{
			Dialogue d = new Dialogue(Client(100, TCPPacket.FLAGS_ACK, "ab", 1));
			d.AddPacket(Client(100, TCPPacket.FLAGS_ACK, "ab", 1));
			d.Kill();
			d.AddPacket(Client(102, TCPPacket.FLAGS_ACK, "cd", 2));

			Assert.True(d.Killed);
			// Kill also drops the bytes taken before it.
			Assert.Empty(d.GetStreamData(true));
			Assert.False(d.Ended);
			d.AddPacket(Client(104, TCPPacket.FLAGS_FIN | TCPPacket.FLAGS_ACK, "", 3));
			// One FIN is not enough; both sides must send FIN.
			Assert.False(d.Ended);
			d.AddPacket(Server(7, TCPPacket.FLAGS_FIN | TCPPacket.FLAGS_ACK, "", 4));
			Assert.True(d.Ended);
		}

		[Fact]
		public void ResetEndsTheDialogue()
		{
			Dialogue d = new Dialogue(Client(100, TCPPacket.FLAGS_SYN, "", 1));
			d.AddPacket(Server(1, TCPPacket.FLAGS_RST | TCPPacket.FLAGS_ACK, "", 2));

			Assert.True(d.Ended);
		}
	}
}
