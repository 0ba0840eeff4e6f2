/*
 * View contract that receives all licence text as a single string.
 */
namespace AldeLin.About
{
    public interface IOpenSourceLicenseView : IViewBase
    {
        void Init(string licenses);
    }
}
