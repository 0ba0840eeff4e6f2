// The console host's screens: what it prints of each of the core's views, and what a typed line does there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AldeLin;
using AldeLin.Card;
using AldeLin.Home;
using AldeLin.List;
using AldeLin.Login;
using AldeLin.Pages;
using AldeLin.Resources.Strings;
using AldeLin.ViewModelController;

namespace ConsoleHost
{
    /// <summary>
    /// A screen is a title plus rows in print order. A row with an Action can be selected, while a
    /// row without one is only printed. Words maps typed words to actions.
    /// </summary>
    class Screen
    {
        public class Row
        {
            public string Text;
            public Action Action;
        }

        public string Title;
        public readonly List<Row> Rows = new List<Row>();
        public readonly Dictionary<string, Action> Words = new Dictionary<string, Action>();
        /// <summary>Takes a typed line that is no entry number and no word, where the view asks for a value.</summary>
        public Action<string> Text;

        public Screen(string title)
        {
            Title = title;
        }

        public void Line(string text)
        {
            Rows.Add(new Row { Text = text });
        }

        public void Entry(string text, Action action)
        {
            Rows.Add(new Row { Text = text, Action = action });
        }

        /// <summary>Each line of a text (its end trimmed) as a line of the screen.</summary>
        public void Lines(string text)
        {
            // A null text counts as empty. The whole text is end-trimmed first, so trailing blank
            // lines disappear, and each line loses a trailing \r so CRLF text splits the same way:
            // "a\r\nb\r\n" gives "a" and "b".
            foreach (var line in (text ?? "").TrimEnd().Split('\n'))
                Line(line.TrimEnd('\r'));
        }

        /// <summary>A check box: "[x] label" when value is on; tapped, it hands set the other value.</summary>
        public void Check(string label, bool value, Action<bool> set)
        {
            // The value is captured when the screen is built, so a tap always sets the opposite of
            // what was shown, even if the view has changed since.
            Entry("[" + (value ? "x" : " ") + "] " + label, () => set(!value));
        }

        /// <summary>An entry that shows a value and, tapped, asks for a new one on the next line.</summary>
        public void Ask(string label, string value, Action<string> set)
        {
            // The shown label drops trailing colons and spaces, so "Name:" and "Name" both print
            // as "Name: value". Program.Ask still receives the untrimmed label.
            Entry(label.TrimEnd(':', ' ') + ": " + value, () => Program.Ask(label, set));
        }

        public void Toolbar(ToolbarViewModelBase view)
        {
            // A missing toolbar or a null item list adds nothing. Each item becomes "<title>" and
            // calls OnToolBarCommand with null as its second argument.
            if (view.ToolbarViewModel != null && view.ToolbarViewModel.Items != null)
                foreach (var item in view.ToolbarViewModel.Items)
                    Entry("<" + item.Title + ">", () => view.OnToolBarCommand(item, null));
        }
    }

    /// <summary>Each view type has a Show(view, screen) here, in this file or a partial file beside it; Of picks the one of the view's type.</summary>
    static partial class Screens
    {
        public static string TitleOf(object view)
        {
            var page = view as PageViewModelBase;
            // The page's title text is used when the view is a page with a title; otherwise the
            // view's type name is used.
            return page != null && page.Title != null ? page.Title.Text : view.GetType().Name;
        }

