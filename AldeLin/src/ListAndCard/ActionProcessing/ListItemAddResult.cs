/*
 * Lists item add results: added, or not added because creation is delayed or the page differs.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum ListItemAddResult { Added, NotAddedDelayedCreation, NotAddedDifferentPage}
}
