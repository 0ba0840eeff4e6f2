using System;

namespace AldeLin.Common
{
    /// <summary>
    /// Throw <code>CancelledException</code> when required and catch 
    /// handle silently.
    /// </summary>
    public class CancelledException : Exception
    {
        /// <summary>
        /// Carries no message; catching it means the operation was cancelled, not failed.
        /// </summary>
        public CancelledException()
        {
        }
    }
}
