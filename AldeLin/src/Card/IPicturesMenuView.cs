/*
 * Menu view offering small, medium and large picture choices and reporting the pressed
 * PictureSize; IsChecked is read back.
 */
using System;

namespace AldeLin.Card
{
    public interface IPicturesMenuView : IViewBase
    {
        void Init(bool smallPictureVisible, bool mediumPictureVisible, bool largePicturevisible, Action<PictureSize> menuButtonPressed);
        bool IsChecked { get; }
        
    }
}
