/*
 * Groups menu items under a title and image. A group that holds exactly one directly executable
 * item counts as directly executable itself, so that item can be run in place of the group.
 */
using System.Collections.Generic;

namespace AldeLin
{
    public class MNMenuItemGroup : MNMenuItem
    {
        public List<MNMenuItem> Items { get; set; }

        public override bool ExecuteDirectlyIfStandalone
        {
            get
            {
                return GetDirectlyExecuteableMenuItem(Items) != null;
            }
        }

        public MNMenuItem DirectlyExecuteableMenuItem
        {
            get
            {
                return GetDirectlyExecuteableMenuItem(Items);
            }
        }

        public MNMenuItemGroup(string id, string title, string imageNameOrPath)
            : base(id, title, imageNameOrPath)
        {
            Items = new List<MNMenuItem>();
        }

        /// <summary>
        /// Uses the title as the id as well.
        /// </summary>
        public MNMenuItemGroup(string title, string imageNameOrPath)
            : this(title, title, imageNameOrPath)
        {
        }

        public MNMenuItemGroup(string title)
            : this(title, null)
        {
        }

        /// <summary>
        /// Returns the only item when the list has exactly one and that item is itself directly
        /// executable; null, empty or longer lists give null. A nested group qualifies too, but the
        /// nested group itself is returned, not its inner item.
        /// </summary>
        public static MNMenuItem GetDirectlyExecuteableMenuItem(IList<MNMenuItem> items)
        {
            if (items != null && items.Count == 1 && items[0].ExecuteDirectlyIfStandalone) return items[0];
            return null;
        }
    }
}
