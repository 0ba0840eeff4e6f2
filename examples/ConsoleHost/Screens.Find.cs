// The console host's screens of the jobs that find records: filter, saved filters, sort, input and check lists.
using System.Linq;
using AldeLin.Controls;
using AldeLin.Controls.CheckList;
using AldeLin.List.Filter;
using AldeLin.List.Sort;
using AldeLin.Model;
using AldeLin.Resources.Strings;

namespace ConsoleHost
{
    static partial class Screens
    {
        /// <summary>One entry per field ("[x]" when it filters, "!" when its criteria is refused); its search type and lookup below it.</summary>
        static void Show(FilterViewModel view, Screen screen)
        {
            foreach (var item in view.Fields)
            {
                var field = item;
                screen.Ask("[" + (field.IsEnabled ? "x" : " ") + "] " + field.FilterItem.Caption + (field.IsError ? " !" : ""), field.FilterCriteria ?? "", v =>
                {
                    // An empty answer turns the field off and any text turns it on, so "10..20"
                    // enables it. The criteria is stored exactly as typed.
                    field.IsEnabled = v != "";
                    field.FilterCriteria = v;
                });
                // The search type entry shows only when the item allows choosing a type and the
                // field is enabled.
                if (field.FilterItem.FilterTypeVisible && field.IsEnabled)
                    screen.Entry("    " + SearchType(field.FilterSearchType), () => field.OnSelectSearchTypeCommand(null));
                // The lookup entry depends only on ShowPopUpIcon, not on whether the field is
                // enabled.
                if (field.ShowPopUpIcon)
                    screen.Entry("    ...", () => field.OnPopUpCommand(null));
            }
        }

        static string SearchType(FilterSearchType type)
        {
            // Begin, any and full match map to their menu texts, and any other value falls back to
            // its enum name.
            return type == FilterSearchType.BeginMatch ? Strings.MENU_SEARCH_TYPE_BEGIN_MATCH : type == FilterSearchType.AnyMatch ? Strings.MENU_SEARCH_TYPE_ANY_MATCH
                : type == FilterSearchType.Equal ? Strings.MENU_SEARCH_TYPE_FULL_MATCH : type.ToString();
        }

        static void Show(FilterSaveViewModel view, Screen screen)
        {
            screen.Ask(Strings.FILTER_SAVING_DESCRIPTION, view.Name ?? "", v => view.Name = v);
            screen.Check(Strings.FILTER_SAVING_DEFAULT, view.IsDefault, value => view.IsDefault = value);
        }

        static void Show(FilterListViewModel view, Screen screen)
        {
            foreach (var item in view.Items)
            {
                var filter = item;
                // Each saved filter gives a select entry, with the default one marked, followed by
                // a delete entry.
                screen.Entry(filter.Name + (filter.IsDefault ? " (" + Strings.FILTER_SAVING_DEFAULT + ")" : ""), () => view.FilterSelectedCommand.Execute(filter));
                screen.Entry("    " + Strings.MENU_DELETE_CARD, () => view.FilterDeletedCommand.Execute(filter));
            }
        }

        static void Show(SortViewModel view, Screen screen)
        {
            // The view's check list must really be a CheckListViewModel, or this cast throws. The
            // direction entry that follows shows the current direction and flips it.
            Show((CheckListViewModel)view.CheckListViewModel, screen);
            screen.Entry(view.Ascending ? Strings.SORT_ASCENDING : Strings.SORT_DESCENDING, () => view.Ascending = !view.Ascending);
        }

        static void Show(InputViewModel view, Screen screen)
        {
            // A null value shows as empty, and the answer replaces it as typed.
            screen.Ask(view.Description, view.Value ?? "", v => view.Value = v);
        }
    }
}
