namespace RLA 
{
	/// <summary>
	/// Summary description for Driver.
	/// </summary>
	internal class Driver
	{
		/// <summary>
		/// No members beyond the empty constructor.
		/// </summary>
		public Driver() 
		{}
	}
}
