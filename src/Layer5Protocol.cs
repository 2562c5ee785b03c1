using System;

namespace RLA
{
	/**
	 * A layer-5 protocol.
	 * Takes dialogues as input, and determines for each dialogue whether it belongs
	 * to it.  It can then add packets to this protocol.
	 */
	public abstract class Layer5Protocol
	{
		protected Layer5Protocol() { }

		/**
		 * Returns whether the specified dialogue belongs to this protocol.
		 * Higher return values take precedence.
		 * @param d The dialogue in question
		 * @return A positive value if the dialogue belongs to this protocol, Int16.MinValue if it does not.
		 *   Higher values indicate a higher "confidence" that the dialogue belongs to this protocol.
		 */
		public abstract short CanParse(Dialogue d);

		/**
		 * Adds a packet to the dialogue.
		 */
		public abstract void AddPacket(Dialogue d, Packet p, bool bClientToServer);
	}
}
