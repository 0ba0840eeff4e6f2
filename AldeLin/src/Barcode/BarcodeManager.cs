/*
 * Static hub that owns at most one main reader and one NFC reader. Each is created by reflection
 * from the platform's list of reader types, and each entry in that list comes with an availability
 * probe. Initialize picks a type for the requested mode, and InitializeNfc does the same for NFC;
 * both subscribe to the reader's BarcodeScanned event. Scans are then queued onto the platform's
 * BeginInvoke to reach the registered listener. FocusMode derives the field focus style from the
 * current mode, the NFC state and the focus behavior setting. Initialize does nothing while a main
 * reader exists, so switching modes needs Deinitialize first.
 */
using System;
using System.Collections.Generic;
using AldeLin.Barcode.Exceptions;
using AldeLin.Utils;
using System.Linq;

namespace AldeLin.Barcode
{
  public static class BarcodeManager
  {
    private static BarcodeReaderBase _ReaderInstance;
    private static BarcodeReaderNFCBase _NfcReaderInstance;
    /// <summary>
    /// Holds pairs of reader type and availability probe, fetched from the platform on first use
    /// and kept for the lifetime of the process.
    /// </summary>
    private static List<KeyValuePair<Type, Func<bool>>> _AvailableBarcodeReaders;

    /// <summary>
    /// Mode stays NotSet until an Initialize succeeds. Deinitialize does not reset it.
    /// </summary>
    public static BarcodeScannerMode Mode { get; private set; }

    public static bool IsNFCEnabled { get { return _NfcReaderInstance != null && _NfcReaderInstance.IsEnabled; } }

    public static IBarcodeListener BarcodeListener { get; private set; }

    static BarcodeManager()
    {
      Mode = BarcodeScannerMode.NotSet;
    }

    public static void SetBarcodeListener(IBarcodeListener listener)
    {
      BarcodeListener = listener;
    }

    public static BarcodeReaderBase ReaderInstance { get { return _ReaderInstance; } }
    /// <summary>
    /// These typed views cast the single main reader. They return null when no reader exists and
    /// throw InvalidCastException when the reader is of another kind.
    /// </summary>
    public static BarcodeReaderCameraBase CameraReaderInstance { get { return (BarcodeReaderCameraBase)_ReaderInstance; } }
    public static BarcodeReaderKeyboardBase KeyboardReaderInstance { get { return (BarcodeReaderKeyboardBase)_ReaderInstance; } }
    public static BarcodeReaderDeviceBase DeviceReaderInstance { get { return (BarcodeReaderDeviceBase)_ReaderInstance; } }

    public static BarcodeFocusMode FocusMode
    {
      get
      {
        // IsEnabled can only be true when a reader exists, so this returns NoFocus exactly when
        // neither reader has been created.
        if (!IsInitialized && !IsEnabled)
          return BarcodeFocusMode.NoFocus;

        switch (Mode)
        {
          case BarcodeScannerMode.DeviceSpecific:
          case BarcodeScannerMode.CharacterMode:
          case BarcodeScannerMode.SocketMobile:
          case BarcodeScannerMode.Serial:
            // For these modes, SmartScanning maps to page-wide focus and any other behavior maps
            // to single-field focus.
            return Settings.BarcodeSettingsManager.Instance.Settings.FocusBehavior ==
                   BarcodeFocusBehavior.SmartScanning
              ? BarcodeFocusMode.PageFocus
              : BarcodeFocusMode.SingleFocus;
          case BarcodeScannerMode.Camera:
            // A camera reader alone gives no focus; only an enabled NFC reader adds the camera
            // variants. For example, Camera mode with NFC enabled and SmartScanning gives
            // PageFocusWithCamera.
            if (IsNFCEnabled)
              return Settings.BarcodeSettingsManager.Instance.Settings.FocusBehavior ==
                     BarcodeFocusBehavior.SmartScanning
                ? BarcodeFocusMode.PageFocusWithCamera
                : BarcodeFocusMode.SingleFocusWithCamera;

            return BarcodeFocusMode.NoFocus;
          case BarcodeScannerMode.Off:
          case BarcodeScannerMode.NotSet:
          default:
            if (IsNFCEnabled)
              return Settings.BarcodeSettingsManager.Instance.Settings.FocusBehavior ==
                     BarcodeFocusBehavior.SmartScanning
                ? BarcodeFocusMode.PageFocus
                : BarcodeFocusMode.SingleFocus;

            return BarcodeFocusMode.NoFocus;
        }
      }
    }

    public static bool IsCharacterMode { get { return Mode == BarcodeScannerMode.CharacterMode; } }

    public static bool IsFocusVisible { get { return FocusMode != BarcodeFocusMode.NoFocus; } }

    public static bool IsSingleFocusVisible
    {
      get
      {
        return FocusMode == BarcodeFocusMode.SingleFocus ||
               FocusMode == BarcodeFocusMode.SingleFocusWithCamera;
      }
    }

