/*
 * A view that is initialised from an HTML string and extends IViewBase.
 */
namespace AldeLin.Utils
{
    public interface IHtmlView : IViewBase
    {
        void Init (string html);
    }
}
