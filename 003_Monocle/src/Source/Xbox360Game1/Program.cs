#region Using Statements

#endregion

namespace Xbox360Game1
{
	/// <summary>
	/// The main class.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The entry point is empty, so running this program does nothing.
		/// </summary>
		static void Main(string[] args)
		{
		}
	}
}
