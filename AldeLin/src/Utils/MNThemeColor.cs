using AldeLin.Utils;

namespace AldeLin.Utils
{
    /// <summary>
    /// Represents a single theme color
    /// </summary>
    public class MNThemeColor
    {
        /// <summary>
        /// Color area
        /// </summary>
        public ColorArea Name { get; set; }

        /// <summary>
        /// Red color component [0..255]
        /// </summary>
        public int R { get; set; }

        /// <summary>
        /// Green color component [0..255]
        /// </summary>
        public int G { get; set; }

        /// <summary>
        /// Blue color component [0..255]
        /// </summary>
        public int B { get; set; }

        /// <summary>
        /// Components are not range-checked. ThemeManager packs them with R in the lowest byte, so
        /// a value above 255 spills into the next component.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: R: {1}, G= {2}, B: {3}", Name, R, G, B);
        }
    }
}
