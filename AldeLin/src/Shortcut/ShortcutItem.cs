/*
 * Carries one row of the shortcut page: the stored name in RealValue, the shown label, the bound
 * key (null when unbound) and the kind of shortcut. The typed properties parse RealValue by name
 * on each read, so each one is valid only for the matching ShortcutType. Enum.Parse throws on a
 * name that is not in that enum.
 */
using System;

namespace AldeLin.Shortcut
{
    public class ShortcutItem
    {
        public ShortcutItem()
        {
            IsEditable = true;
        }

        public ShortcutItem(bool isEditable)
        {
            IsEditable = isEditable;
        }

        public string RealValue { get; set; }
        public string VisibleValue { get; set; }
        public int? ShortcutKey { get; set; }
        public ShortcutType ShortcutType { get; set; }
        public string PageName { get; set; }
        public bool IsEditable { get; set; }

        public GlobalShortcut GlobalShortcut
        {
            get { return (GlobalShortcut)Enum.Parse(typeof(GlobalShortcut), this.RealValue); }
        }

        public ListShortcut ListShortcut
        {
            get { return (ListShortcut)Enum.Parse(typeof(ListShortcut), this.RealValue); }
        }

        public CardShortcut CardShortcut
        {
            get { return (CardShortcut)Enum.Parse(typeof(CardShortcut), this.RealValue); }
        }

        public SynchronizationListShortcut SynchronizationListShortcut
        {
            get { return (SynchronizationListShortcut)Enum.Parse(typeof(SynchronizationListShortcut), this.RealValue); }
        }

    }
}
