using System;

namespace AldeLin.Model
{
    /// <summary>
    /// T is constrained to struct because the language allows no Enum constraint; a T that is not
    /// an enum makes Enum.Parse throw.
    /// </summary>
    public class AldeLinEnumParser<T> where T: struct
    {
        /// <summary>
        /// Matching ignores case. A null or empty name returns defaultValue, but a name matching no
        /// member throws instead of falling back.
        /// </summary>
        public T Parse(string name, T defaultValue)
        {
            if (!string.IsNullOrEmpty(name))
            {
                // NAV doesn't allow enum with underscore, so we had to add one that doesn't have it.
                // But in case there is one in DB, we remove it before parsing.
                return (T)Enum.Parse(typeof(T), name.Replace("_", ""), true);
            }
            return defaultValue;
        }
    }
}
