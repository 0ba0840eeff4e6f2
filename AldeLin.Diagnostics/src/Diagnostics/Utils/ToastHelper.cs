/*
 * Writes toast text to Trace.LogInfo instead of displaying it. The interval, sound and force
 * variants all forward to the plain overloads, so those options have no effect.
 */
using AldeLin.Utils;

namespace AldeLin.Diagnostics.Utils
{
    class ToastHelper : IToastHelper
    {
        #region Interface Implementation

        /// <summary>
        /// The interval is not used.
        /// </summary>
        public void Show(string text, int interval)
        {
            Trace.LogInfo("ToastMessage : " + text);
        }

        public void Show(string text)
        {
            Trace.LogInfo("ToastMessage : " + text);
        }

        public void ShowWithForce(string text)
        {
            Show(text);
        }

        public void Show(string text, bool withSound)
        {
            Show(text);
        }

        public void Show(string text, int interval, bool withSound)
        {
            Show(text, interval);
        }
        #endregion
    }
}
