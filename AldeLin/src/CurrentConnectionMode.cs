/*
 * Connection modes with Online pinned to 0 and the others following as 1 to 3.
 */
namespace AldeLin
{
    public enum CurrentConnectionMode
    {
        Online = 0,
        Offline,
        AutoOnlineOffline,
        StrictAutoOnlineOffline,
    }
}
