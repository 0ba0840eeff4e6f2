/*
 * Two login enums: a three-way login type, and eight goals numbered 0 to 7 that cover login,
 * switching modes, refresh and background refresh, each online or offline.
 */
namespace AldeLin
{
    public enum LoginType
    {
        Online,
        Offline,
        Refresh
    }

    public enum LoginGoal
    {
        LoginOnline = 0,
        LoginOffline = 1,
        GoOnline = 2,
        GoOffline = 3,
        RefreshOnline = 4,
        RefreshOffline = 5,
        RefreshOnlineBackground = 6,
        RefreshOfflineBackground = 7
    }
}
