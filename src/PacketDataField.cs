using System;

namespace RLA
{
	/// <summary>
	/// A dataview's packet's data field.
	/// </summary>
	public class PacketDataField
	{
		/// <summary>
		/// The three type codes are plain uint values rather than an enum, so DataType may hold any
		/// number; only these three are used by the shown field lists.
		/// </summary>
		public static readonly uint DATATYPE_STRING = 0;
		public static readonly uint DATATYPE_NUMBER = 1;
		public static readonly uint DATATYPE_BYTEARRAY = 2;

		// The data field's (programmatic / internal) name (not to be displayed)
		private string m_iname;

		// The data field's (display) name
		private string m_displayName;

		// The data field's (text) description of what the field is and is used for.
		private string m_description;

		// The type of data associated with this identifier.
		private uint m_dataType;

		/// <summary>
		/// Create a new packet data field definition value.
		/// </summary>
		/// <param name="iname">The (programmatic / internal) name of this packet data field definition.</param>
		/// <param name="displayName">The display name for this packet data field definition.</param>
		/// <param name="dataType">The type of data for this packet data field definition.</param>
		public PacketDataField( string iname, string displayName, uint dataType ) : this( iname, displayName, dataType, null )
		{
		}

		/// <summary>
		/// Create a new packet data field definition value.
		/// </summary>
		/// <param name="iname">The (programmatic / internal) name of this packet data field definition.</param>
		/// <param name="displayName">The display name for this packet data field definition.</param>
		/// <param name="dataType">The type of data for this packet data field definition.</param>
		/// <param name="description">The (text) description of what the field is and is used for.</param>
		public PacketDataField( string iname, string displayName, uint dataType, string description )
		{
			// The description may be null, since the shorter constructor passes null for it.
			m_iname = iname;
			m_displayName = displayName;
			m_dataType = dataType;
			m_description = description;
		}

		/// <summary>
		/// The (programmatic / internal) name of this packet data field.
		/// </summary>
		public string IName
		{
			get
			{
				return m_iname;
			}
		}

		/// <summary>
		/// The (display) name of this packet data field.
		/// </summary>
		public string DisplayName
		{
			get
			{
				return m_displayName;
			}
		}

		/// <summary>
		/// The type of data associated with this packet data field
		/// </summary>
		public uint DataType
		{
			get
			{
				return m_dataType;
			}
		}

		/// <summary>
		/// The (text) description of what the field is and is used for.
		/// </summary>
		public string Description
		{
			get
			{
				return m_description;
			}
		}

		// Checks whether the given object has the same packet data field definition contents
		// as this one.
		public override bool Equals( object obj )
		{
			// This also returns false for a null argument, so a null never reaches the cast.
			if ( !(obj is PacketDataField) )
				return false;

			PacketDataField pdf = (PacketDataField)obj;
			// The description is left out of equality, so two definitions that differ only in
			// description compare equal.
			return ( RLA.U.Equals( pdf.m_displayName, m_displayName ) && pdf.m_dataType == m_dataType && RLA.U.Equals( pdf.m_iname, m_iname ) );
		}

		// Creates a hashcode for this object
		public override int GetHashCode()
		{
			// This throws if the display name or internal name is null, even though Equals accepts
			// nulls through U.Equals.
			return ( m_displayName.GetHashCode() ^ m_dataType.GetHashCode() ^ m_iname.GetHashCode() );
		}
	}
}
