/*
 * Holds one theme color per color area, starting from built-in defaults and later replaced by
 * values read from login settings, then hands the whole set to the platform to apply. Each color
 * is stored in settings as one integer per area, keyed by the prefix plus the area name, with red
 * in the lowest byte. Initialize must run before ApplyColors for stored colors to take effect;
 * until then the defaults are applied. Every read and replacement of the dictionary happens under
 * one lock.
 */
namespace AldeLin.Utils
{
    using AldeLin.Database;
    using System.Collections.Generic;

    /// <summary>
    /// Manages the app theme. Colors and logo.
    /// </summary>
    public class ThemeManager
    {
        private static ThemeManager __Instance;

        public static ThemeManager Instance
        {
            get
            {
                // The single instance is created on the first access to Instance.
                if (__Instance == null)
                {
                    __Instance = new ThemeManager();
                }
                return __Instance;
            }
        }

        /// <summary>
        /// Setting keys are this prefix plus the enum member name, so the Background color is
        /// stored under "ThemeColor_Background".
        /// </summary>
        public static string SETTING_PREFIX = "ThemeColor_";

        /// <summary>
        /// Special application settings like default color
        /// </summary>
        private Dictionary<ColorArea, MNThemeColor> _Colors = new Dictionary<ColorArea, MNThemeColor>();

        private object _Lock = new object();

        public ThemeManager()
        {
            // Filling the same six areas as Initialize lets GetColor work before any settings are
            // loaded; asking GetColor for any other area throws KeyNotFoundException.
            _Colors[ColorArea.Background] = GetDefaultColorValue(ColorArea.Background);
            _Colors[ColorArea.Normal] = GetDefaultColorValue(ColorArea.Normal);
            _Colors[ColorArea.Dark] = GetDefaultColorValue(ColorArea.Dark);
            _Colors[ColorArea.Border] = GetDefaultColorValue(ColorArea.Border);
            _Colors[ColorArea.FirstLine] = GetDefaultColorValue(ColorArea.FirstLine);
            _Colors[ColorArea.Title] = GetDefaultColorValue(ColorArea.Title);
        }

        public void Initialize(ILoginSettingDatabaseManager db)
        {
            lock (_Lock)
            {
                // Clearing and refilling inside a single lock means GetColor and ApplyColors never
                // see a partly filled dictionary.
                _Colors.Clear();
                _Colors[ColorArea.Background] = GetThemeColor(db, ColorArea.Background);
                _Colors[ColorArea.Normal] = GetThemeColor(db, ColorArea.Normal);
                _Colors[ColorArea.Dark] = GetThemeColor(db, ColorArea.Dark);
                _Colors[ColorArea.Border] = GetThemeColor(db, ColorArea.Border);
                _Colors[ColorArea.FirstLine] = GetThemeColor(db, ColorArea.FirstLine);
                _Colors[ColorArea.Title] = GetThemeColor(db, ColorArea.Title);
            }
        }

        public MNThemeColor GetColor(ColorArea area)
        {
            MNThemeColor res;

            lock (_Lock)
            {
                res = _Colors[area];
            }

            return res;
        }

        private MNThemeColor GetThemeColor(ILoginSettingDatabaseManager db, ColorArea name)
        {
            // -1 means the setting is missing, which falls back to the default; a value packed by
            // GetColorvalue from components in 0..255 is never negative, so it cannot be mistaken
            // for the sentinel.
            int colorValue = db.LoadSettingInt(SETTING_PREFIX + name.ToString(), -1);

            if (colorValue == -1)
            {
                return GetDefaultColorValue(name);
            }

            // Unpacks bytes low to high: 197121 gives R = 197121 & 0xff = 1, G = 770 & 0xff = 2, B
            // = 3.
            return new MNThemeColor()
            {
                Name = name,
                R = colorValue & 0xff,
                G = (colorValue >> 8) & 0xff,
                B = (colorValue >> 16) & 0xff
            };
        }


        public static int GetColorvalue(MNThemeColor color)
        {
            // Inverse of the unpacking in GetThemeColor: R=1, G=2, B=3 gives 1 + 512 + 196608 =
            // 197121.
            return color.R | (color.G << 8) | (color.B << 16);
        }

        public void ApplyColors()
        {
            lock (_Lock)
            {
                // The live dictionary itself is passed on while the lock is still held.
                MNPlatform.Inst.ApplyTheme(_Colors);
            }
        }

        /// <summary>
        /// Return the color that is used if no custom color is defined
        /// </summary>
        private static MNThemeColor GetDefaultColorValue(ColorArea color)
        {
            // Each of the six areas used here has a case, so null is returned only for other
            // areas; Dark and FirstLine share the same default values.
            switch (color)
            {
                case ColorArea.Normal:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 51,
                        G = 164,
                        B = 227
                    };
                case ColorArea.Background:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 0xE1,
                        G = 0xF2,
                        B = 0xFB
                    };
                case ColorArea.Border:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 0x11,
                        G = 0x56,
                        B = 0x7B
                    };
                case ColorArea.Dark:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 0x22,
                        G = 0x7D,
                        B = 0xAF
                    };               
                case ColorArea.FirstLine:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 0x22,
                        G = 0x7D,
                        B = 0xAF
                    };
                case ColorArea.Title:
                    return new MNThemeColor()
                    {
                        Name = color,
                        R = 0xFF,
                        G = 0xFF,
                        B = 0xFF
                    };    
                default:
                    return null;
            }
        }
    }
}
