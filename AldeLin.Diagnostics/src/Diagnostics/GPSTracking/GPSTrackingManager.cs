/*
 * Gives the base tracking manager start and stop hooks that do nothing.
 */
using AldeLin.GPSTracking;

namespace AldeLin.Diagnostics.GPSTracking
{
	class GPSTrackingManager : GPSTrackingManagerBase
	{
		protected override void StartLocationManager()
		{
		}

		protected override void StopLocationManager()
		{
		}
	}
}
