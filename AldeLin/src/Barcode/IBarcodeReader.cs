/*
 * Base reader types. BarcodeReaderBase raises BarcodeScanned through OnTagRead, and its subclasses
 * mark the camera, device and serial kinds that BarcodeManager looks for. The camera reader holds
 * a finished scan between OnScanFinished and HandleScan.
 */
using System;

namespace AldeLin.Barcode
{
  public class BarcodeReaderBase : Disposable
  {
    public virtual bool IsEnabled { get; set; }

    public event Action<string, string> BarcodeScanned;

    /// <summary>
    /// The raw bytes are not passed on. The event is copied to a local first so that the null check
    /// and the call use the same delegate list.
    /// </summary>
    protected virtual void OnTagRead(string text, byte[] raw, string originalCharacters)
    {
      var ev = BarcodeScanned;
      if (ev != null)
        ev(text, originalCharacters);
    }
  }

  public class BarcodeReaderCameraBase : BarcodeReaderBase
  {
    public bool InProgress { get; private set; }

    private string _Barcode;

    public BarcodeReaderCameraBase()
      : base()
    {
    }

    protected virtual void OpenCameraScanner(object owner)
    {
    }

    public void StartCameraScan(object owner)
    {
      InProgress = true;
      OpenCameraScanner(owner);
    }

    /// <summary>
    /// For a Code 128 result, a leading "]C1" is removed, so "]C1012345" is stored as "012345".
    /// Other results are stored unchanged.
    /// </summary>
    public void OnScanFinished(string barcode, bool isCode128)
    {
      InProgress = false;
      _Barcode = barcode;
      if (barcode != null && isCode128 && barcode.StartsWith("]C1"))
        _Barcode = barcode.Substring(3);
    }

    /// <summary>
    /// A stored barcode is raised at most once: it is cleared afterwards, and a null or empty
    /// result raises nothing.
    /// </summary>
    public void HandleScan()
    {
      if (!String.IsNullOrEmpty(_Barcode))
      {
        OnTagRead(_Barcode, null, _Barcode); //No raw buffer is passed because it is not used
      }
      _Barcode = null;
    }
  }

  public class BarcodeReaderDeviceBase : BarcodeReaderBase
  {
    public virtual void StartDeviceScan()
    {
      //Implemented in overridden classes
    }

    public virtual bool IsScanButtonConfigurable()
    {
      return false;
    }
  }

  public class BarcodeReaderSerialBase : BarcodeReaderBase
  {

  }
}
