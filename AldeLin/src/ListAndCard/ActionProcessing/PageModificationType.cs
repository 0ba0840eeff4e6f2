/*
 * Lists what happened to a page: unchanged, modified, added or closed.
 */
using AldeLin.Model;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public enum PageModificationType { NotModified, Modified, Added, Closed}
}
