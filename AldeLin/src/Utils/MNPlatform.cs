/*
 * Collects every platform-specific service, factory and callback that shared code needs into one
 * object, reached through the static Inst property. A platform host calls Create with its
 * implementations. Create builds an instance and stores it in InstanceHandler, whose default
 * holder is set up by the static constructor. Shared code then calls through Inst, for example
 * Inst.BeginInvoke to run work on the GUI thread or Inst.Navigate to change screens. Every
 * property has a private setter and is assigned only in the constructor, so it keeps the value the
 * host supplied; Trace and GetImageSize are public fields and can be replaced later.
 */
namespace AldeLin.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using AldeLin.Card;
    using AldeLin.Card.Contact;
    using AldeLin.Card.Signature;
    using AldeLin.Common.Utils;
    using AldeLin.Database;
    using AldeLin.GPSTracking;
    using AldeLin.Login;
    using AldeLin.Offline;
    using AldeLin.Utils.Modal;
    using AldeLin.Utils.ModalMenu;
    using AldeLin.WebService.Caller;

    /// <summary>
    /// Singleton class to make all static and platfrom specifix implementation avaliable from shared code
    /// </summary>
    public class MNPlatform
    {
        /// <summary>
        /// Kept private so callers must go through Navigate, which records NavigationParam before
        /// each navigation; the raw callback receives only the frame and view type, never the
        /// parameter.
        /// </summary>
        private Action<object, NavigationViewType> _Navigate;

        /// <summary>
        /// A public field rather than a private-set property, so any code can swap the trace sink
        /// after construction; it forwards an int and a message string to whatever callback the
        /// host supplied.
        /// </summary>
        public Action<int, string> Trace;

        /// <summary>
        /// Also a public field, so it can be reassigned after construction, unlike the private-set
        /// properties below.
        /// </summary>
        public Func<ImageSize> GetImageSize;

        /// <summary>
        /// Holds the current instance for Inst and Create; the public setter lets a host swap the
        /// holding strategy, after which Inst reads from the new holder, so an instance stored in
        /// the old holder is no longer returned.
        /// </summary>
        public static ISingletonInstance<MNPlatform> InstanceHandler { get; set; }

        static MNPlatform()
        {
            // Runs before any static member is touched, so Create can assign
            // InstanceHandler.Instance without first checking the holder for null.
            InstanceHandler = new SimpleSingletonInstance<MNPlatform>();
        }

        /// <summary>
        /// Only stores each argument and calls none of them, and nothing is checked for null, so a
        /// missing implementation shows up only when the matching member is first used, for example
        /// a null modalDialogHandler fails in Destroy.
        /// </summary>
        public MNPlatform(
            MNPlatformType platformType,
            MNPlatformBehavior platformBehavior,
            Func<DatabaseType, LoginConfiguration, IDatabaseManager> createDatabaseManagerFunc,
            Func<ISettingDBManager> createSettingDBManagerFunc,
            Func<LoginConfiguration, bool, ILoginSettingDatabaseManager> createLoginSettingDBManager,
            Func<string> getDeviceId,
            IFileHelper fileHelper,
            ISystemFileHelper systemFileHelper,
            IMessageBoxHelper messageBoxHelper,
            IToastHelper toastHelper,
            ModalDialogHandlerBase modalDialogHandler,
            IModalMenuHandler modalMenuHandler,
            Action<object, NavigationViewType> navigate,
            Action<object> goBack,
            Action<Action> beginInvoke,
            Action<Action<object>, object> beginInvokeWithParam,
            IEncryptionHelper encryptionHelper,
            IExtraActionHelper extraActionHelper,
            Action<Action> startThread,
            Action<int> sleep,
            Func<ITimer> createTimer,
            Func<ManualResetEvent, int, bool> waitOne,
            IPictureImportHandler pictureImportHandler,
            Func<GPSTrackingManagerBase> createGPSTrackingManager,
            ContactImportExportHelperBase contactImportExportHelper,
            Action<bool> setUserIdleDetectionMode,
            string version,
            Func<string, string, string, int, string> callLicenseServer,
            Func<string, string, string, NTLMCredential, int, string, StreamReader> callSoapReader,
            IViewFactory viewFactory,
            Func<bool> isNetworkAvailable,
            Func<List<KeyValuePair<Type, Func<bool>>>> getAvailableBarcodeReaders,
            Action exitApplication,
            ISignatureHandler signatureHandler,
            Func<int, string> getKeyText,
            Func<Type, Type, bool> isTypeAssignableFrom,
            Action<Dictionary<ColorArea, MNThemeColor>> applyTheme,
            IFileOpenSave fileOpenSaveHandler,
            Action<bool> playSound,
            Func<IJSEngine> createJSEngine,
            About about,
            Func<DateTime, string, DateTime> convertDateTime,
            Action<int, string> trace,
            Func<ImageSize> getImageSize,
            ICompressionHelper compressionHelper,
            Func<DateTime> getNow,
            Func<List<KeyValuePair<Type, Func<bool>>>> getAvailableZplPrinters,
            Func<LoginConfiguration, IADAuthenticator> createADAuthenticatorFunc)
        {
            this.PlatformType = platformType;
            this.PlatformBehavior = platformBehavior;
            this.CreateDatabaseManager = createDatabaseManagerFunc;
            this.CreateSettingDBManager = createSettingDBManagerFunc;
            this.CreateLoginSettingDBManager = createLoginSettingDBManager;
            this.GetDeviceId = getDeviceId;
            this.FileHelper = fileHelper;
            this.SystemFileHelper = systemFileHelper;
            this.MessageBoxHelper = messageBoxHelper;
            this.ToastHelper = toastHelper;
            this.ModalDialogHandler = modalDialogHandler;
            this.ModalMenuHandler = modalMenuHandler;
            // Stored under the private field rather than a property, so the plain callback is not
            // exposed and NavigationParam cannot be skipped.
            this._Navigate = navigate;
            this.GoBack = goBack;
            this.BeginInvoke = beginInvoke;
            this.BeginInvokeWithParam = beginInvokeWithParam;
            this.EncryptionHelper = encryptionHelper;
            this.ExtraActionHelper = extraActionHelper;
            this.StartThread = startThread;
            this.Sleep = sleep;
            this.CreateTimer = createTimer;
            this.WaitOne = waitOne;
            this.PictureImportHandler = pictureImportHandler;
            this.CreateGPSTrackingManager = createGPSTrackingManager;
            this.ContactImportExportHelper = contactImportExportHelper;
            this.SetUserIdleDetectionMode = setUserIdleDetectionMode;
            this.Version = version;
            this.CallLicenseServer = callLicenseServer;
            this.CallSoapReader = callSoapReader;
            this.ViewFactory = viewFactory;
            this.IsNetworkAvailable = isNetworkAvailable;
            this.GetAvailableBarcodeReaders = getAvailableBarcodeReaders;
            this.ExitApplication = exitApplication;
            this.SignatureHandler = signatureHandler;
            this.GetKeyText = getKeyText;
            this.IsTypeAssignableFrom = isTypeAssignableFrom;
            this.ApplyTheme = applyTheme;
            this.FileOpenSaveHandler = fileOpenSaveHandler;
            this.PlaySound = playSound;
            this.CreateJSEngine = createJSEngine;
            this.About = about;
            this.ConvertDateTime = convertDateTime;
            this.Trace = trace;
            this.GetImageSize = getImageSize;
            this.CompressionHelper = compressionHelper;
            this.GetNow = getNow;
            this.GetAvailableZplPrinters = getAvailableZplPrinters;
            this.CreateADAuthenticatorFunc = createADAuthenticatorFunc;
        }

        /// <summary>
        /// Navigates to a view and stores the navigation parameter
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="type"></param>
        /// <param name="param"></param>
        public void Navigate(object frame, NavigationViewType type, object param = null)
        {
            // Set before the callback runs, so a view created during navigation already sees the
            // new value; calling Navigate(frame, type) without a parameter sets NavigationParam
            // back to null rather than keeping the previous one.
            this.NavigationParam = param;
            // The platform callback gets only frame and type; the target view reads its parameter
            // from NavigationParam.
            _Navigate(frame, type);
        }

        /// <summary>
        /// Returns o the last page/screen
        /// </summary>
        public Action<object> GoBack { get; private set; }

        /// <summary>
        /// Run a platfor method on the GUI thread
        /// </summary>
        public Action<Action> BeginInvoke { get; private set; }

        /// <summary>
        /// Run a platfor method on the GUI thread
        /// </summary>
        public Action<Action<object>, object> BeginInvokeWithParam { get; private set; }

        /// <summary>
        /// Reads the holder on every access, so it reflects a later Create or a replaced
        /// InstanceHandler; it returns whatever the holder has, so Create must run before shared
        /// code relies on it.
        /// </summary>
        public static MNPlatform Inst => InstanceHandler.Instance;

        /// <summary>
        /// Takes the same parameters as the constructor, in the same order, and forwards them
        /// unchanged; each call replaces the stored instance without calling Destroy on the
        /// previous one, so a caller replacing a live instance should destroy it first.
        /// </summary>
        public static void Create(
            MNPlatformType platformType,
            MNPlatformBehavior platformBehavior,
            Func<DatabaseType, LoginConfiguration, IDatabaseManager> createDatabaseManagerFunc,
            Func<ISettingDBManager> createSettingDBManagerFunc,
            Func<LoginConfiguration, bool, ILoginSettingDatabaseManager> createLoginSettingDBManager,
            Func<string> getDeviceId,
            IFileHelper fileHelper,
            ISystemFileHelper systemFileHelper,
            IMessageBoxHelper messageBoxHelper,
            IToastHelper toastHelper,
            ModalDialogHandlerBase modalDialogHandler,
            IModalMenuHandler modalMenuHandler,
            Action<object, NavigationViewType> navigate,
            Action<object> goBack,
            Action<Action> beginInvoke,
            Action<Action<object>, object> beginInvokeWithParam,
            IEncryptionHelper encryptionHelper,
            IExtraActionHelper extraActionHelper,
            Action<Action> startThread,
            Action<int> sleep,
            Func<ITimer> createTimer,
            Func<ManualResetEvent, int, bool> waitOne,
            IPictureImportHandler pictureImportHandler,
            Func<GPSTrackingManagerBase> createGPSTrackingManager,
            ContactImportExportHelperBase contactImportExportHelper,
            Action<bool> setUserIdleDetectionMode,
            string version,
            Func<string, string, string, int, string> callLicenseServer,
            Func<string, string, string, NTLMCredential, int, string, StreamReader> callSoapReader,
            IViewFactory viewFactory,
            Func<bool> isNetworkAvailable,
            Func<List<KeyValuePair<Type, Func<bool>>>> getAvailableBarcodeReaders,
            Action exitApplication,
            ISignatureHandler signatureHandler,
            Func<int, string> getKeyText,
            Func<Type, Type, bool> isTypeAssignableFrom,
            Action<Dictionary<ColorArea, MNThemeColor>> applyTheme,
            IFileOpenSave fileOpenSaveHandler,
            Action<bool> playSound,
            Func<IJSEngine> createJSEngine,
            About about,
            Func<DateTime, string, DateTime> convertDateTime,
            Action<int, string> trace,
            Func<ImageSize> getImageSize,
            ICompressionHelper compressionHelper,
            Func<DateTime> getNow,
            Func<List<KeyValuePair<Type, Func<bool>>>> getAvailableZplPrinters,
            Func<LoginConfiguration, IADAuthenticator> createADAuthenticatorFunc)
        {
            // The new instance becomes visible through Inst as soon as this assignment completes.
            InstanceHandler.Instance = new MNPlatform(
                platformType,
                platformBehavior,
                createDatabaseManagerFunc,
                createSettingDBManagerFunc,
                createLoginSettingDBManager,
                getDeviceId,
                fileHelper,
                systemFileHelper,
                messageBoxHelper,
                toastHelper,
                modalDialogHandler,
                modalMenuHandler,
                navigate,
                goBack,
                beginInvoke,
                beginInvokeWithParam,
                encryptionHelper,
                extraActionHelper,
                startThread,
                sleep,
                createTimer,
                waitOne,
                pictureImportHandler,
                createGPSTrackingManager,
                contactImportExportHelper,
                setUserIdleDetectionMode,
                version,
                callLicenseServer,
                callSoapReader,
                viewFactory,
                isNetworkAvailable,
                getAvailableBarcodeReaders,
                exitApplication,
                signatureHandler,
                getKeyText,
                isTypeAssignableFrom,
                applyTheme,
                fileOpenSaveHandler,
                playSound,
                createJSEngine,
                about,
                convertDateTime,
                trace,
                getImageSize,
                compressionHelper,
                getNow,
                getAvailableZplPrinters,
                createADAuthenticatorFunc);
        }

        /// <summary>
        /// Releases only the modal dialog handler and then the message box helper; every other
        /// member stays assigned, and the instance is still returned by Inst afterwards.
        /// </summary>
        public void Destroy()
        {
            this.ModalDialogHandler.Destroy();
            this.MessageBoxHelper.Destroy();
        }

        /// <summary>
        /// Run a platfor method
        /// </summary>
        public Action<Action> StartThread { get; private set; }

        /// <summary>
        /// Run a platfor method
        /// </summary>
        public Action<int> Sleep { get; private set; }

        /// <summary>
        /// Run a platfor method
        /// </summary>
        public Func<ITimer> CreateTimer { get; private set; }

        /// <summary>
        /// Run a platfor method
        /// </summary>
        public Func<ManualResetEvent, int, bool> WaitOne { get; private set; }

        /// <summary>
        /// Supplied by the host and stored as given.
        /// </summary>
        public IPictureImportHandler PictureImportHandler { get; private set; }

        /// <summary>
        /// A factory rather than a stored manager, so each call yields whatever the platform
        /// callback creates.
        /// </summary>
        public Func<GPSTrackingManagerBase> CreateGPSTrackingManager { get; private set; }

        public ContactImportExportHelperBase ContactImportExportHelper { get; private set; }

        public IEncryptionHelper EncryptionHelper { get; private set; }

        /// <summary>
        /// Written only by Navigate; it holds the parameter of the most recent navigation until the
        /// next Navigate call overwrites it.
        /// </summary>
        public object NavigationParam { get; private set; }

        /// <summary>
        /// Sets the idle timeout setting of the platform
        /// </summary>
        public Action<bool> SetUserIdleDetectionMode { get; private set; }

        /// <summary>
        /// Supplied by the host and stored as given.
        /// </summary>
        public ICompressionHelper CompressionHelper { get; private set; }

        public string Version { get; private set; }

        /// <summary>
        /// Delegates the license server call to the platform; shared code passes three strings and
        /// an int and receives the string result.
        /// </summary>
        public Func<string, string, string, int, string> CallLicenseServer { get; private set; }

        /// <summary>
        /// Delegates the SOAP call to the platform, which returns its response as a StreamReader
        /// built from the arguments passed in, including an NTLMCredential.
        /// </summary>
        public Func<string, string, string, NTLMCredential, int, string, StreamReader> CallSoapReader { get; private set; }

        /// <summary>
        /// Evaluated on each call through the platform callback; no result is cached here.
        /// </summary>
        public Func<bool> IsNetworkAvailable { get; private set; }

        public IExtraActionHelper ExtraActionHelper { get; private set; }

        public IViewFactory ViewFactory { get; private set; }

        /// <summary>
        /// Each entry pairs a Type with a Func&lt;bool&gt; from the platform; the list comes from
        /// the callback on every call and is not cached here.
        /// </summary>
        public Func<List<KeyValuePair<Type, Func<bool>>>> GetAvailableBarcodeReaders { get; private set; }

        /// <summary>
        /// Same shape as GetAvailableBarcodeReaders: pairs of a Type and a Func&lt;bool&gt;,
        /// produced by the platform callback on every call.
        /// </summary>
        public Func<List<KeyValuePair<Type, Func<bool>>>> GetAvailableZplPrinters { get; private set; }

        /// <summary>
        /// Stored as given and never called inside this class.
        /// </summary>
        public Action ExitApplication { get; private set; }

        public ISignatureHandler SignatureHandler { get; private set; }

        /// <summary>
        /// Maps an int to a display string through the platform callback.
        /// </summary>
        public Func<int, string> GetKeyText { get; private set; }

        /// <summary>
        /// The type compatibility check is answered by the platform callback, not by reflection in
        /// this class; the two Type arguments are passed through in the caller's order.
        /// </summary>
        public Func<Type, Type, bool> IsTypeAssignableFrom { get; private set; }

        /// <summary>
        /// Receives a map from ColorArea to MNThemeColor and hands it to the platform to apply.
        /// </summary>
        public Action<Dictionary<ColorArea, MNThemeColor>> ApplyTheme { get; private set; }

        public IFileOpenSave FileOpenSaveHandler { get; private set; }

        public Action<bool> PlaySound { get; private set; }

        /// <summary>
        /// A factory, so each call asks the platform for an engine rather than reusing one held
        /// here.
        /// </summary>
        public Func<IJSEngine> CreateJSEngine { get; private set; }

        public About About { get; private set; }

        /// <summary>
        /// Converts a DateTime using a string argument, entirely in the platform callback.
        /// </summary>
        public Func<DateTime, string, DateTime> ConvertDateTime { get; private set; }

        /// <summary>
        /// Shared code that reads the time through this callback uses the host's clock, not
        /// DateTime.Now directly.
        /// </summary>
        public Func<DateTime> GetNow { get; private set; }

        /// <summary>
        /// A factory taking a LoginConfiguration, so each call can build an authenticator for a
        /// different login setup.
        /// </summary>
        public Func<LoginConfiguration, IADAuthenticator> CreateADAuthenticatorFunc { get; private set; }

        /// <summary>
        /// Handler Device specific implementations
        /// </summary>
        public IFileHelper FileHelper { get; private set; }

        /// <summary>
        /// Stored as given, next to FileHelper, and never called inside this class.
        /// </summary>
        public ISystemFileHelper SystemFileHelper { get; private set; }

        /// <summary>
        /// Destroyed by Destroy after the modal dialog handler.
        /// </summary>
        public IMessageBoxHelper MessageBoxHelper { get; private set; }

        public IToastHelper ToastHelper { get; private set; }

        /// <summary>
        /// Destroyed first in Destroy.
        /// </summary>
        public ModalDialogHandlerBase ModalDialogHandler { get; private set; }

        public IModalMenuHandler ModalMenuHandler { get; private set; }

        /// <summary>
        /// Create a database that can be used by the main view model
        /// </summary>
        public Func<DatabaseType, LoginConfiguration, IDatabaseManager> CreateDatabaseManager { get; private set; }

        /// <summary>
        /// A factory; a new setting database manager comes from the platform on each call.
        /// </summary>
        public Func<ISettingDBManager> CreateSettingDBManager { get; private set; }

        /// <summary>
        /// A factory taking a LoginConfiguration and a bool, both passed straight to the platform.
        /// </summary>
        public Func<LoginConfiguration, bool, ILoginSettingDatabaseManager> CreateLoginSettingDBManager { get; private set; }

        /// <summary>
        /// Evaluated through the platform callback on each call; not cached here.
        /// </summary>
        public Func<string> GetDeviceId { get; private set; }

        /// <summary>
        /// Fixed for the life of the instance; only a new Create call yields a different value
        /// through Inst.
        /// </summary>
        public MNPlatformType PlatformType { get; private set; }

        /// <summary>
        /// Fixed for the life of the instance, like PlatformType.
        /// </summary>
        public MNPlatformBehavior PlatformBehavior { get; private set; }
    }
}
