/*
 * Enumerations for the connection mode, the connection state shown to the user, and the kinds of
 * error a background sync can report.
 */
namespace AldeLin
{
  public enum ConnectionMode
  {
    Online,
    Offline,
    AutoOnlineOffline,
    StrictAutoOnlineOffline,
    OnlineOffline
  }
  public enum ConnDisplayedState
  {
    Nothing,
    InProgress,
    Warning,
    Error,
    Offline
  }
  public enum BackgroundSyncErrorType
  {
    Other, //General error 
    ConfigChanged,
    LoginModeChanged,
    InvalidLicense,
    O365AuthFailed,
    NoOfflineData,
  }
}
