/*
 * Declares a progress-capable editor that shows a LoginConfiguration, returns the edited one, and
 * reports copy and help clicks.
 */
using System;

namespace AldeLin.Login
{
    public interface ILoginConfigurationView : IProgressView, IViewBase
    {
        void Init(Action copyClickedDel, Action helpClickDel);
        void SetConfiguration(LoginConfiguration config);
        LoginConfiguration GetConfiguration();
    }
}