    public static bool IsPageFocusVisible
    {
      get { return FocusMode == BarcodeFocusMode.PageFocus || FocusMode == BarcodeFocusMode.PageFocusWithCamera; }
    }

    /// <summary>
    /// Each probe is invoked again on every access. The list can only hold Camera, DeviceSpecific
    /// and CharacterMode, in that order, and never Serial or SocketMobile.
    /// </summary>
    public static IList<BarcodeScannerMode> AvailableModes
    {
      get
      {
        var res = new List<BarcodeScannerMode>();
        if (IsCameraAvailable)
          res.Add(BarcodeScannerMode.Camera);
        if (GetAvailableBarcodeReaders().Any(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderDeviceBase)) && t.Value()))
          res.Add(BarcodeScannerMode.DeviceSpecific);
        if (GetAvailableBarcodeReaders().Any(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderKeyboardBase)) && t.Value()))
          res.Add(BarcodeScannerMode.CharacterMode);

        return res;
      }
    }

    public static bool IsCameraAvailable { get { return GetAvailableBarcodeReaders().Any(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderCameraBase)) && t.Value()); } }

    public static bool IsNFCAvailable { get { return GetAvailableBarcodeReaders().Any(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderNFCBase)) && t.Value()); } }

    /// <summary>
    /// IsInitialized is true even when only the NFC reader exists, so it does not imply a main
    /// reader or a set Mode.
    /// </summary>
    public static bool IsInitialized { get { return _ReaderInstance != null || _NfcReaderInstance != null; } }
    public static bool IsEnabled { get { return (_ReaderInstance != null && _ReaderInstance.IsEnabled) || (_NfcReaderInstance != null && _NfcReaderInstance.IsEnabled); } }

    /// <summary>
    /// This is true only while a camera reader has started a scan and OnScanFinished has not yet
    /// been called on it.
    /// </summary>
    public static bool InProgress
    {
      get
      {
        return IsInitialized &&
               Mode == BarcodeScannerMode.Camera &&
               (_ReaderInstance is BarcodeReaderCameraBase) &&
               ((BarcodeReaderCameraBase)_ReaderInstance).InProgress;
      }
    }

    private static IList<KeyValuePair<Type, Func<bool>>> GetAvailableBarcodeReaders()
    {
      if (_AvailableBarcodeReaders == null)
      {
        _AvailableBarcodeReaders = MNPlatform.Inst.GetAvailableBarcodeReaders();
      }
      return _AvailableBarcodeReaders;
    }

    /// <summary>
    /// Each handler is unsubscribed before Dispose, and both fields are nulled so a later
    /// Initialize or InitializeNfc can create new readers.
    /// </summary>
    public static void Deinitialize()
    {
      if (_ReaderInstance != null)
      {
        _ReaderInstance.BarcodeScanned -= OnBarcodeScanned;
        _ReaderInstance.Dispose();
        _ReaderInstance = null;
      }

      if (_NfcReaderInstance != null)
      {
        _NfcReaderInstance.BarcodeScanned -= OnBarcodeScannedByNfc;
        _NfcReaderInstance.Dispose();
        _NfcReaderInstance = null;
      }
    }

    /// <summary>
    /// An existing main reader makes this return silently, even if it was created for a different
    /// mode. Off only records the mode and creates no reader, so a later call can still create one.
    /// NotSet throws ArgumentException, which InitializeReaders catches and shows.
    /// </summary>
    public static void Initialize(BarcodeScannerMode barcodeScannerMode)
    {
      if (_ReaderInstance != null)
        return;

      switch (barcodeScannerMode)
      {
        case BarcodeScannerMode.DeviceSpecific:
          InitializeDeviceSpecific();
          break;
        case BarcodeScannerMode.CharacterMode:
          InitializeCharacterMode();
          break;
        case BarcodeScannerMode.Camera:
          InitializeCamera();
          break;
        case BarcodeScannerMode.Serial:
          InitializeSerialMode();
          break;
        case BarcodeScannerMode.SocketMobile:
          throw new NotImplementedException();
        case BarcodeScannerMode.Off:
          Mode = BarcodeScannerMode.Off;
          break;
        // NotSet is rejected here because InitializeScanner resolves it through the platform
        // default before any reader is created.
        case BarcodeScannerMode.NotSet:
          throw new ArgumentException("Cannot initialize barcode scanner when barcode mode is not set!");
        default:
          throw new ArgumentException("Invalid BarcodeScannerMode enum value!");
      }
    }

    /// <summary>
    /// Takes the first type of the device kind in the list, without calling its availability probe.
    /// A missing type throws BarcodeScannerNotSupportedException, which
    /// InitializeDefaultBarcodeScanner turns into the Off mode. Any failure while creating or
    /// wiring the reader is wrapped in BarcodeScannerInitializationException.
    /// </summary>
    private static void InitializeDeviceSpecific()
    {
      var readerType = GetAvailableBarcodeReaders().Where(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderDeviceBase))).Select(kv => kv.Key).FirstOrDefault();
      if (readerType == null)
        throw new BarcodeScannerNotSupportedException();
      try
      {
        _ReaderInstance = (BarcodeReaderBase)Activator.CreateInstance(readerType);
        _ReaderInstance.IsEnabled = true;
        _ReaderInstance.BarcodeScanned += OnBarcodeScanned;
        Mode = BarcodeScannerMode.DeviceSpecific;
      }
      catch (Exception e)
      {
        throw new BarcodeScannerInitializationException(e);
      }
    }

    /// <summary>
    /// Unlike the other modes, the camera reader is not set enabled here. Its scans arrive only
    /// through StartCameraScan, OnScanFinished and HandleScan.
    /// </summary>
    private static void InitializeCamera()
    {
      var readerType = GetAvailableBarcodeReaders().Where(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderCameraBase))).Select(kv => kv.Key).FirstOrDefault();
      if (readerType == null)
        throw new BarcodeScannerInitializationException();
      try
      {
        _ReaderInstance = (BarcodeReaderBase)Activator.CreateInstance(readerType);
        _ReaderInstance.BarcodeScanned += OnBarcodeScanned;
        Mode = BarcodeScannerMode.Camera;
      }
      catch (Exception e)
      {
        throw new BarcodeScannerInitializationException(e);
      }
    }

    private static void InitializeCharacterMode()
    {
      InitBarcodeScannerMode(BarcodeScannerMode.CharacterMode, typeof(BarcodeReaderKeyboardBase));
    }

    /// <summary>
    /// Shared by character mode and serial mode. Mode is assigned only after the reader is created,
    /// enabled and subscribed.
    /// </summary>
    private static void InitBarcodeScannerMode(BarcodeScannerMode mode, Type modeType)
    {
      var readerType = GetAvailableBarcodeReaders().Where(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, modeType)).Select(kv => kv.Key).FirstOrDefault();
      if (readerType == null)
        throw new BarcodeScannerInitializationException();
      try
      {
        _ReaderInstance = (BarcodeReaderBase)Activator.CreateInstance(readerType);
        _ReaderInstance.IsEnabled = true;
        _ReaderInstance.BarcodeScanned += OnBarcodeScanned;
        Mode = mode;
      }
      catch (Exception e)
      {
        throw new BarcodeScannerInitializationException(e);
      }
    }

    private static void InitializeSerialMode()
    {
      InitBarcodeScannerMode(BarcodeScannerMode.Serial, typeof(BarcodeReaderSerialBase));
    }

    /// <summary>
    /// The NFC reader is managed separately from the main reader and can exist alongside any mode.
    /// It is not set enabled here.
    /// </summary>
    public static void InitializeNfc()
    {
      if (_NfcReaderInstance != null)
        return;

      var readerType = GetAvailableBarcodeReaders().Where(t => MNPlatform.Inst.IsTypeAssignableFrom(t.Key, typeof(BarcodeReaderNFCBase))).Select(kv => kv.Key).FirstOrDefault();
      if (readerType == null)
        throw new BarcodeScannerNotSupportedException();
      try
      {
        _NfcReaderInstance = (BarcodeReaderNFCBase)Activator.CreateInstance(readerType);
        _NfcReaderInstance.BarcodeScanned += OnBarcodeScannedByNfc;
      }
      catch (Exception e)
      {
        throw new BarcodeScannerInitializationException(e);
      }
    }

    /// <summary>
    /// NFC scans are flagged so they go to the device callback even when the main reader is a
    /// camera.
    /// </summary>
    private static void OnBarcodeScannedByNfc(string barcode, string originalCharacters)
    {
      OnBarcodeScanned(barcode, true, originalCharacters);
    }

    private static void OnBarcodeScanned(string barcode, string originalCharacters)
    {
      OnBarcodeScanned(barcode, false, originalCharacters);
    }

    private static void OnBarcodeScanned(string barcode, bool byNfc, string originalCharacters)
    {
      // The queued action checks the listener and the message box when it runs, not when the scan
      // happens. A scan that arrives while a message box is displayed is dropped.
      MNPlatform.Inst.BeginInvoke(() =>
      {
        if (BarcodeListener == null)
          return;

        if (MNPlatform.Inst.MessageBoxHelper.IsDisplayed)
          return;

        if (byNfc)
          BarcodeListener.OnBarcodeScannedByDevice(barcode, originalCharacters);
        else if (Mode == BarcodeScannerMode.Camera)
          BarcodeListener.OnBarcodeScannedByCamera(barcode);
        else
          BarcodeListener.OnBarcodeScannedByDevice(barcode, originalCharacters);
      });
    }
  }
}
