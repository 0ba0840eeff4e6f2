using System;

namespace AldeLin.GPSTracking
{
    /// <summary>
    /// One recorded location of the device.
    /// </summary>
    public class GPSTrackingPosition
    {
        public DateTime Time { get; private set; }
        public double Longitude { get; private set; }
        public double Latitude { get; private set; }
        public double Accuracy { get; private set; }

        /// <summary>
        /// Location sources report a horizontal and a vertical accuracy; only the horizontal one
        /// is stored and uploaded.
        /// </summary>
        public GPSTrackingPosition(DateTime time, double longitude, double latitude, double accuracy, double verticalAccuracy)
        {
            Time = time;
            Longitude = longitude;
            Latitude = latitude;
            Accuracy = accuracy;
        }
    }
}
