/*
 * Declares getting an O365AuthResult token for an email and refreshing one for a user.
 */
using AldeLin.Login;

namespace AldeLin.Login
{
	public interface IADAuthenticator
	{
		O365AuthResult GetToken (string o365Email);
        O365AuthResult RefreshToken(string user);
	}
}
