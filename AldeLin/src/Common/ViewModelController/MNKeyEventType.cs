/*
 * Key event phases: down, up and press; KeyDown is the zero default.
 */
namespace AldeLin.Common.ViewModelController
{
    public enum MNKeyEventType
    {
        KeyDown,
        KeyUp,
        KeyPress
    }
}
