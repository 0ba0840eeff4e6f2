/*
 * Holds the value, description and password flag of a text input. Init sets all three without
 * raising change notifications, and only Init can set Description.
 */
using GalaSoft.MvvmLight;
using AldeLin.Common.ViewModelController;
using AldeLin.ViewModelController;

namespace AldeLin.Controls
{
    public class InputViewModel : MNViewModelBase, IInputView
    {
        public string Description { get; private set; }
        public string Value { get; set; }
        public bool IsPassword { get; set; }

        public void Init(string value, string description, bool isPassword)
        {
            Value = value;
            Description = description;
            IsPassword = isPassword;
        }
    }
}
