/*
 * Navigation bar view whose one own member shows or hides its panel.
 */
namespace AldeLin.Controls.NavigationBar
{
    public interface INavigationBarView : IViewBase
    {
        void ShowHidePanel(bool show);
    }
}
