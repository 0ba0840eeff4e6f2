/*
 * Signs in to Office 365 through ADAuthenticatorWin8Base, taking the tenant, app ID, redirect URI
 * and app ID URI from a LoginConfiguration. It logs a trace line before each token request and
 * refresh, and it forces the sign-in prompt every time.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using AldeLin.Login;
using AldeLin.Utils;

namespace AldeLin.Diagnostics
{
    public class ADAuthenticatorMock : ADAuthenticatorWin8Base
    {
        public ADAuthenticatorMock(LoginConfiguration loginConfiguration)
            : base(loginConfiguration.O365TenantID, loginConfiguration.O365AppID, loginConfiguration.O365RedirectUri, loginConfiguration.O365AppIDUri)
        {
        }

        public override O365AuthResult GetToken(string o365Email)
        {
            Trace.LogInfo("Getting O365 Token...");
            return base.GetToken(o365Email);
        }

        public override O365AuthResult RefreshToken(string user)
        {
            Trace.LogInfo("Refreshing O365 Token...");
            return base.RefreshToken(user);
        }

        protected override PlatformParameters CreatePlatformParameter()
        {
            // PromptBehavior.Always makes every interactive GetToken call show the sign-in dialog
            // instead of reusing a cached session.
            return new PlatformParameters(PromptBehavior.Always);
        }
    }
}
