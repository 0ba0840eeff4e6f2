/*
 * Checks that a current major.minor version is at least a reference version; e.g. current 2.5
 * against reference 2.3 returns true.
 */
namespace AldeLin.Utils
{
	internal static class Utilities
	{
		public static bool IsVersionMin(int majorRef, int minorRef, int majorCurrent, int minorCurrent)
		{
			if (majorCurrent > majorRef)
			{
				return true;
			}
			if (majorCurrent == majorRef && minorCurrent >= minorRef)
			{
				return true;
			}
			return false;
		}
	}
}
