using System.Xml.Serialization;

namespace AldeLin.Favorite
{
    /// <summary>
    /// Number of a favorite, unique among the session's favorites and stored in its file.
    /// </summary>
    public class FavoriteId
    {
        [XmlText]
        public int Value { get; set; }

        public FavoriteId()
        {
        }

        public FavoriteId(int value)
        {
            Value = value;
        }
    }
}
