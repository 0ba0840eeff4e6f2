/*
 * Carries one profile name as a row of the profile list view.
 */
namespace AldeLin.Login
{
    public class LoginConfigurationRow
    {
        public string Name { get; private set; }

        public LoginConfigurationRow(string name)
        {
            Name = name;
        }
    }
}
