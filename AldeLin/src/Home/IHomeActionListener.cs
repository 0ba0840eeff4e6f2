using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Model.Configuration;
using AldeLin.Pages;

namespace AldeLin.Home
{
    /// <summary>
    /// Interface that implements MainMenu action listener, to listen for menu actions
    /// </summary>
    public interface IHomeActionListener : IMenuActionListener
    {
		/// <summary>
		/// The bool results let the listener decide whether the selection goes ahead.
		/// </summary>
		bool OnMainPageSelecting(Page page);
        bool OnFavoriteSelecting(Favorite.FavoriteId favoriteId);
        bool OnReportSelecting(Page page); 
        bool OnReportsSelecting(Page page);
        void OnShowSynchronization();
        void OnPageFocusSelected(int index);
        PageActionStarter CreatePageActionStarter();
    }
}
