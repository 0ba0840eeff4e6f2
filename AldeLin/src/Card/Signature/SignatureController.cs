/*
 * Ties a signature view to the base controller and passes re-show events on to that view.
 */
using AldeLin.ViewModelController;

namespace AldeLin.Card.Signature
{
    public class SignatureController : ControllerBase
    {
        private ISignatureView _View;

        public SignatureController(ISignatureView view)
            : base(view)
        {
            _View = view;
        }

        public override void OnReShow()
        {
            _View.OnReShow();
        }
    }
}
