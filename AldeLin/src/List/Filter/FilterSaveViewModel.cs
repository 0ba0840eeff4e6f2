/*
 * Holds the name and default flag edited while saving a filter; Init sets both starting values,
 * which FilterSaveController supplies.
 */
using AldeLin.Common.ViewModelController;
namespace AldeLin.List.Filter
{
    public class FilterSaveViewModel : MNViewModelBase, IFilterSaveView
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public void Init(string name, bool isDefault)
        {
            Name = name;
            IsDefault = isDefault;
        }

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
