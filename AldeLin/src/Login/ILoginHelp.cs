/*
 * Declares a view type that adds no members to IViewBase.
 */
namespace AldeLin.Login
{
    public interface ILoginHelp : IViewBase
    {
    }
}
