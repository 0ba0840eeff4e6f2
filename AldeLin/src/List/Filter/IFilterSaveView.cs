/*
 * Declares a dialog initialised with a filter name and a default flag, which are read back through
 * Name and IsDefault.
 */
namespace AldeLin.List.Filter
{
    public interface IFilterSaveView : IViewBase
    {
        string Name { get; }
        bool IsDefault { get; }
        void Init(string name, bool IsDefault);

    }
}
