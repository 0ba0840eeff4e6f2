/*
 * Exception type with only a parameterless constructor and no extra data.
 */
using System;

namespace AldeLin.Utils
{
    public class InvalidStringException : Exception
    {
        public InvalidStringException()
            : base()
        {
        }
    }
}
