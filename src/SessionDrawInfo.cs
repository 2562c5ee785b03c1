using System.Collections.Generic;

namespace RLA
{
	/// <summary>
	/// Holds the drawing state of a single session.
	/// </summary>
	public class SessionDrawInfo
	{
		public int nSessionId;
		public bool Expanded;
		public bool Selected;
		public List<int> SubSelections;
		public int ExpandedHeight;
		public int ContractedHeight;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="nSID">The session to wrap as draw info</param>
		public SessionDrawInfo( int nSID )
		{
			nSessionId = nSID;
		}

		/// <summary>
		/// Returns the drawing height of this session.
		/// </summary>
		public int Height
		{
			get
			{
				// The height follows the Expanded flag. Both heights default to 0 until the caller
				// sets them.
				if ( !Expanded )
					return ContractedHeight;

				return ExpandedHeight;
			}
		}
	}
}
