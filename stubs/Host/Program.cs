// Stand-in for the phone's Xamarin.Forms platform (Android, iOS, UWP), none of which runs here.
// A console host that does the platform's part and no more: it starts the app as a phone does,
// keeps Application.Properties in a file, runs the app's code on one UI thread, shows each screen
// as text and takes typed taps, one command a line (the README lists them).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AttendanceIndicator;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    /// <summary>
    /// The UI thread: what is posted to it runs in turn on the thread that pumps it, and it counts
    /// the async void methods still running, so that a command can wait for all it started.
    /// </summary>
    class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        int m_nOperations;
        public readonly int m_nThread = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            m_Queue.Add(() => d(state));
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref m_nOperations);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref m_nOperations);
            m_Queue.Add(() => { });
        }

        public void RunUntilIdle()
        {
            while (m_nOperations > 0 || m_Queue.Count > 0)
            {
                m_Queue.Take()();
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Environment.CurrentManagedThreadId != Program.s_Ui.m_nThread;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action)
        {
            Program.s_Ui.Post(state => action(), null);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            return 14;
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public void OpenUriAction(Uri uri)
        {
            Program.s_Out.WriteLine("OPEN " + uri.OriginalString);
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(100, 20));
        }

        // Nothing in the app animates, loads images from the web, runs timers, uses isolated
        // storage or quits itself.
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    /// <summary>
    /// Keeps Application.Properties (all strings in this app) in a JSON file, so that saved
    /// settings survive a restart as they do on a phone.
    /// </summary>
    class PropertiesFile : IDeserializer
    {
        readonly string m_szPath;

        public PropertiesFile(string szPath)
        {
            m_szPath = szPath;
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(m_szPath))
            {
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(m_szPath)))
                {
                    properties[kv.Key] = kv.Value;
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(m_szPath, JsonSerializer.Serialize(properties.ToDictionary(kv => kv.Key, kv => kv.Value as string)));
            return Task.CompletedTask;
        }
    }

    public static class Program
    {
        internal static UiThread s_Ui;
        static SynchronizationContext s_Previous;
        internal static TextWriter s_Out;
        static App s_App;
        static TabbedPage s_Tabs;
        // The visible elements of the shown page, in order, each with its list row (0 outside lists).
        static List<(int nRow, View view)> s_Shown = new List<(int nRow, View view)>();

        // Argument: the file that keeps Application.Properties (default attendance.json).
        static int Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "attendance.json", Console.Out);
            string szLine;
            while ((szLine = Console.ReadLine()) != null && szLine.Trim() != "quit")
            {
                Command(szLine);
            }
            Quit();
            return 0;
        }

        /// <summary>
        /// Starts the app as a phone does, on the calling thread as its UI thread, and shows the
        /// first screen.
        /// </summary>
        public static void Start(string szPropertiesPath, TextWriter output)
        {
            s_Out = output;
            s_Previous = SynchronizationContext.Current;
            s_Ui = new UiThread();
            SynchronizationContext.SetSynchronizationContext(s_Ui);
            Device.PlatformServices = new PlatformServices();
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile(szPropertiesPath));
            // An alert is shown as a line and its one button pressed.
            MessagingCenter.Subscribe<Page, AlertArguments>(s_Ui, Page.AlertSignalName, (page, alert) =>
            {
                s_Out.WriteLine("ALERT " + alert.Title + ": " + alert.Message);
                s_Ui.Post(state => alert.SetResult(alert.Accept != null), null);
            });

            s_App = new App();
            // Every page gets a platform, as a renderer gives it one, so that its alerts show.
            foreach (Page page in s_App.Descendants().OfType<Page>())
            {
                page.IsPlatformEnabled = true;
            }
            s_App.DescendantAdded += (sender, e) =>
            {
                if (e.Element is Page page)
                {
                    page.IsPlatformEnabled = true;
                }
            };
            s_Tabs = (TabbedPage)s_App.MainPage;
            s_App.SendStart();
            s_Ui.RunUntilIdle();
            Show();
        }

        /// <summary>
        /// Runs one command, waits for all it started (server calls, alerts, navigation) and shows
        /// the screen.
        /// </summary>
        public static void Command(string szLine)
        {
            Run(szLine.Trim());
            s_Ui.RunUntilIdle();
            Show();
        }

        /// <summary>
        /// Sends the app to sleep, which saves its Properties, as a phone does when it is closed.
        /// </summary>
        public static void Quit()
        {
            s_App.SendSleep();
            s_Ui.RunUntilIdle();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(s_Ui, Page.AlertSignalName);
            SynchronizationContext.SetSynchronizationContext(s_Previous);
        }

        static void Show()
        {
            s_Out.WriteLine("==== tabs (" + s_Tabs.BarBackgroundColor.ToHex() + "): "
                + string.Join(" | ", s_Tabs.Children.Select(tab => tab == s_Tabs.CurrentPage ? "*" + tab.Title + "*" : tab.Title)));
            Page top = s_Tabs.CurrentPage.Navigation.NavigationStack.Last();
            s_Out.WriteLine("page " + top.GetType().Name);
            s_Shown.Clear();
            Walk(top, 0);
            foreach (var shown in s_Shown.Where(shown => shown.nRow == 0))
            {
                s_Out.WriteLine(Describe(shown.view));
                if (shown.view is ListView)
                {
                    foreach (var row in s_Shown.Where(cell => cell.nRow > 0).GroupBy(cell => cell.nRow))
                    {
                        s_Out.WriteLine("  row " + row.Key + ": " + string.Join(" | ", row.Select(cell => Describe(cell.view))));
                    }
                }
            }
        }

        static void Walk(Element element, int nRow)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            if (element is Label || element is Entry || element is Button || element is Switch
                || element is Picker || element is Image || element is ListView)
            {
                s_Shown.Add((nRow, (View)element));
            }
            if (element is ListView list)
            {
                // Each row's cell is realized from the template, as a renderer does.
                var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < rows.Count; i++)
                {
                    Walk(rows[i], i + 1);
                }
            }
            else if (element is ViewCell cell)
            {
                Walk(cell.View, nRow);
            }
            else
            {
                foreach (Element child in element.LogicalChildren.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn))
                {
                    Walk(child, nRow);
                }
            }
        }

        static string Describe(View view)
        {
            string szName = view.StyleId == null ? "" : " " + view.StyleId;
            switch (view)
            {
                case Label label:
                    return "label: " + (label.FormattedText == null ? label.Text : string.Concat(label.FormattedText.Spans.Select(span => span.Text)));
                case Entry entry:
                    return "entry" + szName + ": " + (entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text)
                        + (entry.IsEnabled ? "" : " (disabled)");
                case Button button:
                    return "[" + button.Text + "]" + (button.IsEnabled ? "" : " (disabled)");
                case Switch toggle:
                    return "switch" + szName + ": " + (toggle.IsToggled ? "on" : "off");
                case Picker picker:
                    return "picker" + szName + ": " + string.Join(" / ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? "*" + item + "*" : item));
                case Image image:
                    return "image: " + (image.Source is FileImageSource file ? file.File
                        : "logo of " + ((StreamImageSource)image.Source).Stream(CancellationToken.None).Result.Length + " bytes");
                default:
                    return "list" + szName + ":";
            }
        }

        static T Find<T>(int nRow, Func<T, bool> match) where T : View
        {
            return s_Shown.Where(shown => shown.nRow == nRow).Select(shown => shown.view).OfType<T>().FirstOrDefault(match);
        }

        static void Run(string szLine)
        {
            string[] words = szLine.Split(' ', 2);
            string szRest = words.Length > 1 ? words[1] : "";
            string[] parts = szRest.Split(' ', 2);
            int nRow;
            bool bRow = int.TryParse(parts[0], out nRow) && nRow > 0;
            // A disabled entry takes no typing, as on a phone.
            Entry entry = Find<Entry>(0, e => e.StyleId == parts[0] && e.IsEnabled);
            switch (words[0])
            {
                case "tab":
                    Page tab = s_Tabs.Children.FirstOrDefault(page => page.Title == szRest);
                    if (tab != null)
                    {
                        s_Tabs.CurrentPage = tab;
                        return;
                    }
                    break;
                case "type":
                    if (entry != null)
                    {
                        entry.Text = parts.Length > 1 ? parts[1] : "";
                        return;
                    }
                    break;
                case "enter":
                    if (entry != null)
                    {
                        entry.SendCompleted();
                        return;
                    }
                    break;
                case "tap":
                    Button button = bRow && parts.Length > 1 ? Find<Button>(nRow, b => b.Text == parts[1]) : Find<Button>(0, b => b.Text == szRest);
                    if (button != null)
                    {
                        button.SendClicked();
                        return;
                    }
                    break;
                case "toggle":
                    Switch toggle = bRow ? Find<Switch>(nRow, s => true) : Find<Switch>(0, s => s.StyleId == szRest);
                    if (toggle != null)
                    {
                        toggle.IsToggled = !toggle.IsToggled;
                        return;
                    }
                    break;
                case "pick":
                    Picker picker = Find<Picker>(0, p => p.StyleId == parts[0]);
                    int nIndex;
                    if (picker != null && parts.Length > 1 && int.TryParse(parts[1], out nIndex) && nIndex >= -1 && nIndex < picker.Items.Count)
                    {
                        picker.SelectedIndex = nIndex;
                        return;
                    }
                    break;
                case "show":
                    return;
            }
            s_Out.WriteLine("not understood: " + szLine);
        }
    }
}
