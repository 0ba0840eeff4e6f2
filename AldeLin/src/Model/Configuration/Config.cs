/*
 * Holds the server configuration: version and format info, user data, offline page state, exchange
 * rates, theme colors, number series, flow filters and general settings. IsLoginOptimized is
 * derived from the add-on version in ConfigInfo.
 */
using System;
using System.Collections.Generic;
using AldeLin.Utils;

namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// Base class of the server config.
    /// </summary>
	public class Config
	{
		public ConfigInfo ConfigInfo { get; set; }
        public Dictionary<string, string> UserInfo { get; set; }
        public List<UserKeySelection> UserKeySelections { get; set; }
        public Dictionary<string, OfflinePageInfo> OfflinePages { get; set; }
        public Dictionary<string, double> ExchangeRates { get; set; }
        public List<MNThemeColor> ThemeColors { get; set; }
		public LogoVersion LogoVersions { get; set; }
        public IDictionary<string, NoSeries> NoSeries { get; set; }
        public IList<FlowFilterItem> FlowFilters { get; set; }
        public GeneralSetting GeneralSettings { get; set; }
        public AppIcon AppIcon { get; set; }

        public bool IsLoginOptimized
        {
            // Checks that the add-on version is at least 4.7 via Utilities.IsVersionMin; throws
            // NullReferenceException if ConfigInfo has not been set.
            get { return Utilities.IsVersionMin(4, 7, ConfigInfo.AddonVersionMajor, ConfigInfo.AddonVersionMinor); }
        }

		public Config()
		{
		}
	}

	public class ConfigInfo
	{
		public string QueryID { get; set; }
		public bool IsDbSchemaChanged { get; set; }
		public DateTime ServerDate { get; set; }
		public string ServerTimeZone { get; set; }
		public string UPDateFormat { get; set; }
        public string UPDateTimeFormat { get; set; }
		public string UPDecimalSeparator { get; set; }
		public string UPMessagePartOtherUserHasModified { get; set; }
        public string UPMessagePartAlreadyDeleted { get; set; }
        /// <summary>
        /// Major and minor add-on version numbers, read by Config.IsLoginOptimized.
        /// </summary>
        public int AddonVersionMajor { get; set; }
       	public int AddonVersionMinor { get; set; }
	}
}
