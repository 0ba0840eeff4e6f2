// The console host: plays a platform's part for the core's screens. It hands the core the Diagnostics program's
// platform services with its own views, navigation, dialogs, menus, message boxes and one UI thread, prints the view
// on top after each step and reads one typed line per step from standard input.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using Debug = System.Diagnostics.Debug;
using TextWriterTraceListener = System.Diagnostics.TextWriterTraceListener;
using System.IO;
using System.Linq;
using System.Threading;
using AldeLin;
using AldeLin.Login;
using AldeLin.Pages;
using AldeLin.State;
using AldeLin.Utils;
using AldeLin.ViewModelController;

namespace ConsoleHost
{
    static class Program
    {
        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        static int _Busy;
        static Action<string> _Pending;
        public static readonly DialogHandler Dialogs = new DialogHandler();
        public static readonly MenuHandler Menus = new MenuHandler();
        public static readonly MessageBoxes Boxes = new MessageBoxes();
        public static LoginViewModel Login;
        public static PagesViewModel PagesView;
        static PagesController _Pages;

        static void Main()
        {
            // The log folder sits under local application data; CreateDirectory leaves an existing
            // folder as it is, and AutoFlush writes each Debug line at once, so the log stays
            // complete even though the process ends through Environment.Exit.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeLin", "Log");
            Directory.CreateDirectory(log);
            Debug.Listeners.Add(new TextWriterTraceListener(Path.Combine(log, "ConsoleHost.log")));
            Debug.AutoFlush = true;
            // HostBeginInvoke is Queue.Add, so every piece of work the core dispatches to its UI
            // thread lands in the queue and runs on the main thread in Settle, and HostRequestUrl
            // sends each request URL through ToDemoServer.
            new PlatformCreator
            {
                HostViewFactory = new ViewFactory(), HostMessageBoxHelper = Boxes, HostModalDialogHandler = Dialogs, HostModalMenuHandler = Menus,
                HostNavigate = Navigate, HostGoBack = GoBack, HostBeginInvoke = Queue.Add, HostStartThread = StartThread,
                HostContactImportExportHelper = new ContactHelper(), HostFullMenuOnPage = true, HostFileOpenSave = new Files(), HostPictureImportHandler = new PictureFiles(),
                HostBarcodeReaders = Keyboard.BarcodeReaders, HostToastHelper = new Toasts(), HostExtraActionHelper = new Viewer(),
                HostZplPrinters = FilePrinter.Printers, HostGPSTrackingManager = () => new GPSTracking(), HostRequestUrl = ToDemoServer
            }.Create();
            StateRestoreHelper.Create(false);
            // The login is built as queued work, so it runs in the first Settle on the main thread
            // like all later UI work.
            Queue.Add(() =>
            {
                Login = new LoginViewModel();
                new LoginController(Login, null);
            });
            // Each step settles the queue, prints the top view unless a prompt from Ask is waiting
            // (its prompt is already printed), reads one line and handles it.
            while (true)
            {
                Settle();
                if (_Pending == null)
                    Run(() => Console.Write(Render(Top())));
                string line = Console.ReadLine();
                // A null line means standard input has ended; that and "quit" end the process at
                // once with exit code 0.
                if (line == null || line.Trim() == "quit")
                    Environment.Exit(0);
                // Redirected input is not echoed by a terminal, so the line is printed to keep the
                // transcript readable: a prompt's answer as it is, any other line after "> ".
                if (Console.IsInputRedirected)
                    Console.WriteLine(_Pending == null ? "> " + line : line);
                Run(() => Handle(line.Trim()));
            }
        }

        /// <summary>
        /// The demo server's fixed address goes to this machine: the setting ALDELIN_DEMO_SERVER (host:port), by default
        /// the stand-in server's 127.0.0.1:8047.
        /// </summary>
        static string ToDemoServer(string url)
        {
            return url.Replace("//" + Constants.SERVER_DEFAULT_VALUE + "/", "//" + (Environment.GetEnvironmentVariable("ALDELIN_DEMO_SERVER") ?? "127.0.0.1:8047") + "/");
        }

        /// <summary>Runs the UI thread's work until the core waits for the user: nothing queued and no thread busy, or a message box open.</summary>
        static void Settle()
        {
            // last is the time of the last action run; with it Settle stops waiting on busy
            // threads once 120 seconds pass with nothing queued.
            DateTime last = DateTime.Now;
            while (true)
            {
                Action action;
                // TryTake waits up to 50 ms, so an idle loop polls instead of spinning; the
                // Queue.Count check below catches work added after that wait timed out.
                if (Queue.TryTake(out action, 50))
                {
                    Run(action);
                    last = DateTime.Now;
                }
                else if ((Volatile.Read(ref _Busy) == 0 || Boxes.Top != null || (DateTime.Now - last).TotalSeconds > 120) && Queue.Count == 0)
                    return;
            }
        }

