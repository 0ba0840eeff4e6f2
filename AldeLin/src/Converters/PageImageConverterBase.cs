/*
 * Base for converters that turn a binding value, such as a status, a resource name or a file path,
 * into an image. Convert reduces the input to one string. GetImage resolves it, preferring a
 * downloaded icon over the bundled resource path and falling back to a default image. Subclasses
 * only supply LoadBitmapImage. Results are cached in the session's ImageResourceCache under the
 * string they were looked up by, so repeated bindings skip the file checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AldeLin.Offline;
using AldeLin.Utils;

namespace AldeLin.Converters
{
    public abstract class PageImageConverterBase
    {
        public static readonly string DOWNLOADED_RES_PATH = Path.Combine(Path.Combine("LoginConfigurations", "__CurrentLoginConfiguration__"), "Icons");
        public const string RES_PATH = @"/Resources/Images/";
        public const string DEFAULT_IMAGE_KEY = "###DefaultImage###";

        protected object Convert(object value, object parameter)
        {
            bool hasParameter = parameter != null;
            // A converter parameter replaces the bound value entirely and is always treated as a
            // resource name.
            if(hasParameter)
            {
                value = "##RES##" + parameter;
            }
            if (value == null)
                return GetDefaultImage();
            if (value is CLStatus)
                value = GetResourceNameFromStatus((CLStatus)value);

            return GetImage(value.ToString());
        }

        private static string GetResourceNameFromStatus(CLStatus state)
        {
            // Statuses not listed keep the not-synchronised image. Example: SynchErrorServer gives
            // "##RES##syn_error_svr".
            string statusImage = "syn_notsynch";
            switch (state)
            {
                case CLStatus.NotSynchronized:
                    statusImage = "syn_notsynch";
                    break;
                case CLStatus.Synchronized:
                    statusImage = "syn_ok";
                    break;
                case CLStatus.SynchDismissed:
                    statusImage = "syn_dismissed";
                    break;
                case CLStatus.SynchError:
                    statusImage = "syn_error";
                    break;
                case CLStatus.SynchWarning:
                    statusImage = "syn_warning";
                    break;
                case CLStatus.NotSynchronizedServer:
                    statusImage = "syn_notsynch_svr";
                    break;
                case CLStatus.SynchronizedServer:
                    statusImage = "syn_ok_svr";
                    break;
                case CLStatus.SynchDismissedServer:
                    statusImage = "syn_dismissed_svr";
                    break;
                case CLStatus.SynchErrorServer:
                    statusImage = "syn_error_svr";
                    break;
                case CLStatus.SynchWarningServer:
                    statusImage = "syn_warning_svr";
                    break;
            }
            return String.Format("{0}{1}", "##RES##", statusImage);
        }

        protected object GetImage(string stringValue)
        {
            var cached = GetImageResourceFromCache(stringValue);
            if (cached != null)
                return cached;

            var key = stringValue;
            // For resource names, the downloaded icon folder is checked first. If it has no such
            // file, or there is no platform, the bundled path string itself is returned and cached
            // rather than a loaded image.
            if (ResourceHelper.IsResourceImage(stringValue))
            {
                var vDefaultPath = GetImageWithPath(RES_PATH, ResourceHelper.GetImageName(stringValue));
                stringValue = GetImageWithPath(DOWNLOADED_RES_PATH, ResourceHelper.GetImageName(stringValue));
                if (MNPlatform.Inst == null || !MNPlatform.Inst.SystemFileHelper.IsFileExists(stringValue))
                    return StoreImageResourceInCache(key, vDefaultPath);
            }
            // The cache key is the original string, so once a fallback is stored, a file that
            // appears later is not picked up for that key.
            return StoreImageResourceInCache(key, GetDownloadedImage(stringValue));
        }

        protected object GetDownloadedImage(string stringValue)
        {
            if (!MNPlatform.Inst.SystemFileHelper.IsFileExists(stringValue))
                return GetDefaultImage();

            // Any load failure falls back to the default image.
            try
            {
                return LoadBitmapImage(stringValue);
            }
            catch
            {
                return GetDefaultImage();
            }
        }

        protected abstract object LoadBitmapImage(string fileName);

        /// <summary>
        /// The first small logo from the platform is preferred and cached under DEFAULT_IMAGE_KEY.
        /// If loading it fails, the bundled icon path is returned uncached, so the next call tries
        /// the logo again. Without a platform nothing is cached.
        /// </summary>
        protected object GetDefaultImage()
        {
            var defaultPath = GetImageWithPath(RES_PATH, "icon");
            if (MNPlatform.Inst != null)
            {
                var vRes = GetImageResourceFromCache(DEFAULT_IMAGE_KEY);
                if (vRes != null)
                    return vRes;

                List<string> fileNames = MNPlatform.Inst.FileHelper.GetLogoImagePathes(LogoSize.Small);
                if (fileNames != null && fileNames.Count > 0  && MNPlatform.Inst.SystemFileHelper.IsFileExists(fileNames[0]))
                {
                    try
                    {
                        return StoreImageResourceInCache(DEFAULT_IMAGE_KEY, LoadBitmapImage(fileNames[0]));
                    }
                    catch
                    {
                        return defaultPath;
                    }
                }

                return StoreImageResourceInCache(DEFAULT_IMAGE_KEY, defaultPath);
            }
            return defaultPath;
        }

        protected string GetImageWithPath(string folder, string name)
        {
            // Example: folder Icons and name ok give Icons/ok.png, using the platform's path
            // separator.
            var file = Path.Combine(folder, string.Format("{0}.png", name));
            return file;
        }

        protected object StoreImageResourceInCache(string stringValue, object resource)
        {
            // Without a session the resource is returned but not kept, so each lookup repeats the
            // work.
            if (SessionManager.Instance != null)
            {
                SessionManager.Instance.ImageResourceCache[stringValue] = resource;
            }
            return resource;
        }

        protected object GetImageResourceFromCache(string stringValue)
        {
            if (SessionManager.Instance == null || !SessionManager.Instance.ImageResourceCache.ContainsKey(stringValue))
                return null;
            return SessionManager.Instance.ImageResourceCache[stringValue];
        }
    }
}
