/*
 * Controller that passes its view to ControllerWithViewBase and adds nothing else.
 */
using AldeLin.Settings;
using AldeLin.ViewModelController;

namespace AldeLin.Barcode
{
    public class CameraBarcodeReaderController : ControllerWithViewBase
    {
        public CameraBarcodeReaderController(IViewBase view)
            : base(view)
        {
        }
    }
}
