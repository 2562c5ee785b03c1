using System;
using System.Collections.Generic;
using RLA.Protocols.L4;

namespace RLA
{
	/// <summary>
	/// One TCP conversation between two address:port ends, with the bytes of each direction put
	/// together by sequence number. Sequence numbers here are relative to the connection's start:
	/// the SYN is 0, so the first data byte of each direction is 1. Joined mid-connection, the
	/// first byte seen in a direction is 1.
	/// </summary>
	public class Dialogue
	{
		// The client's end as address:port: it sent the SYN or, joined mid-connection, the first packet seen
		private string m_strClient;

		// Per direction (0: client to server, 1: server to client): the sequence number taken as 0,
		// the bytes from sequence number 1 on, each byte's MsTime (0 while it has not been seen),
		// and how many bytes from the first are contiguous
		private uint[] m_nBaseSeq = new uint[2];
		private bool[] m_bBaseSeq = new bool[2];
		private List<byte>[] m_data = { new List<byte>(), new List<byte>() };
		private List<long>[] m_times = { new List<long>(), new List<long>() };
		private int[] m_nContiguous = new int[2];

		private bool[] m_bFin = new bool[2];
		private bool m_bReset;
		private bool m_bKilled;

		/// <summary>
		/// Begin a dialogue with its first packet seen.
		/// </summary>
		public Dialogue(Packet p)
		{
			TCPPacket tp = (TCPPacket) p.Layer4Packet;
			// A SYN-ACK is the server's answer, so its sender is the server
			bool bFromServer = (tp.Flags & (TCPPacket.FLAGS_SYN | TCPPacket.FLAGS_ACK)) == (TCPPacket.FLAGS_SYN | TCPPacket.FLAGS_ACK);
			m_strClient = bFromServer ? GetDstEnd(p) : GetSrcEnd(p);
		}

		/// <summary>
		/// The same key for both directions of a conversation.
		/// </summary>
		public static string GetKey(Packet p)
		{
			string strSrc = GetSrcEnd(p), strDst = GetDstEnd(p);
			return String.CompareOrdinal(strSrc, strDst) < 0 ? strSrc + " " + strDst : strDst + " " + strSrc;
		}

		private static string GetSrcEnd(Packet p)
		{
			return p.Layer3Packet.GetSrcAddress() + ":" + p.Layer4Packet.GetSrcPort();
		}

		private static string GetDstEnd(Packet p)
		{
			return p.Layer3Packet.GetDstAddress() + ":" + p.Layer4Packet.GetDstPort();
		}

		public bool IsClientToServer(Packet p)
		{
			return GetSrcEnd(p) == m_strClient;
		}

		/// <summary> Whether the conversation has ended: FIN both ways, or RST </summary>
		public bool Ended
		{
			get { return m_bReset || (m_bFin[0] && m_bFin[1]); }
		}

		public bool Killed
		{
			get { return m_bKilled; }
		}

		public uint FirstSeqClientToServer
		{
			get { return 1; }
		}

		public uint FirstSeqServerToClient
		{
			get { return 1; }
		}

		/// <summary>
		/// Add a packet's bytes in place by sequence number; repeated bytes are kept once, as first
		/// seen. A killed dialogue only notes how the conversation ends.
		/// </summary>
		public void AddPacket(Packet p)
		{
			TCPPacket tp = (TCPPacket) p.Layer4Packet;
			int nDir = IsClientToServer(p) ? 0 : 1;
			bool bSyn = (tp.Flags & TCPPacket.FLAGS_SYN) != 0;

			m_bFin[nDir] |= (tp.Flags & TCPPacket.FLAGS_FIN) != 0;
			m_bReset |= (tp.Flags & TCPPacket.FLAGS_RST) != 0;
			if (m_bKilled)
				return;

			if (!m_bBaseSeq[nDir])
			{
				m_nBaseSeq[nDir] = bSyn ? tp.SequenceNumber : tp.SequenceNumber - 1;
				m_bBaseSeq[nDir] = true;
			}

			// The index of the first data byte; bytes from before the start wrap past int.MaxValue
			uint nIndex = tp.SequenceNumber + (bSyn ? 1U : 0U) - m_nBaseSeq[nDir] - 1;
			byte[] data = tp.GetData();
			if (data == null || nIndex > int.MaxValue)
				return;

			List<byte> bytes = m_data[nDir];
			List<long> times = m_times[nDir];
			while (times.Count < nIndex + data.Length)
			{
				bytes.Add(0);
				times.Add(0);
			}
			for (int i = 0; i < data.Length; ++i)
			{
				if (times[(int) nIndex + i] == 0)
				{
					bytes[(int) nIndex + i] = data[i];
					times[(int) nIndex + i] = p.MsTime;
				}
			}
			while (m_nContiguous[nDir] < times.Count && times[m_nContiguous[nDir]] != 0)
				++m_nContiguous[nDir];
		}

		/// <summary>
		/// The contiguous bytes from the first.
		/// </summary>
		public byte[] GetStreamData(bool bClientToServer)
		{
			return GetStreamData(bClientToServer, 1, uint.MaxValue);
		}

		/// <summary>
		/// The contiguous bytes from sequence number nFrom to nTo, both included.
		/// </summary>
		public byte[] GetStreamData(bool bClientToServer, uint nFrom, uint nTo)
		{
			int nDir = bClientToServer ? 0 : 1;
			int nStart = (int) Math.Max(nFrom, 1) - 1;
			int nLen = (int) Math.Min(nTo, (uint) m_nContiguous[nDir]) - nStart;
			return nLen <= 0 ? new byte[0] : m_data[nDir].GetRange(nStart, nLen).ToArray();
		}

		/// <summary>
		/// The sequence number of the last byte of the first match of the pattern that starts at or
		/// after nStart in the contiguous bytes; 0 when there is none.
		/// </summary>
		public uint GetSeqForFirstInstanceOf(byte[] pattern, uint nStart, bool bClientToServer)
		{
			int nDir = bClientToServer ? 0 : 1;
			List<byte> bytes = m_data[nDir];
			for (int i = (int) Math.Max(nStart, 1) - 1; i + pattern.Length <= m_nContiguous[nDir]; ++i)
			{
				int j = 0;
				while (j < pattern.Length && bytes[i + j] == pattern[j])
					++j;
				if (j == pattern.Length)
					return (uint) (i + pattern.Length);
			}
			return 0;
		}

		/// <summary>
		/// The MsTime of the packet that carried a byte; 0 when it has not been seen.
		/// </summary>
		public long GetTimeForByte(uint nSeq, bool bClientToServer)
		{
			List<long> times = m_times[bClientToServer ? 0 : 1];
			return nSeq >= 1 && nSeq <= times.Count ? times[(int) nSeq - 1] : 0;
		}

		/// <summary>
		/// Take no more packets: their bytes are dropped, and the dialogue stays only to keep its
		/// later packets from starting a new one.
		/// </summary>
		public void Kill()
		{
			m_bKilled = true;
			for (int nDir = 0; nDir < 2; ++nDir)
			{
				m_data[nDir].Clear();
				m_times[nDir].Clear();
				m_nContiguous[nDir] = 0;
			}
		}
	}
}
