/*
 * Builds the full set of platform services for the Diagnostics program and registers them in one
 * call to MNPlatform.Create. Each Host* field a caller sets before Create runs replaces the
 * matching default. A field left null gets a console-style default: main-thread work runs inline,
 * background work goes to Task.Run, and navigation only logs and sets a Program flag. Most fields
 * are read once inside Create. HostBeginInvoke and HostRequestUrl are also read again by the
 * lambdas built here, each time those lambdas run.
 */
using AldeLin.Barcode;
using AldeLin.Card;
using AldeLin.Card.Contact;
using AldeLin.Card.Signature;
using AldeLin.Common.Utils;
using AldeLin.Database;
using AldeLin.Diagnostics;
using AldeLin.Diagnostics.GPSTracking;
using AldeLin.Diagnostics.Utils;
using AldeLin.Diagnostics.Utils.Modal;
using AldeLin.Diagnostics.Utils.ModalMenu;
using AldeLin.GPSTracking;
using AldeLin.Login;
using AldeLin.Offline;
using AldeLin.Utils;
using AldeLin.Utils.Modal;
using AldeLin.Utils.ModalMenu;
using AldeLin.WebService.Caller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AldeLin
{
    /// <summary>
    /// A caller fills the public Host* fields it wants and then calls Create.
    /// </summary>
    public class PlatformCreator
    {
        /// <summary>
        /// Services a host with screens (examples/ConsoleHost) hands in place of the diagnostics ones; the Diagnostics
        /// program sets none of them.
        /// </summary>
        public IViewFactory HostViewFactory;
        public IMessageBoxHelper HostMessageBoxHelper;
        public ModalDialogHandlerBase HostModalDialogHandler;
        public IModalMenuHandler HostModalMenuHandler;
        /// <summary>
        /// When null, Create uses an action that logs the frame and view type and sets
        /// Program.LoginSuccassfull to true on every navigation.
        /// </summary>
        public Action<object, NavigationViewType> HostNavigate;
        public Action<object> HostGoBack;
        /// <summary>
        /// Also wraps the parameterised main-thread invoke, so a host that sets this routes both
        /// invoke paths through it.
        /// </summary>
        public Action<Action> HostBeginInvoke;
        /// <summary>
        /// When null, background work runs through Task.Run.
        /// </summary>
        public Action<Action> HostStartThread;
        public ContactImportExportHelperBase HostContactImportExportHelper;
        /// <summary>
        /// Passed through as is, so it stays null when the host leaves it unset;
        /// HostPictureImportHandler and HostContactImportExportHelper are handled the same way.
        /// </summary>
        public IFileOpenSave HostFileOpenSave;
        public IPictureImportHandler HostPictureImportHandler;
        /// <summary>Shows the core's toasts, and opens the files it gives to view (reports, function results).</summary>
        public IToastHelper HostToastHelper;
        public IExtraActionHelper HostExtraActionHelper;
        /// <summary>The barcode readers the host has (the core's own keyboard reader where it has a keyboard).</summary>
        public Func<List<KeyValuePair<Type, Func<bool>>>> HostBarcodeReaders, HostZplPrinters;
        /// <summary>
        /// When null, Create falls back to a factory that makes a new GPSTrackingManager on each
        /// call.
        /// </summary>
        public Func<GPSTrackingManagerBase> HostGPSTrackingManager;
        /// <summary>A host that shows one page at a time shows each page's full menu on it.</summary>
        public bool HostFullMenuOnPage;
        /// <summary>Where a host sends a web service request instead of the address it names.</summary>
        public Func<string, string> HostRequestUrl;

        /// <summary>
        /// Reads the Host* fields, fills the gaps with defaults and registers everything through
        /// MNPlatform.Create. That call's arguments are positional, so any new service must go in
        /// the exact slot MNPlatform.Create expects.
        /// </summary>
        public void Create()
        {
            ISystemFileHelper fileHelper =
new SystemFileHelper();

            MNPlatformType platformType = MNPlatformType.Diagnostics;
            // Only the third argument, HostFullMenuOnPage, comes from the host; the leading lambda
            // always returns false and the remaining values are fixed.
            var platformBehavior = new MNPlatformBehavior(() => false,
                true, HostFullMenuOnPage, true, true, true, PagingType.SkipPaging, "QUERY_ID", BarcodeScannerMode.Off, true, true, true, false, false);
            Func<DatabaseType, LoginConfiguration, IDatabaseManager> databaseManager =
            (DatabaseType forSynch, LoginConfiguration loginConfig) =>
            {
                return DatabaseManager.Create(forSynch, loginConfig);
            };

            Func<ISettingDBManager> settingDBManager =
            () =>
            {
                return Database.SettingDBManager.Create();
            };

            Func<LoginConfiguration, bool, ILoginSettingDatabaseManager> loginSettingDBManager =
            (loginConfig, isCurrentConfig) =>
            {
                return new LoginSettingDatabaseManager(loginConfig, isCurrentConfig);
            };
            Func<string> getDeviceId = () =>
            {
                return GetDeviceId();
            };

            Utils.FileHelper myFileHelper =
new FileHelper(fileHelper);


            // Each ?? here keeps the host's service when one is given and otherwise builds the
            // diagnostics default.
            IMessageBoxHelper messageBoxHelper = HostMessageBoxHelper ?? new MessageBoxHelper();

            IToastHelper toastHelper = HostToastHelper ?? new ToastHelper();
            ModalDialogHandlerBase modalDialogHandler = HostModalDialogHandler ?? new ModalDialogHandler();

            IModalMenuHandler modalMenuHandler = HostModalMenuHandler ?? new ModalMenuHandler();

            Action<object, NavigationViewType> navigate = HostNavigate ?? ((frame, type) =>
            {
                Trace.LogInfo("Navigate: " + (frame != null ? frame.ToString() : "(null)") + " - type: " + type.ToString());
                // Any navigation, even with a null frame, sets this flag to true.
                Program.LoginSuccassfull = true;
            });

            Action<object> goBack = HostGoBack ?? ((frame) =>
            {

            });

            // By default, work meant for the main thread runs synchronously on the calling thread
            // and finishes before the invoke returns.
            Action<Action> invokeOnMainThread = (a) =>
            {
                a();
            };

            Action<Action<object>, object> invokeOnMainThreadWithParameter = (a, p) =>
            {
                a(p);
            };
            if (HostBeginInvoke != null)
            {
                invokeOnMainThread = HostBeginInvoke;
                // The wrapper closes over a and p and reads HostBeginInvoke each time it runs, so
                // p reaches a unchanged inside the host's invoke.
                invokeOnMainThreadWithParameter = (a, p) => HostBeginInvoke(() => a(p));
            }
            EncryptionHelper encHelper = new EncryptionHelper();

            IExtraActionHelper extraActionHelper = HostExtraActionHelper ?? new ExtraActionHelper();

            Action<Action> startBackgroundTask = HostStartThread ?? ((func) =>
            {
                Task.Run(func);
            });
            // Blocks the calling thread for the given number of milliseconds by waiting on
            // Task.Delay; for example, 500 holds the caller for about half a second.
            Action<int> sleepInBackground = (sleep) =>
            {
                Task.Delay(TimeSpan.FromMilliseconds(sleep)).Wait();
            };

            Func<ITimer> createTimer = () => { return new MNTimer(); };

            // Returns true if ev is signalled within timeout milliseconds and false on timeout; a
            // timeout of -1 waits without limit.
            Func<ManualResetEvent, int, bool> waitHandle = (ev, timeout) =>
            {
                return ev.WaitOne(timeout);
            };
            IPictureImportHandler pictureImportHandler = HostPictureImportHandler;

            Func<GPSTrackingManagerBase> getGPSTrackingManager = () =>
            {
                return new GPSTrackingManager();
            };

            Action<bool> startNetworkIndicator = nSet =>
            {                
            };

            var applicationVersion = GetApplicationVersion();
            // Uses url as given and sends no credential or token; unlike callWebRequestReader
            // below, it does not pass the address through HostRequestUrl.
            Func<string, string, string, int, string> callWebRequest = (url, action, envelope, timeout) =>
            {
                using (var helper = WebRequestHelper.CreateWebRequest(url, action, null, null))
                {
                    return helper.CallWebRequest(envelope, timeout);
                }
            };
            Func<string, string, string, NTLMCredential, int, string, StreamReader> callWebRequestReader = (url, action, envelope, credential, timeout, o365Token) =>
            {
                // HostRequestUrl, read on each call, may rewrite the address. An NTLMCredential
                // becomes a NetworkCredential with user name, password and domain, and a null
                // credential stays null.
                using (var helper = WebRequestHelper.CreateWebRequest(HostRequestUrl == null ? url : HostRequestUrl(url), action, credential == null ? null : new System.Net.NetworkCredential(credential.UserName, credential.Password, credential.Domain), o365Token))
                {
                    return helper.CallWebRequestReader(envelope, timeout);
                }
            };
            IViewFactory viewFactory = HostViewFactory ?? new ViewFactory();

            Func<bool> getIsNetworkAvailable = () => { return NetworkInterface.GetIsNetworkAvailable(); };

            // When the host gives no barcode readers, this empty-list factory fills that argument
            // slot of MNPlatform.Create.
            Func<List<KeyValuePair<Type, Func<bool>>>> getAppRootStackValidatorRules = () => { return new List<KeyValuePair<Type, Func<bool>>>(); };
            Action setupGeneralValidatorRules = () =>
            {
            };
            ModalSignatureHandler modalSignatureHandler = new ModalSignatureHandler();
            Func<int, string> convertKeyCodeToDeviceKey = (keyCode) => { return String.Empty; };
            // Counts a type as its own subclass, since IsSubclassOf alone gives false for equal
            // types. isSubclass(typeof(object), typeof(object)) is true through the equality test,
            // and typeof(string) against typeof(object) is true through IsSubclassOf.
            Func<Type, Type, bool> isSubclass = (t1, t2) => { return t1 == t2 || t1.GetTypeInfo().IsSubclassOf(t2); };

            Action<Dictionary<ColorArea, MNThemeColor>> onThemeChanged = (Dictionary<ColorArea, MNThemeColor> colors) => {};

            IFileOpenSave fileOpenSave = HostFileOpenSave;
            Action<bool> setScreenOrientationPortrait = (success) =>
            {
            };
            Func<IJSEngine> getJSEngine = () =>
            {
                return null;
            };

            // ClientVersion is computed again from the same assembly, so it matches
            // applicationVersion.
            var about = new Common.Utils.About()
            {
                Platform = "Diagnostics",
                ClientVersion = GetApplicationVersion()

            };
            // Returns the time unchanged and ignores the destination zone name.
            Func<DateTime, string, DateTime> convertUtcToTimeZone = (dateTime, destTimeZone) => dateTime;

            Action<int, string> sendTelemetryTraces = (level, message) 
                => {}; 
              
            Func<ImageSize> getImageSize = () => { return ImageSize.Large;  };

            ICompressionHelper compressionHelper = new CompressionHelper();

            Func<DateTime> getCurrentDateTime = () => {
                return DateTime.Now;
            };

            // This empty-list factory is used only when HostZplPrinters is null.
            Func<List<KeyValuePair<Type, Func<bool>>>> getSWLocalDefinitionChangeValidators = () => { return new List<KeyValuePair<Type, Func<bool>>>(); };
            // Each call builds a new ADAuthenticatorMock for the given login configuration.
            Func<LoginConfiguration, IADAuthenticator> getADAuthenticator = (loginConfiguration) =>  new ADAuthenticatorMock(loginConfiguration);  

            // The contact helper after getGPSTrackingManager is null unless a host hands one in;
            // several other services are also null or no-op lambdas here, so platform code must
            // tolerate them in this edition.
            MNPlatform.Create(platformType, platformBehavior, databaseManager,
                settingDBManager, loginSettingDBManager, getDeviceId,
                myFileHelper, fileHelper, messageBoxHelper, toastHelper,
                modalDialogHandler, modalMenuHandler, navigate, goBack, invokeOnMainThread,
                invokeOnMainThreadWithParameter, encHelper, extraActionHelper, startBackgroundTask,
                sleepInBackground, createTimer, waitHandle, pictureImportHandler, HostGPSTrackingManager ?? getGPSTrackingManager,
                HostContactImportExportHelper, startNetworkIndicator, applicationVersion, callWebRequest, callWebRequestReader,
                viewFactory, getIsNetworkAvailable, HostBarcodeReaders ?? getAppRootStackValidatorRules, setupGeneralValidatorRules, modalSignatureHandler,
                convertKeyCodeToDeviceKey, isSubclass, onThemeChanged, fileOpenSave, setScreenOrientationPortrait,
                getJSEngine, about, convertUtcToTimeZone, sendTelemetryTraces, getImageSize, compressionHelper, getCurrentDateTime, HostZplPrinters ?? getSWLocalDefinitionChangeValidators, getADAuthenticator);
        }

        private static string GetApplicationVersion()
        {
            // The executing assembly is the one that holds this class.
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return "" + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
        }

        private static string GetDeviceId()
        {
            // A fixed value, so every run reports the same device id.
            return "Diagnostics";
        }

    }
}
