/*
 * Kind of change to a stored card: creation, update or deletion.
 */
namespace AldeLin.Database
{
    public enum CardModificationType
    {
        Creation,
        Update,
        Deletion
    }
}
