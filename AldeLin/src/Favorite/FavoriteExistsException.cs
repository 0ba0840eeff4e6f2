using System;

namespace AldeLin.Favorite
{
    /// <summary>
    /// A favorite with the same name already exists in the same connection mode.
    /// </summary>
    public class FavoriteExistsException : Exception
    {
    }
}
