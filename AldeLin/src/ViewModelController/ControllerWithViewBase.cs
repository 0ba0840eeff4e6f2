/*
 * Controller base that keeps the view it passes to ControllerBase in a private field.
 */
namespace AldeLin.ViewModelController
{
	public class ControllerWithViewBase : ControllerBase
	{
		private IViewBase _View;

		public ControllerWithViewBase (IViewBase view) : base(view)
		{
			this._View = view;
		}
	}
}
