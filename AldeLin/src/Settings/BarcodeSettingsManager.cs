/*
 * Loads and saves barcode settings between the shared app settings store and a single
 * MNBarcodeSettings object, reached through one lazily created instance. LoadSettings builds a
 * fresh settings object from the stored keys, and SaveSettings or SaveNFCSettings write it back,
 * so Settings must be loaded or assigned before saving. Prefix and postfix share one key in two
 * formats: raw strings in Serial mode, and otherwise key event lists encoded as
 * "type,code;type,code". Barcode translations use the same "key,value;key,value" layout.
 */
using AldeLin.Barcode;
using AldeLin.Common.ViewModelController;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Settings
{
    public class BarcodeSettingsManager
    {
        private const char MAIN_KEY_EVENT_SETTING_SEPARATOR = ';';
        private const char MINOR_KEY_EVENT_SETTING_SEPARATOR = ',';
        public MNBarcodeSettings Settings { get; set; }
        private static BarcodeSettingsManager _Instance;
        private BarcodeSettingsManager()
        {
        }
        public static BarcodeSettingsManager Instance
        {
            get
            {
                // Created on first access and reused afterwards, so every caller sees the same
                // Settings.
                if (_Instance == null)
                {
                    _Instance = new BarcodeSettingsManager();
                }
                return _Instance;
            }
        }
        public void LoadSettings()
        {
            // Each load replaces the whole object, so references held to the earlier Settings go
            // stale.
            Settings = new MNBarcodeSettings();
            var oldBarcodeFocusSetting = SessionManager.Instance.AppSettings.LoadSetting("BarcodeFocusBehavior");
            // When the new key is empty or missing, the legacy boolean decides: true maps to
            // NextFieldAfterScan and false to Off.
            if(String.IsNullOrEmpty(oldBarcodeFocusSetting))
            {
                //We need to convert the old setting to the new one
                var barcodeFocusOld = SessionManager.Instance.AppSettings.LoadSettingBool("SettingNextFieldAfterScan");
                Settings.FocusBehavior = barcodeFocusOld ? BarcodeFocusBehavior.NextFieldAfterScan : BarcodeFocusBehavior.Off;
            }
            else
            {
                // The stored value is the enum's int form, as written by SaveSettings; a
                // non-numeric value makes Int32.Parse throw.
                Settings.FocusBehavior = (BarcodeFocusBehavior) Int32.Parse(oldBarcodeFocusSetting);
            }

            int barcodeMode = SessionManager.Instance.AppSettings.LoadSettingInt("SettingBarcodeScannerMode");
            // A stored -1 is read as Camera; any other number is cast straight to the mode.
            Settings.BarcodeScannerMode = (BarcodeScannerMode)(barcodeMode == -1 ? (int)BarcodeScannerMode.Camera : barcodeMode);

            // Only one format is filled per load. In Serial mode, BarcodePrefix and BarcodePostfix
            // stay null; in every other mode, SerialSettings and the serial strings stay null.
            if (Settings.BarcodeScannerMode == BarcodeScannerMode.Serial)
            {
                Settings.SerialSettings = SerialSettings.LoadFromXMLString(SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodeSerial"));
                Settings.BarcodePrefixSerial = SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodePrefix");
                Settings.BarcodePostfixSerial = SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodePostfix");
            }
            else
            {
                Settings.BarcodePrefix = GetKeyEventDataListFromString(SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodePrefix"));
                Settings.BarcodePostfix = GetKeyEventDataListFromString(SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodePostfix"));
            }
            // Stored as a ulong and cast to long here, mirroring the cast back in SaveSettings.
            Settings.BarcodeMaxTimeDelta = (long)SessionManager.Instance.AppSettings.LoadSettingULong("SettingBarcodeMaxTimeDelta");
            Settings.BarcodeTranslations = GetBarcodeTranslationsFromString(SessionManager.Instance.AppSettings.LoadSetting("SettingBarcodeTranslations"));
            Settings.IsNfcEnabled = SessionManager.Instance.AppSettings.LoadSettingBool("SettingBarcodeNfcEnabled");
        }
        public void SaveSettings()
        {
            var db = SessionManager.Instance.AppSettings;
            db.SaveSetting("BarcodeFocusBehavior", (int)Settings.FocusBehavior);

            db.SaveSetting("SettingBarcodeScannerMode", (int)Settings.BarcodeScannerMode);
            // Only Serial writes the serial strings. Every other mode, Camera included,
            // writes the encoded lists.
            db.SaveSetting("SettingBarcodePrefix", Settings.BarcodeScannerMode != BarcodeScannerMode.Serial ? GetSettingStringOfKeyEventDataList(Settings.BarcodePrefix) : Settings.BarcodePrefixSerial);
            db.SaveSetting("SettingBarcodePostfix", Settings.BarcodeScannerMode != BarcodeScannerMode.Serial ? GetSettingStringOfKeyEventDataList(Settings.BarcodePostfix) : Settings.BarcodePostfixSerial);
            // Written in every mode; when SerialSettings is null, ToXML returns null and that null
            // is what gets saved.
            db.SaveSetting("SettingBarcodeSerial", SerialSettings.ToXML(Settings.SerialSettings));
            db.SaveSetting("SettingBarcodeNfcEnabled", Settings.IsNfcEnabled);
            db.SaveSetting("SettingBarcodeMaxTimeDelta", (ulong)Settings.BarcodeMaxTimeDelta);
            db.SaveSetting("SettingBarcodeTranslations", GetSettingStringOfBarcodeTranslations(Settings.BarcodeTranslations)); 
        }

        /// <summary>
        /// Writes only the NFC flag and the focus behaviour, leaving the other barcode keys as they
        /// are stored.
        /// </summary>
        public void SaveNFCSettings()
        {
            var db = SessionManager.Instance.AppSettings;
            db.SaveSetting("SettingBarcodeNfcEnabled", Settings.IsNfcEnabled);
            db.SaveSetting("BarcodeFocusBehavior", (int)Settings.FocusBehavior);
        }

        /// <summary>
        /// Returns the first KeyPress event's key code as an upper-case char, so code 97 gives 'a'
        /// and then 'A'. Returns null when the prefix list is null, as in Serial mode, or when it
        /// holds no KeyPress.
        /// </summary>
        public Char? GetPrefixFirstCharacter()
        {
            if(Settings.BarcodePrefix == null)
            {
                return null;
            }
            var firstKeyPress = Settings.BarcodePrefix.FirstOrDefault(k => k.EventType == MNKeyEventType.KeyPress);
            if (firstKeyPress == null)
            {
                return null;
            }
            return Char.ToUpper((char)firstKeyPress.KeyCode);
        }
        /// <summary>
        /// For example, events (type 1, code 65) and (type 2, code 66) give "1,65;2,66", with the
        /// separator added before every entry except the first. Timestamps are not stored. An empty
        /// list gives "" and null gives null.
        /// </summary>
        public static string GetSettingStringOfKeyEventDataList(List<MNKeyEventData> list)
        {
            string result = "";
            if (list == null)
                return null;
			
            for (int i = 0; i < list.Count; i++)
            {
                var mnEvent = list[i];
                result += ( i == 0 ? "" : MAIN_KEY_EVENT_SETTING_SEPARATOR.ToString()) + ((int)mnEvent.EventType) + MINOR_KEY_EVENT_SETTING_SEPARATOR + mnEvent.KeyCode;
            }
            return result;
        }
        /// <summary>
        /// Reverses GetSettingStringOfKeyEventDataList, giving each parsed event the current time
        /// as its timestamp. A segment without a comma, or with non-numeric parts, makes parsing
        /// throw.
        /// </summary>
        private List<MNKeyEventData> GetKeyEventDataListFromString(String setting)
        {
            List<MNKeyEventData> result = new List<MNKeyEventData>();
            if (String.IsNullOrEmpty(setting))
                return result;
            foreach (var stringNewEvent in setting.Split(MAIN_KEY_EVENT_SETTING_SEPARATOR))
            {
                string[] minorKeys = stringNewEvent.Split(MINOR_KEY_EVENT_SETTING_SEPARATOR);
                result.Add(new MNKeyEventData((MNKeyEventType)Int32.Parse(minorKeys[0]), Int32.Parse(minorKeys[1]), MNPlatform.Inst.GetNow()));
            }
            return result;
        }
        /// <summary>
        /// These use the same characters as the key event separators and apply to the translation
        /// map.
        /// </summary>
        const char SETTING_EVENT_SEPARATOR = ';';
        const char SETTING_DATA_SEPARATOR = ',';
        public static string GetSettingStringOfBarcodeTranslations(Dictionary<Int32, Int32> dict)
        {
            string result = "";
            if (dict == null)
                return null;

            // Entries follow the dictionary's enumeration order. The result == "" test puts a
            // separator only after the first written pair, so {65:97, 66:98} gives "65,97;66,98".
            foreach(var key in dict.Keys)
            {
                result += (result == "" ? "" : SETTING_EVENT_SEPARATOR.ToString()) +  key + SETTING_DATA_SEPARATOR+dict[key];
            }
            return result;
        }
        private Dictionary<Int32, Int32> GetBarcodeTranslationsFromString(string setting)
        {
            Dictionary<Int32, Int32> result = new Dictionary<Int32, Int32>();
            if (String.IsNullOrEmpty(setting))
                return result;
            foreach (var stringNewEvent in setting.Split(SETTING_EVENT_SEPARATOR))
            {
                string[] minorKeys = stringNewEvent.Split(SETTING_DATA_SEPARATOR);
                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing.
                result[Int32.Parse(minorKeys[0])] = Int32.Parse(minorKeys[1]);
            }
            return result;
        }
    }
}
