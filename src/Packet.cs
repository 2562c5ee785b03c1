namespace RLA
{
	/// <summary>
	/// One captured frame, decoded down through the layers once at construction time.
	/// </summary>
	public class Packet
	{
		private static uint g_nNextId = 0;

		private byte[] m_contents;
		private ulong m_lTime;
		private uint m_nId;
		private Layer2Packet m_l2packet;
		private Layer3Packet m_l3packet;
		private Layer4Packet m_l4packet;

		public Packet(byte[] contents, ulong lTime)
		{
			Contents = contents;
			Time = lTime;
			// Ids come from a static counter that is not synchronized, so they are unique only
			// while construction stays on one thread.
			Id = ++g_nNextId;
			Parse();
		}

		public byte[] Contents
		{
			get { return m_contents; }
			private set { m_contents = value; }
		}

		public uint Id
		{
			get { return m_nId; }
			private set { m_nId = value; }
		}

		public ulong Time
		{
			get { return m_lTime; }
			private set { m_lTime = value; }
		}

		/* Get the time of this packet, in milliseconds, according to the computer's clock */
		public long MsTime
		{
			// Time is divided by 1000 to give milliseconds, so it is taken to be in microseconds;
			// 1,500,000 gives 1500.
			get { return (long) ( m_lTime / 1000 ); }
		}
		
		public Layer2Packet Layer2Packet
		{
			get { return m_l2packet; }
		}
		public Layer3Packet Layer3Packet
		{
			get { return m_l3packet; }
		}
		public Layer4Packet Layer4Packet
		{
			get { return m_l4packet; }
		}

		public string ProtocolName
		{
			get
			{
				return GetProtocolName();
			}
		}
		/// <summary>
		/// Reports the highest layer that decoded, falling back from layer 4 to 3 to 2.
		/// </summary>
		private string GetProtocolName()
		{
			string strProtocol = null;
			strProtocol = strProtocol == null && m_l4packet != null ? m_l4packet.Name : strProtocol;
			strProtocol = strProtocol == null && m_l3packet != null ? m_l3packet.Name : strProtocol;
			strProtocol = strProtocol == null && m_l2packet != null ? m_l2packet.Name : strProtocol;
			return strProtocol;
		}

		/// <summary>
		/// Each layer is parsed only if the one below it succeeded; missing layers stay null.
		/// </summary>
		private void Parse()
		{
			m_l2packet = RLA.Protocols.L2.EthernetPacket.ParseEthernetPacket(
				ref m_contents, 0, (uint) m_contents.Length);
			m_l3packet = m_l2packet == null ? null : m_l2packet.GetLayer3Packet();
			m_l4packet = m_l3packet == null ? null : m_l3packet.GetLayer4Packet();
		}
	}
}
