/*
 * Lists field-control outcomes, from nothing or error to editing, refreshing, opening or closing.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum FieldControlResult { Nothing, Error, New, Next, Close, OpenNext, OpenReplaced, EditField, RefreshCurrent, MessageBox, CloseParent, CloseAndOpen}
}
