namespace RLA
{
	/// <summary>
	/// Anything that defines the data fields whose values it gives, so that each value can be
	/// named by the field whose IName it carries.
	/// </summary>
	public interface IPacketDataFieldSource
	{
		PacketDataField[] GetAllDataFields();
	}
}
