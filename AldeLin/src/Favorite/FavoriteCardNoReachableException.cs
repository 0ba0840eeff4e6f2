using System;

namespace AldeLin.Favorite
{
    /// <summary>
    /// The card of a card favorite can no longer be loaded; Id tells which favorite to remove.
    /// </summary>
    public class FavoriteCardNoReachableException : Exception
    {
        public FavoriteId Id { get; private set; }

        public FavoriteCardNoReachableException(FavoriteId id)
        {
            Id = id;
        }
    }
}
