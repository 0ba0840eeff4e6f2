/*
 * Holds the licence text for binding. It starts empty, and Init replaces it and raises
 * PropertyChanged itself, because the auto-property setter does not notify.
 */
using AldeLin.Common.ViewModelController;

namespace AldeLin.About
{
    public class OpenSourceLicenseViewModel : MNViewModelBase, IOpenSourceLicenseView
    {
        public string Licences
        {
            get;
            private set;
        }

        public OpenSourceLicenseViewModel()
        {
            Licences = string.Empty;
        }
        public void Init(string licences)
        {
            Licences = licences;
            RaisePropertyChanged("Licences");
        }

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
