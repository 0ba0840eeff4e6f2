/*
 * Holds descriptive strings about the platform, device and client version, and joins them into one
 * line for display or logging.
 */
using System;
using AldeLin.Model;

namespace AldeLin.Common.Utils
{
    public class About
    {
        public string Platform { get; set; }
        public string PlatformVersion { get; set; }
        public string DeviceInfo { get; set; }
        public override string ToString()
        {
            // Fields are joined by single spaces in the order platform, platform version, device
            // info, client version; String.Format renders a null property as an empty string, so
            // the gaps remain.
            return String.Format("{0} {1} {2} {3}", Platform, PlatformVersion, DeviceInfo,ClientVersion);
        }

        public string ClientVersion { get; set; }
    }
}
