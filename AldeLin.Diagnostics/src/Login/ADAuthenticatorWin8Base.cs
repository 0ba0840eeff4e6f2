/*
 * Acquires and silently refreshes Office 365 access tokens with ADAL against the tenant's
 * login.windows.net authority, and exposes blocking wrappers over the async calls. Subclasses
 * supply the PlatformParameters that govern the interactive prompt. Each call builds a fresh
 * AuthenticationContext and turns the ADAL result into an O365AuthResult holding the authorization
 * header and the user's displayable ID.
 */
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace AldeLin.Login
{
    public abstract class ADAuthenticatorWin8Base : ADAuthenticatorBase, IADAuthenticator
    {
        protected abstract PlatformParameters CreatePlatformParameter();

        public ADAuthenticatorWin8Base(string o365TenantID, string o365AppID, string o365RedirectUri, string o365AppIDUri)
        : base(o365TenantID, o365AppID, o365RedirectUri, o365AppIDUri)
        {
        }

        public virtual O365AuthResult GetToken(string o365Email)
        {
            Task<O365AuthResult> task = GetTokenAsync(o365Email);
            // Blocks until the async call ends; a failure surfaces wrapped in an
            // AggregateException from Task.Result.
            return task.Result;
        }

        public virtual O365AuthResult RefreshToken(string user)
        {
            Task<O365AuthResult> task = RefreshTokenAsync(user);
            return task.Result;
        }

        protected async Task<O365AuthResult> GetTokenAsync(string o365Email)
        {
            AuthenticationContext context = CreateContext();

            AuthenticationResult authenticationResult;

            // With no e-mail, the user picks the account at the prompt; otherwise the address is
            // passed as an optional hint that the user may change.
            if (String.IsNullOrEmpty(o365Email))
            {
                authenticationResult = await context.AcquireTokenAsync(_O365AppIDUri, _O365AppID, new Uri(_O365RedirectUri), CreatePlatformParameter());
            }
            else
            {
                authenticationResult = await context.AcquireTokenAsync(_O365AppIDUri, _O365AppID, new Uri(_O365RedirectUri), CreatePlatformParameter(), new UserIdentifier(o365Email, UserIdentifierType.OptionalDisplayableId));
            }

            return CreateO365Result(authenticationResult);
        }

        protected async Task<O365AuthResult> RefreshTokenAsync(string user)
        {
            AuthenticationContext context = CreateContext();

            // Silent acquisition takes the token from ADAL's cache, or refreshes it there, and
            // never shows a prompt, so it fails when no usable cached token exists for that user.
            AuthenticationResult authenticationResult = await context.AcquireTokenSilentAsync(_O365AppIDUri, _O365AppID, new UserIdentifier(user, UserIdentifierType.OptionalDisplayableId));

            return CreateO365Result(authenticationResult);
        }

        private AuthenticationContext CreateContext()
        {
            var context = new AuthenticationContext("https://login.windows.net/" + _O365TenantID);
            return context;
        }

        private static O365AuthResult CreateO365Result(AuthenticationResult authenticationResult)
        {
            // CreateAuthorizationHeader yields the complete Authorization header value, scheme
            // included, rather than the bare token.
            return CreateO365Result(authenticationResult.CreateAuthorizationHeader(), authenticationResult.UserInfo.DisplayableId);
        }
    }
}
