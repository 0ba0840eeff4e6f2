/*
 * A main menu that opens from an MNRect, the same rectangle type IModalMenuHandler.Show takes.
 */
namespace AldeLin.ViewModelController
{
    public interface IMainMenu
    {
        void OnMenuCommand(MNRect rect);
    }
}
