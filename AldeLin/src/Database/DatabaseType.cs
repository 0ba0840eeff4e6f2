/*
 * Database slots numbered 1 to 3, so the enum's default value 0 matches no member.
 */
namespace AldeLin.Database
{
    public enum DatabaseType
    {
        Live1 = 1,
        Live2 = 2,
        Backup = 3
    }
}
