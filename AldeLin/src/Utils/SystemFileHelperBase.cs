/*
 * Returns the text after the last dot of the final backslash-separated segment, or empty; "a.b\c"
 * gives empty because only "c" is searched.
 */
using System;

namespace AldeLin.Utils
{
    public class SystemFileHelperBase
    {
        public string GetFileExtension(string path)
        {
            int p = path.LastIndexOf("\\");
            string name;
            if (p >= 0)
            {
                name = path.Substring(p + 1);
            }
            else
            {
                name = path;
            }
            p = name.LastIndexOf(".");
            return p < 0 ? string.Empty : name.Substring(p + 1);
        }
    }
}
