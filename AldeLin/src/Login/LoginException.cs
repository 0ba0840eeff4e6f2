/*
 * Login failure that keeps the original error as message and inner exception, whether the user had
 * authenticated, and the configuration involved.
 */
using System;

namespace AldeLin.Login
{
    public class LoginException : Exception
    {
        public bool UserAuthenticated { get; private set; }
        public LoginConfiguration LoginConfiguration { get; private set; }

        public LoginException(bool userAuthenticated, Exception ex, LoginConfiguration loginConfiguration)
            : base(ex.Message, ex)
        {
            UserAuthenticated = userAuthenticated;
            LoginConfiguration = loginConfiguration;
        }
    }
}
