/*
 * Returns the platform device id with each listed special character replaced by an underscore,
 * computed on the first call and cached afterwards.
 */
using System;
using System.Text;

namespace AldeLin.Utils
{
	public static class DeviceHelper
	{
		private static readonly char[] INVALID_CHARS = { '=', '(', ')', '|', '&', '<', '>', '?', '*'};
		private static string __DeviceId;
		
		public static string GetDeviceId()
		{
			if (__DeviceId == null)
			{
				var res = new StringBuilder(MNPlatform.Inst.GetDeviceId());
				foreach (var c in INVALID_CHARS)
				{
					// For example, "ab(1)=x" becomes "ab_1__x".
					res.Replace(c ,'_');
				}
				__DeviceId = res.ToString();
			}
			return __DeviceId;
		}
	}
}
