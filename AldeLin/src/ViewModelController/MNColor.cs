/*
 * A color is either a predefined MNColorType or, through Parse, a Custom RGB value read from a
 * six-digit hex string.
 */
using System;
using AldeLin.Utils;

namespace AldeLin.ViewModelController
{
    public class MNColor
    {
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public MNColorType Type { get; private set; }

        /// <summary>
        /// A color built from a type alone leaves R, G and B at zero.
        /// </summary>
        public MNColor(MNColorType type)
        {
            Type = type;
        }

        private MNColor(byte r, byte g, byte b)
        {
            Type = MNColorType.Custom;
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// The input is RRGGBB with no leading mark; e.g. "FF8000" gives R 255, G 128 and B 0.
        /// Input that fails the length check or the StringHelper.IsHex check throws.
        /// </summary>
        public static MNColor Parse(string color)
        {
            if (!Check(color))
            {
                throw new Exception("Invalid color: " + color);
            }
            return new MNColor(Convert.ToByte(color.Substring(0, 2), 16),
        Convert.ToByte(color.Substring(2, 2), 16),
        Convert.ToByte(color.Substring(4, 2), 16));
        }

        private static bool Check(string color)
        {
            if (color.Length != 6)
            {
                return false;
            }
            return StringHelper.IsHex(color.ToCharArray());
        }
    }
}
