/*
 * Declares the synchronization page listener: menu actions from IMenuActionListener, notifications
 * for refresh finished, close, reopen, settings and logout, and a page action starter factory.
 */
using AldeLin.ListAndCard.ActionProcessing;
using AldeLin.Pages;

namespace AldeLin.Synchronization
{
    public interface ISynchActionListener : IMenuActionListener
    {
        void OnSyncRefreshFinished();
        void OnSyncClosed();
        void OnSyncCloseReopened();
        void OnSyncShowSetting();
        PageActionStarter CreatePageActionStarter();
        void OnSyncLogout();
    }
}
