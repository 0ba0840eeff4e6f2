/*
 * Lists three add outcomes: nothing added, a new entry, or an existing one.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum AddType { NotAdded, AddedNew, AddedExisting }
}
