namespace AldeLin.Pages
{
    /// <summary>
    /// Interface that implements the methods the AldeLinViewAbstract action listener should, to listen for actions
    /// </summary>
    public interface IMenuActionListener
    {
        /// <summary>
        /// The id is the clicked menu item's id.
        /// </summary>
        void OnMainMenuItemClicked(string menuItemID);
        void OnCloseClicked();
    }
}
