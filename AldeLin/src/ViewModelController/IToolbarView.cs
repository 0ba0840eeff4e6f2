/*
 * Internal toolbar contract that receives orientation changes as MNOrientation values.
 */
namespace AldeLin.ViewModelController
{
    internal interface IToolbarView
    {
        void OnOrientationChanged (MNOrientation orientation);
    }
}
