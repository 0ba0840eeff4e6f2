/*
 * Declares a list view of login configurations. It has callbacks for new, import, select and edit,
 * where the last two receive a string, and a settable selected row.
 */
namespace AldeLin.Login
{
    public interface ILoginConfigurationListView : IViewBase
    {
        void Init(System.Action onNewAction, System.Action onImportAction, System.Action<string> selectedAction, System.Action<string> editedAction);

        void SetConfigurations(System.Collections.Generic.List<LoginConfigurationRow> configurations);
        LoginConfigurationRow SelectedItem { set; get; }
    }
}
