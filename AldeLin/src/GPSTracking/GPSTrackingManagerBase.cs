using System;
using System.Collections.Generic;
using AldeLin.Utils;

namespace AldeLin.GPSTracking
{
    /// <summary>
    /// Runs the platform's location source for the session and uploads the positions kept in the
    /// login settings database. Subclasses start and stop the location source itself.
    /// </summary>
    public abstract class GPSTrackingManagerBase : IDisposable
    {
        private bool _Started;

        /// <summary>
        /// The location source runs when the user info enables GPS tracking, or when scripts may
        /// ask for the location (jsPresent). A running source is restarted first.
        /// </summary>
        public void Start(bool jsPresent)
        {
            Stop();
            Dictionary<string, string> userInfos = SessionManager.Instance.UserInfos;
            string enabled;
            bool isEnabled;
            if (jsPresent || (userInfos != null && userInfos.TryGetValue(Constants.USER_INFO_KEY_GPS_TRACKING_ENABLED, out enabled)
                && bool.TryParse(enabled, out isEnabled) && isEnabled))
            {
                StartLocationManager();
                _Started = true;
            }
        }

        public void Stop()
        {
            if (!_Started)
                return;
            StopLocationManager();
            _Started = false;
        }

        /// <summary>
        /// Sends the stored positions to the server, then deletes exactly those: both calls use the
        /// same upper time bound, so positions stored meanwhile stay for the next upload.
        /// </summary>
        public void UploadAndDelete()
        {
            var settings = SessionManager.Instance.SettingsByLogin;
            DateTime to = DateTime.UtcNow;
            IList<GPSTrackingPosition> positions = settings.GetGPSTrackingPositions(to);
            if (positions.Count == 0)
                return;
            SessionManager.Instance.SOAPCaller.UploadGPSPositions(positions, DeviceHelper.GetDeviceId());
            settings.DeleteGPSTrackingPositions(to);
        }

        public void Dispose()
        {
            Stop();
        }

        protected abstract void StartLocationManager();

        protected abstract void StopLocationManager();
    }
}
