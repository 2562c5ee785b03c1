namespace RLA
{
	/**
	 * Holds a named value within a layer.  This layer
	 * will convert it to a more wieldy format if it wants to.
	 * For example, a layer might have a "type" field that
	 * identifies the type of packet.  This can then be
	 * converted to a human-readable string like "Echo Request"
	 * by the method that creates this PacketDataValue.
	 */
	public class PacketDataValue
	{
		private string m_field;

		private uint[] m_nIterationIds;
   
		private object m_value;
		private string m_displayValue;
		private int m_nBitFrom, m_nBitLen;

		public PacketDataValue(
			string field,
			object value,
			int nBitFrom,
			int nBitLen,
			uint[] nIterationIds,
			string displayValue
		)
		{
			m_field = field;
			m_nIterationIds = nIterationIds;
			m_value = value;
			m_nBitFrom = nBitFrom;
			m_nBitLen = nBitLen;
			m_displayValue = displayValue;
		}

		public PacketDataValue(string field,
			object value,
			int nBitFrom,
			int nBitLen,
			string displayValue) : this(field, value, nBitFrom, nBitLen, new uint[1], displayValue) { }
		public PacketDataValue(string field,
			byte[] value,
			int nBitFrom,
			int nBitLen,
			uint[] nIterationIds) : this(field, value, nBitFrom, nBitLen, nIterationIds, U.ByteArrayToHexString(value)) { }
		public PacketDataValue(string field,
			object value,
			int nBitFrom,
			int nBitLen,
			uint[] nIterationIds) : this(field, value, nBitFrom, nBitLen, nIterationIds, "" + value) { }

		public PacketDataValue(string field,
			byte[] value,
			int nBitFrom,
			int nBitLen) : this(field, value, nBitFrom, nBitLen, U.ByteArrayToHexString(value)) { }
		public PacketDataValue(string field,
			object value,
			int nBitFrom,
			int nBitLen) : this(field, value, nBitFrom, nBitLen, "" + value) { }

		public string Field { get { return m_field; } }
		public uint[] IterationIds { get { return m_nIterationIds; } }
		public object Value { get { return m_value; } }
		public string DisplayValue { get { return m_displayValue; } }
		public int BitFrom { get { return m_nBitFrom; } }
		public int BitLen { get { return m_nBitLen; } }
	}
}
