/*
 * Plain settable record of one check list row: its id, display text, checked state and index.
 */
namespace AldeLin.Controls.CheckList
{
    public class CheckListItem : ICheckListItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool Checked { get; set; }
        public int Index { get; set;}
    }
}
