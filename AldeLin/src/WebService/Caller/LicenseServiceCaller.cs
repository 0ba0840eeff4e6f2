/*
 * Sends a license validation envelope to a fixed license service through the platform, with a 120
 * second timeout, and converts any failure with O365 handling off.
 */
using System;

namespace AldeLin.WebService.Caller
{
    public static class LicenseServiceCaller
    {
		private const int TIME_OUT_SEC = 120;

        public static void ValidateLicense(string envelope)
        {
			string url = "http://license.example/AldeLin/AldeLinService.svc";
			string action = "http://tempuri.org/IAldeLinService/validateLicense3";

			try
			{
				Utils.MNPlatform.Inst.CallLicenseServer(url, action, envelope, TIME_OUT_SEC);
			}
			catch (Exception ex)
			{
				throw AldeLinServiceCaller.ConvertWebException(ex, false);
			}
        }
    }
}
