/*
 * Declares a view initialised with a checkbox state and two click callbacks, for web and for
 * email.
 */
using System;
namespace AldeLin.Information
{
    public interface IInformationView : IViewBase
    {
        bool IsChecked { get; }
        void Init(bool isChecked, System.Action webClicked, System.Action emailClicked);
    }
}
