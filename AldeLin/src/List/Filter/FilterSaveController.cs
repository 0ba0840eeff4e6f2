/*
 * Feeds a save-filter view its starting name and default flag; the one-argument constructor starts
 * with no name and not default.
 */
using AldeLin.ViewModelController;

namespace AldeLin.List.Filter
{
    public class FilterSaveController : ControllerBase
    {
        private IFilterSaveView _View;

        public FilterSaveController(IFilterSaveView view)
            : this(view, null, false)
        {
        }

        public FilterSaveController(IFilterSaveView view, string name, bool isDefault)
            : base(view)
        {
            _View = view;

            _View.Init(name, isDefault);
        }

    }
}