        /// <summary>
        /// _Busy is raised before the thread starts, so Settle cannot see zero while the work has
        /// not begun.
        /// </summary>
        static void StartThread(Action action)
        {
            Interlocked.Increment(ref _Busy);
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, because an unhandled exception on
                    // a thread would end the whole process.
                    Trace.LogError(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _Busy);
                    // The empty action wakes Settle's TryTake and resets its timer, so the
                    // decrement is seen without waiting out the 50 ms poll.
                    Queue.Add(() => { });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Every step of the main loop goes through here: an exception is logged and printed as "!
        /// Type: message", and the loop goes on.
        /// </summary>
        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                Console.WriteLine("! " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        static void Navigate(object frame, NavigationViewType type)
        {
            // Each navigation replaces PagesView; the three callbacks handed to it do nothing
            // here.
            PagesView = new PagesViewModel("AldeLin", 480, id => { }, (index, wait) => { }, count => { });
            // A platform tells each page's view when it is shown (the home then starts the barcode scanner).
            PagesView.Items.CollectionChanged += (sender, e) => { foreach (var page in (e.NewItems ?? new object[0]).OfType<PageViewModelBase>()) Queue.Add(page.OnLoaded); };
            _Pages = new PagesController(PagesView, frame, null);
            StateRestoreHelper.Instance.RegisterPagesController(_Pages);
        }

        static void GoBack(object frame)
        {
            // The fields are cleared first, so Top falls back to the login screen; Destroy is
            // queued and runs in the next Settle.
            var pages = _Pages;
            _Pages = null;
            PagesView = null;
            Queue.Add(pages.Destroy);
        }

        /// <summary>The view on top: a message box, the menu, the last dialog, the selected page or the login screen.</summary>
        static Screen Top()
        {
            // The first match wins: an open message box hides even an open menu or dialog.
            var box = Boxes.Top;
            if (box != null)
                return Boxes.Screen(box);
            if (Menus.Items != null)
                return Menus.Screen();
            var dialog = Dialogs.Top;
            if (dialog != null)
                return Keyboard.Add(Dialogs.Screen(dialog), dialog.Controller.View);
            if (PagesView == null)
            {
                var login = Keyboard.Add(Screens.Of(Login), Login);
                login.Words["menu"] = () => Login.OnMenuCommand(null);
                return login;
            }
            var page = PagesView.Items[PagesView.SelectedIndex];
            var screen = Screens.Of(page);
            // The title is the trail of page titles up to the selected one, e.g. pages A, B, C
            // with SelectedIndex 1 give "A > B", plus " (offline)".
            screen.Title = string.Join(" > ", PagesView.Items.Take(PagesView.SelectedIndex + 1).Select(Screens.TitleOf)) + (PagesView.IsOffline ? " (offline)" : "");
            screen.Words["menu"] = () => PagesView.OnMenuCommand(null);
            screen.Words["back"] = () => PagesView.BackKeyPressCommand.Execute(new CancelEventArgs());
            return Keyboard.Add(screen, PagesView);
        }

        static string Render(Screen screen)
        {
            var text = new System.Text.StringBuilder("== " + screen.Title + "\n");
            int number = 0;
            // Rows with an action are numbered from 1 in row order, rows without one are only
            // indented; Handle numbers the same filtered list, so rows Info (no action), Save,
            // Cancel print as "   Info", "[1] Save", "[2] Cancel".
            foreach (var row in screen.Rows)
                text.Append(row.Action == null ? "   " + row.Text + "\n" : "[" + ++number + "] " + row.Text + "\n");
            if (screen.Words.Count > 0)
                text.Append("   (" + string.Join(", ", screen.Words.Keys) + ")\n");
            return text.ToString();
        }

        static void Handle(string line)
        {
            var pending = _Pending;
            // The prompt is cleared before its callback runs, so the callback may call Ask again,
            // as the file dialogs do on an invalid path.
            _Pending = null;
            if (pending != null)
            {
                pending(line);
                return;
            }
            var screen = Top();
            var entries = screen.Rows.Where(r => r.Action != null).ToList();
            int number;
            Action word;
            var entry = entries.FirstOrDefault(e => e.Text == line);
            // A number comes first, then a row's exact text, then a word (matched in lower case),
            // then free text for the screen; a number out of range, such as 0 or 6 with five
            // entries, falls through to those.
            if (int.TryParse(line, out number) && number >= 1 && number <= entries.Count)
                entries[number - 1].Action();
            else if (entry != null)
                entry.Action();
            else if (screen.Words.TryGetValue(line.ToLowerInvariant(), out word))
                word();
            else if (screen.Text != null && line != "")
                screen.Text(line);
            else
                Console.WriteLine("? " + line);
        }

        /// <summary>Asks for a value on the next line and hands it to set.</summary>
        public static void Ask(string prompt, Action<string> set)
        {
            // Trailing colons and spaces are trimmed before ": " is added, so "Key code" and "Key
            // code:" both print as "Key code: "; setting _Pending keeps the main loop from
            // printing the screen before the answer.
            Console.Write(prompt.TrimEnd(':', ' ') + ": ");
            _Pending = set;
        }
    }
}
