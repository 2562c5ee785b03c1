using System;

namespace RLA
{
	/// <summary>
	/// Base for one protocol header inside a shared frame buffer: m_nPos is the byte offset of this
	/// header in the frame and m_nLen the bytes it covers.
	/// </summary>
	public abstract class Layer : IPacketDataFieldSource
	{
		protected byte[] m_packet;
		protected uint m_nPos;
		protected uint m_nLen;

		public Layer() { }

		public Layer(ref byte[] packet, uint nPos, uint nLen)
		{
			m_packet = packet;
			m_nPos = nPos;
			m_nLen = nLen;
		}

		/**
		 * override to provide the name of the protocol
		 */
		public abstract string Name { get; }

		#region Error handling, description handling, and evaluation of lazily-calculated properties
		private string m_error;
		public string Error
		{
			get { return m_error; }
			set { m_error = value; }
		}

		private string m_description;
		public string Description
		{
			get { return GetDescription(); }
			set { m_description = value; }
		}
		/// <summary>
		/// Parses lazily on first read; if parsing throws, the exception is swallowed and the
		/// result stays null, so each later read retries the parse unless Error has been set.
		/// </summary>
		private string GetDescription()
		{
			if (m_description == null &&
				m_error == null)
			{
				try
				{
					ParsePacket();
				}
				catch (Exception) { }
			}
			return m_description;
		}

		/// <summary>
		/// Return the plaintext of the packet, starting at this layer.
		/// </summary>
		public string Text {
			get {
				// Runs from this layer's start to the end of the whole buffer, not just m_nLen, so
				// trailing bytes beyond this layer are included.
				return U.ToString(
					GetBytesAt(
						0U,
						(uint) (m_packet.Length - m_nPos)));
			}
		}

		/* Return the total length of this packet: header plus data */
		public virtual uint TotalLength { get { return m_nLen; } }

		/// <summary> Return the length of this packet's header </summary>
		public virtual uint HeaderLength { get { return 0U; } }

		private PacketDataValue[] m_datavalues;
		public PacketDataValue[] DataValues
		{
			get { return GetDataValues(); }
			set { m_datavalues = value; }
		}
		/// <summary>
		/// Like Description, parses on demand; a failed parse is logged to the console and null is
		/// returned.
		/// </summary>
		private PacketDataValue[] GetDataValues()
		{
			if (m_datavalues == null &&
				m_error == null)
			{
				try
				{
					ParsePacket();
				}
				catch (Exception exc)
				{
					System.Console.WriteLine(exc + "\r\n" + exc.StackTrace);
				}
			}
			return m_datavalues;
		}

		public abstract PacketDataField[] GetAllDataFields();

		protected abstract bool ParsePacket();
		#endregion

		#region Helper functions whose purpose is to make handling the pointer easier
		/* Helper function: get the value at a bit location from an array of bytes */
		protected uint GetUIntAt(uint nPos, int nBits)
		{
			// nPos is in bits relative to this layer, so the byte offset is scaled by 8; at m_nPos
			// 14, bit 16 becomes absolute bit 128.
			return U.GetUIntAt(m_packet, m_nPos * 8 + nPos, nBits);
		}

		/* Helper function: get the value at a bit location from an array of bytes */
		protected ulong GetULongAt(uint nPos, uint nBits)
		{
			return U.GetULongAt(m_packet, m_nPos * 8 + nPos, nBits);
		}

		/* Get an array of bytes at a byte offset from the start of this layer. */
		protected byte[] GetBytesAt(uint nPos, uint nBytes)
		{
			// Unlike the bit helpers, nPos here is a byte offset from this layer's start.
			return U.GetBytesAt(m_packet, m_nPos + nPos, nBytes);
		}

		/**
		 * Get the offset of this header in the L1 frame.
		 * If this packet is the L1 frame, this will return 0.
		 */
		public uint GetHeaderOffsetInL1Frame()
		{
			return m_nPos;
		}
		#endregion
	}
}
