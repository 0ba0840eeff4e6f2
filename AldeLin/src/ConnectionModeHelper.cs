/*
 * Static checks that treat the plain and the strict auto online/offline values as one case, for
 * both the ConnectionMode and CurrentConnectionMode enums.
 */
namespace AldeLin
{
    public static class ConnectionModeHelper
    {
        public static bool IsConnectionModeAutoOnlineOffline(ConnectionMode connectionMode)
        {
            // Every other ConnectionMode value returns false.
            return connectionMode == ConnectionMode.AutoOnlineOffline || connectionMode == ConnectionMode.StrictAutoOnlineOffline;
        }

        public static bool IsCurrentConnectionModeAutoOnlineOffline(CurrentConnectionMode currentConnectionMode)
        {
            return currentConnectionMode == CurrentConnectionMode.AutoOnlineOffline || currentConnectionMode == CurrentConnectionMode.StrictAutoOnlineOffline;
        }
    }
}
