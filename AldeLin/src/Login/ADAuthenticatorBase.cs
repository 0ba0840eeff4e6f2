/*
 * Base for Azure AD sign-in helpers that keeps the tenant, app id, redirect URI and app id URI
 * given to its constructor and offers a factory for sign-in results.
 */
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using System;
using System.Diagnostics.Contracts;
using System.Xml.Serialization;

namespace AldeLin.Login
{
  public class ADAuthenticatorBase
  {
    protected const string AD_AUTHORITY = "https://login.windows.net/";
    private const string BEARER_PREFIX = "Bearer ";

    public static O365AuthResult CreateO365Result(string token, string user)
    {
      // Only the length is checked: null or 7 characters or fewer, the length of "Bearer ", is
      // rejected. So "Bearer x" passes while "Bearer " fails.
      if (token == null || token.Length <= BEARER_PREFIX.Length)
      {
        throw new Exception("Token is empty.");
      }

      return new O365AuthResult(token, user);
    }

    protected string _O365TenantID;
    protected string _O365AppID;
    protected string _O365RedirectUri;
    protected string _O365AppIDUri;
    protected ADAuthenticatorBase(string o365TenantID, string o365AppID, string o365RedirectUri, string o365AppIDUri)
    {
      _O365TenantID = o365TenantID;
      _O365AppID = o365AppID;
      _O365RedirectUri = o365RedirectUri;
      _O365AppIDUri = o365AppIDUri;
    }
  }
}