        public static Screen Of(object view)
        {
            var screen = new Screen(TitleOf(view));
            var progress = view as IProgressView;
            // A visible progress message is the first row, ahead of anything the matching Show
            // adds.
            if (progress != null && progress.IsProgressVisible)
                screen.Line("... " + progress.ProgressMessage);
            MethodInfo show = null;
            // Of picks the most specific Show: it scans the non-public static methods named Show
            // whose first parameter accepts the view. A candidate replaces the current pick when
            // the pick's parameter type is assignable from the candidate's, so a Show for a
            // derived type beats one for its base, in any order.
            foreach (var method in typeof(Screens).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
                if (method.Name == "Show" && method.GetParameters()[0].ParameterType.IsInstanceOfType(view)
                    && (show == null || show.GetParameters()[0].ParameterType.IsAssignableFrom(method.GetParameters()[0].ParameterType)))
                    show = method;
            if (show == null)
                screen.Line("(no console view for " + view.GetType().Name + ")");
            else
                try
                {
                    show.Invoke(null, new[] { view, screen });
                }
                catch (TargetInvocationException ex)
                {
                    // The inner exception is rethrown with its own stack trace, so callers see the
                    // Show method's exception rather than TargetInvocationException.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            return screen;
        }

        static void Show(LoginViewModel view, Screen screen)
        {
            var config = view.LoginConfiguration;
            screen.Line(Strings.LOGIN_CONFIG_TITLE + ": " + config.ConfigurationName);
            screen.Line(Strings.LOGIN_SERVER + " " + config.Server + "  " + Strings.LOGIN_INSTANCE + " " + config.Instance + "  " + Strings.LOGIN_COMPANY + " " + config.Company);
            screen.Line(view.UserNameOrIdLabel + " " + view.UserNameOrId);
            if (view.IsPasswordAndDomainVisible)
                screen.Ask(Strings.LOGIN_PASSWORD, new string('*', (config.Password ?? "").Length), value => config.Password = value);
            screen.Entry(Strings.LOGIN_BUTTON, () => view.LoginButtonCommand.Execute(null));
            screen.Entry(Strings.MENU_LOGIN_CONFIGS, () => view.ShowLoginConfigsButtonCommand.Execute(null));
        }

        static void Show(LoginConfigurationListViewModel view, Screen screen)
        {
            foreach (var row in view.Items)
            {
                screen.Entry(row.Name, () => view.SelectedCommand.Execute(row));
                screen.Entry("  edit " + row.Name, () => view.EditedCommand.Execute(row));
            }
            screen.Entry(Strings.MENU_LOGIN_CONFIG_ADD, () => view.NewButtonCommand.Execute(null));
            screen.Entry(Strings.MENU_IMPORT, () => view.ImportButtonCommand.Execute(null));
        }

        static void Show(LoginConfigurationView view, Screen screen)
        {
            // This view draws its own rows onto the screen.
            view.Show(screen);
        }

        static void Show(HomeViewModel view, Screen screen)
        {
            // Group rows print as headings; other items become entries that run ItemButtonCommand.
            foreach (var item in view.GroupsAndItems)
                if (item.IsGroup)
                    screen.Line(item.Title);
                else
                    screen.Entry(item.Title, () => view.ItemButtonCommand.Execute(item));
        }

        static void Show(ListViewModel view, Screen screen)
        {
            if (view.Items != null)
                foreach (var row in view.Items)
                    screen.Entry(row.FirstLine + " | " + row.SecondLine, () => view.ListItemButtonCommand.Execute(row));
            // The empty notice appears both when Items is null and when it has no rows; toolbar
            // entries still follow.
            if (view.Items == null || view.Items.Count == 0)
                screen.Line("(" + Strings.EMPTY_LIST_NOTIFICATION + ")");
            screen.Toolbar(view);
        }

        static void Show(CardViewModel view, Screen screen)
        {
            if (view.Items != null)
                foreach (var row in view.Items)
                    screen.Entry(row.Name + ": " + (row.Value == null ? "" : row.Value.Text) + (row.IsModified ? " *" : ""), () => view.OnCardItemButtonCommand(row, null));
            screen.Toolbar(view);
            var bar = view.NavigationBarViewModel;
            // Navigation bar items are added only when the bar exists, is shown and has items.
            // Their label falls back to Id when Title is null or empty.
            if (bar != null && bar.IsShown && bar.Items != null)
                foreach (var item in bar.Items)
                    screen.Entry("<" + (string.IsNullOrEmpty(item.Title) ? item.Id : item.Title) + ">", () => bar.ToolbarCommand.Execute(item));
        }
    }
}
