// The console host's screens of the card editors (text, date and time, boolean, option check list) and of the synchronization page.
using System;
using System.Globalization;
using System.Linq;
using AldeLin.Card.ModifyControl;
using AldeLin.Controls.CheckList;
using AldeLin.Synchronization;

namespace ConsoleHost
{
    static partial class Screens
    {
        static void Show(TextEditorViewModel view, Screen screen)
        {
            // The row asks for a new text, and screen.Text also takes any non-empty line that
            // matches no entry or word, so typing the text directly sets it too.
            screen.Ask(view.IsReadOnly ? "Text (read only)" : "Text", view.Text, value => view.Text = value);
            screen.Text = value => view.Text = value;
        }

        static void Show(BooleanEditorViewModel view, Screen screen)
        {
            screen.Check(view.Text, view.IsChecked, value => view.IsChecked = value);
        }

        /// <summary>A date is typed as yyyy-MM-dd and a time as HH:mm.</summary>
        static void Show(DateTimePickerControlViewModel view, Screen screen)
        {
            // ParseExact with the invariant culture accepts only the shown pattern; any other
            // input throws, and Run prints the error, leaving the value unchanged.
            if (view.IsDateVisible)
                screen.Ask("Date (yyyy-MM-dd)", view.DateValue == null ? "" : view.DateValue.Value.ToString("yyyy-MM-dd"),
                    value => view.DateValueChangedCommand.Execute(new DateTimeEventArgs { DateOrTime = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture) }));
            if (view.IsTimeVisible)
                screen.Ask("Time (HH:mm)", view.TimeValue == null ? "" : view.TimeValue.Value.ToString("HH:mm"),
                    value => view.TimeValueChangedCommand.Execute(new DateTimeEventArgs { DateOrTime = DateTime.ParseExact(value, "HH:mm", CultureInfo.InvariantCulture) }));
            // <Now> is always offered, while <Clear> appears only when IsClearVisible is set.
            screen.Entry("<Now>", () => view.NowClickedCommand.Execute(null));
            if (view.IsClearVisible)
                screen.Entry("<Clear>", () => view.ClearClickedCommand.Execute(null));
        }

        static void Show(CheckListViewModel view, Screen screen)
        {
            // ToList takes a copy of the items before the rows are built; the check callback
            // ignores the new value and runs ListItemButtonCommand with the item, so the view
            // model does the toggling.
            foreach (var item in view.Items.ToList())
                screen.Check(item.Text, item.Checked, value => view.ListItemButtonCommand.Execute(item));
        }

        /// <summary>The change log: type, status, lines and error of each item, then the toolbar.</summary>
        static void Show(SynchronizationViewModel view, Screen screen)
        {
            // An entry reads "Type Status: FirstLine | SecondLine", plus " (ErrorText)" for an
            // error item; choosing it runs ItemButtonCommand for that item, and the toolbar's
            // entries follow.
            foreach (var item in view.Items)
                screen.Entry(item.Type + " " + item.Status + ": " + item.FirstLine + " | " + item.SecondLine + (item.IsError ? " (" + item.ErrorText + ")" : ""),
                    () => view.ItemButtonCommand.Execute(item));
            screen.Toolbar(view);
        }
    }
}
