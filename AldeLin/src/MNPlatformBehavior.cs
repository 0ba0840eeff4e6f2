/*
 * Holds one fixed set of behavior switches for a platform, covering list paging, the default
 * barcode scanner mode, menu and toolbar display, state saving, JavaScript, GPS, background sync
 * and similar options. Every value is passed to a constructor and exposed through a getter with a
 * private setter, so nothing outside can change it after construction. The one exception is
 * dialing, which is read through a delegate. The shorter constructor forwards to the full one and
 * fills in the two options it does not take.
 */
using System;
using AldeLin.Utils;
using AldeLin.Barcode;

namespace AldeLin
{
    public class MNPlatformBehavior
    {
        /// <summary>
        /// Kept as a delegate rather than a stored bool, so the dialing answer is worked out again
        /// on every read of DialingEnabled and can change while this object lives.
        /// </summary>
        private Func<bool> _DialingEnabled;
        public bool DialingEnabled
        {
            get { return _DialingEnabled(); }
        }

        public bool ShowInformationAutomatically { get; private set; }

        public bool FullMenuOnPage { get; private set; }

        public bool AllListToolbarItemVisible { get; private set; }

        public bool SaveRestoreState { get; private set; }

        public bool ReopenFailedParents { get; private set; }

        public PagingType PagingType { get; private set; }

        /// <summary>
        /// Set from the constructor's settingNameQueryID argument.
        /// </summary>
        public string SETTINGS_QUERY_ID { get; private set; }

        public BarcodeScannerMode DefaultBarcodeScannerMode { get; private set; }
        
        public bool MultilinesOnList { get; private set; }

        public bool CacheableImagesEnabled { get; private set; }

        public bool CanBrowseCustomFiles { get; private set; }

        public bool IsJSSupported { get; private set; }

        public bool IsBackgroundSyncEnabled { get; private set; }
        
        /// <summary>
        /// Null when the shorter constructor is used.
        /// </summary>
        public string PortalOwnFieldValue { get; private set; }

        /// <summary>
        /// True when the shorter constructor is used.
        /// </summary>
        public bool IsGPSSupported { get; private set; }

        /// <summary>
        /// Constructor for callers that have no portal field value and no GPS setting. It passes
        /// null for PortalOwnFieldValue and true for IsGPSSupported, so such a platform is treated
        /// as supporting GPS.
        /// </summary>
        public MNPlatformBehavior(Func<bool> dialingEnabled,
                                  bool showInformationAutomatically,
                                  bool fullMenuOnPage,
                                  bool allListToolbarItemVisible,
                                  bool saveRestoreState,
                                  bool reopenFailedParents,
                                  PagingType pagingType,
                                  string settingNameQueryID,
                                  BarcodeScannerMode defaultBarcodeScannerMode,
                                  bool multilinesOnList,
                                  bool cacheableImagesEnabled,
                                  bool canBrowseCustomFiles,
                                  bool isJSSupported,
                                  bool isBackgroundSyncEnabled)
            : this(dialingEnabled,
                   showInformationAutomatically,
                   fullMenuOnPage,
                   allListToolbarItemVisible,
                   saveRestoreState,
                   reopenFailedParents,
                   pagingType,
                   settingNameQueryID,
                   defaultBarcodeScannerMode,
                   multilinesOnList,
                   cacheableImagesEnabled,
                   canBrowseCustomFiles,
                   isJSSupported,
                   isBackgroundSyncEnabled,
                   null,
                   true)
        {
        }

        /// <summary>
        /// Full constructor. Each argument is copied straight into the matching property with no
        /// checks, so a null string or null delegate is kept as given.
        /// </summary>
        public MNPlatformBehavior(Func<bool> dialingEnabled,
                                  bool showInformationAutomatically,
                                  bool fullMenuOnPage,
                                  bool allListToolbarItemVisible,
                                  bool saveRestoreState,
                                  bool reopenFailedParents,
                                  PagingType pagingType,
                                  string settingNameQueryID,
                                  BarcodeScannerMode defaultBarcodeScannerMode,
                                  bool multilinesOnList,
                                  bool cacheableImagesEnabled,
                                  bool canBrowseCustomFiles,
                                  bool isJSSupported,
                                  bool isBackgroundSyncEnabled,
                                  string portalOwnFieldValue,
                                  bool isGPSSupported)
        {
            // Only the delegate is stored here, and it is not called until DialingEnabled is read.
            _DialingEnabled = dialingEnabled;
            ShowInformationAutomatically = showInformationAutomatically;
            FullMenuOnPage = fullMenuOnPage;
            AllListToolbarItemVisible = allListToolbarItemVisible;
            SaveRestoreState = saveRestoreState;
            ReopenFailedParents = reopenFailedParents;
            PagingType = pagingType;
            SETTINGS_QUERY_ID = settingNameQueryID;
            DefaultBarcodeScannerMode = defaultBarcodeScannerMode;
            MultilinesOnList = multilinesOnList;
            CacheableImagesEnabled = cacheableImagesEnabled;
            CanBrowseCustomFiles = canBrowseCustomFiles;
            IsJSSupported = isJSSupported;
            IsBackgroundSyncEnabled = isBackgroundSyncEnabled;
            PortalOwnFieldValue = portalOwnFieldValue;
            IsGPSSupported = isGPSSupported;
        }
    }
}
