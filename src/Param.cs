/*
 * Static settings; UseBank, true by default, controls bank receipt handling when a receipt is
 * cancelled.
 */
namespace ParkApp_demo {
	public static class Param
	{
		public static string[] QNames = null;

		public static bool UseBank = true;
}
}
