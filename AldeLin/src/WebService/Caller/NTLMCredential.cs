namespace AldeLin.WebService.Caller
{
    /// <summary>
    /// Immutable holder of a user name, password and domain; the constructor takes them in user
    /// name, password, domain order.
    /// </summary>
    public class NTLMCredential
    {
        public string Domain { get; private set; }
        public string Password { get; private set; }
        public string UserName { get; private set; }

        public NTLMCredential(string userName, string password, string domain)
        {
            Domain = domain;
            UserName = userName;
            Password = password;
        }
    }
}
