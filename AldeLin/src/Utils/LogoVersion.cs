namespace AldeLin.Utils
{
    /// <summary>
    /// Represents a the 3 sizes for a logo
    /// </summary>
    public class LogoVersion
    {
        /// <summary>
        /// Logo version number for "small"
        /// </summary>
        public int Small { get; set; }

        /// <summary>
        /// Logo version number for "medium"
        /// </summary>
        public int Medium { get; set; }

        /// <summary>
        /// Logo version number for "large"
        /// </summary>
        public int Large { get; set; }

        /// <summary>
        /// Returns the version stored for one logo size.
        /// </summary>
        public int Get(LogoSize size)
        {
            switch (size)
            {
                case LogoSize.Small:
                    return Small;
                case LogoSize.Medium:
                    return Medium;
                case LogoSize.Large:
                    return Large;
                default:
                    // Any other value, such as an integer cast to LogoSize, throws.
                    throw new System.Exception("Invalid logo size: " + size);
            }   
        }
    }
}
