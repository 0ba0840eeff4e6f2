/*
 * Lists hierarchy kinds: none, lookup with or without card, and flow field as list or as card.
 */
using System.Linq;
using AldeLin.Model;

namespace AldeLin.Offline
{
    public enum HierarchyType { None, Lookup, LookupWithCard, FlowFieldList, FlowFieldCard }
}
