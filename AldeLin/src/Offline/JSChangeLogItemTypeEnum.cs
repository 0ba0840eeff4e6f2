/*
 * Lists JS change kinds numbered from 0, unlike CLType, which starts at 1.
 */
namespace AldeLin.Offline
{
    public enum JSChangeLogItemTypeEnum
    {
        Update,
        Delete,
        Insert,
        ButtonPressed,
        OnOpen,
        OnClose
    }
}
