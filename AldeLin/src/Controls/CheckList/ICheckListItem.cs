/*
 * A check list entry: fixed text plus settable id, checked state and index.
 */
using System;

namespace AldeLin.Controls.CheckList
{
    public interface ICheckListItem
    {
        string Text { get; }
        string Id { get; set; }
        bool Checked { get; set; }
        int Index { get; set; }
    }
}
