/*
 * Carries the settings of one login or connection-mode switch and derives its kind from them. The
 * two longer constructors first run the four-argument one, then set their extra values. Type maps
 * Goal to Online, Offline or Refresh, and IsOffline builds on Type, so both follow Goal alone.
 */
using System;
using AldeLin.Card;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;

namespace AldeLin
{
    public class LoginInfo
    {
        public LoginInfo(LoginGoal goal, CurrentConnectionMode currentConnMode, bool sameUser, ConnectionMode connectionMode)
        {
            ConnectionMode = connectionMode;
            Goal = goal;
            CurrentConnMode = currentConnMode;
            IsSameUser = sameUser;
        }

        /// <summary>
        /// Only this constructor sets the two force flags; the other constructors leave them false.
        /// </summary>
        public LoginInfo(LoginGoal goal, CurrentConnectionMode currentConnMode, bool sameUser, ConnectionMode connectionMode, bool forceCurrentConnectionMode, bool forceOffline) : this(goal, currentConnMode, sameUser, connectionMode)
        {
            ForceCurrentConnectionMode = forceCurrentConnectionMode;
            ForceOffline = forceOffline;
        }

        /// <summary>
        /// Only this constructor sets PrevCurrentConnMode; otherwise it stays null, so
        /// IsLoginModeChangedFromOfflineToOffline returns false.
        /// </summary>
        public LoginInfo(LoginGoal goal, CurrentConnectionMode currentConnMode, bool sameUser, ConnectionMode connectionMode, CurrentConnectionMode prevCurrentConnMode) : this(goal, currentConnMode, sameUser, connectionMode)
        {
            PrevCurrentConnMode = prevCurrentConnMode;
        }


        public LoginGoal Goal { get; private set; }
        /// <summary>
        /// CurrentConnMode and IsSameUser stay settable after construction; the other values are
        /// fixed once the object is built.
        /// </summary>
        public CurrentConnectionMode CurrentConnMode { get; set; }
        public ConnectionMode ConnectionMode { get; private set; }
        public bool IsSameUser { get; set; }
        public CurrentConnectionMode? PrevCurrentConnMode { get; private set; }
        public bool ForceCurrentConnectionMode { get; private set; }
        public bool ForceOffline { get; private set; }

        public LoginType Type
        {
            get
            {
                switch (Goal)
                {
                    case LoginGoal.LoginOnline:
                    case LoginGoal.GoOnline:
                        return LoginType.Online;
                
                    case LoginGoal.LoginOffline:
                    case LoginGoal.GoOffline:
                        return LoginType.Offline;

                    case LoginGoal.RefreshOnline:
                    case LoginGoal.RefreshOffline:
                    case LoginGoal.RefreshOnlineBackground:
                    case LoginGoal.RefreshOfflineBackground:
                        return LoginType.Refresh;
                
                    // Any goal not listed above falls back to Online.
                    default:
                        return LoginType.Online;
                }
            }
        }

        /// <summary>
        /// Only the two background refresh goals count as background sync.
        /// </summary>
        public bool IsBgSync { get { return Goal == LoginGoal.RefreshOfflineBackground || Goal == LoginGoal.RefreshOnlineBackground; } }
        public bool IsAutoOnlineOffline { get { return CurrentConnMode == CurrentConnectionMode.AutoOnlineOffline || CurrentConnMode == CurrentConnectionMode.StrictAutoOnlineOffline; } }
        /// <summary>
        /// Refresh goals count as offline too: RefreshOnline maps to Refresh, so IsOffline is true
        /// for it.
        /// </summary>
        public bool IsOffline { get { return Type == LoginType.Offline || Type == LoginType.Refresh; } }
        public bool IsLogin { get { return Goal == LoginGoal.LoginOffline || Goal == LoginGoal.LoginOnline; } }

        public bool IsLoginModeChangedFromOfflineToOffline
        {
            // True only when both the current and the previous mode are Offline; a null previous
            // mode gives false.
            get { return CurrentConnMode == CurrentConnectionMode.Offline && PrevCurrentConnMode.HasValue && PrevCurrentConnMode.Value == CurrentConnectionMode.Offline; }
        }
    }
}
