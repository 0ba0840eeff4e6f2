/*
 * Plain data holders for barcode settings. BarcodeSettingParam describes which scanning modes a
 * screen can offer, and MNBarcodeSettings carries the values that BarcodeSettingsManager loads and
 * saves.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Barcode;
using AldeLin.Common.ViewModelController;
namespace AldeLin.Settings
{
    public class BarcodeSettingParam{
        public IList<BarcodeScannerMode> AvailableBarcodeModes { get; set; }
        public MNBarcodeSettings Settings { get; set; }

        /// <summary>
        /// The computed flags read AvailableBarcodeModes directly, so the list must be assigned
        /// before any of them is read.
        /// </summary>
        public bool IsCameraBarcodingAvailable {
            get
            {
                return AvailableBarcodeModes.Contains(BarcodeScannerMode.Camera);
            }
        }

        /// <summary>
        /// CharacterMode is the mode this property reports as HID.
        /// </summary>
        public bool IsHIDBarcodingAvailable
        {
            get
            {
                return AvailableBarcodeModes.Contains(BarcodeScannerMode.CharacterMode);
            }
        }

        public bool IsScanButtonConfigurable { get; set; }
		
        public bool IsNFCBarcodingAvailable { get; set; }

        public bool isNFCBarcodingAvailable { get;set;}

        public bool AreMoreBarcodingModes
        {
            get
            {
                return AvailableBarcodeModes.Count > 1;
            }
        }
        public bool IsBarcodingAvailable
        {
            get
            {
                // True when at least one mode is listed or IsNFCBarcodingAvailable is set, so NFC
                // alone is enough.
                return AvailableBarcodeModes.Count > 0 || IsNFCBarcodingAvailable;
            }
        }
    }
    public class MNBarcodeSettings
    {
        public BarcodeFocusBehavior FocusBehavior { get; set; }
        public BarcodeScannerMode BarcodeScannerMode { get; set; }
        /// <summary>
        /// The key event lists are used outside Serial mode; the two strings below are used in
        /// Serial mode.
        /// </summary>
        public List<MNKeyEventData> BarcodePrefix { get; set; }
        public List<MNKeyEventData> BarcodePostfix { get; set; }
        public SerialSettings SerialSettings { get; set; }
        public string BarcodePrefixSerial { get; set; }
        public string BarcodePostfixSerial { get; set; }
        public Boolean IsNfcEnabled;
        public Int64 BarcodeMaxTimeDelta { get; set; }
        public Dictionary<Int32, Int32> BarcodeTranslations{get; set;}
    }
}
