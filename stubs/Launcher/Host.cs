// The host's part (stands in for Android starting the app, and for the phone's screen): it starts
// the app's MainLauncher activity as Android does, runs the main Looper, prints the page on screen
// and carries out the user's commands there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    public class Host
    {
        public const string Commands = "show, tap NAME|TEXT, pick NAME INDEX, check NAME, tab TITLE, yes, no, quit";

        Thread main;

        /// <summary>Called on the main thread when an exception has ended the app.</summary>
        public Action Crashed;

        /// <summary>
        /// Creates the [Activity(MainLauncher = true)] class on a new main thread and calls
        /// OnCreate(null), OnStart and OnResume, as Android does.
        /// </summary>
        public void Start()
        {
            Type launcher = FindMainLauncher();
            var started = new ManualResetEventSlim();
            main = new Thread(() =>
            {
                Looper.Prepare();
                Looper.MainLooper.Post(() =>
                {
                    var activity = (Activity)Activator.CreateInstance(launcher);
                    // PerformCreate gets a null bundle, as Android passes on a fresh start; unlike
                    // Android, this host never saves or restores instance state, and never pauses,
                    // stops or destroys the activity, not even in Stop.
                    activity.PerformCreate(null);
                    activity.PerformStart();
                    activity.PerformResume();
                    started.Set();
                });
                Looper.Loop();
                started.Set();
                if (Looper.MainLooper.Crash != null) Crashed?.Invoke();
            });
            main.Start();
            started.Wait();
            Run(() => true);
        }

        public void Stop()
        {
            Looper.MainLooper.Quit();
            main.Join();
        }

        /// <summary>Runs work on the main thread and waits for it; throws if the app has crashed.</summary>
        public T Run<T>(Func<T> work)
        {
            T result = default;
            var done = new ManualResetEventSlim();
            Looper looper = Looper.MainLooper;
            looper.Post(() =>
            {
                result = work();
                done.Set();
            });
            while (!done.Wait(50) && main.IsAlive)
            {
            }
            if (looper.Crash != null) throw new InvalidOperationException("The app crashed", looper.Crash);
            return result;
        }

        /// <summary>Carries out one command and returns the page on screen after it.</summary>
        public string Do(string command)
        {
            string[] words = command.Trim().Split(' ', 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            return Run(() => Carry(words[0], arg) + Render());
        }

        string Carry(string verb, string arg)
        {
            switch (verb)
            {
                case "show":
                    return "";
                case "tap":
                    Button button = Find<Button>(arg);
                    if (button == null) return "No button " + arg + " on screen.\n";
                    button.SendClicked();
                    return "";
                case "pick":
                    string[] pick = arg.Split(' ');
                    Picker picker = Find<Picker>(pick[0]);
                    if (picker == null || pick.Length < 2) return "No picker " + arg + " on screen.\n";
                    picker.SelectedIndex = int.Parse(pick[1]);
                    return "";
                case "check":
                    CheckBox box = Find<CheckBox>(arg);
                    if (box == null) return "No check box " + arg + " on screen.\n";
                    box.IsChecked = !box.IsChecked;
                    return "";
                case "tab":
                    Page tab = (Application.Current.MainPage as TabbedPage)?.Children.FirstOrDefault(t => t.Title.Equals(arg, StringComparison.OrdinalIgnoreCase));
                    if (tab == null) return "No tab " + arg + " on screen.\n";
                    ((TabbedPage)Application.Current.MainPage).CurrentPage = tab;
                    return "";
                case "yes":
                case "no":
                    if (FormsAppCompatActivity.Alerts.Count == 0) return "No alert on screen.\n";
                    FormsAppCompatActivity.Alerts.Dequeue().SetResult(verb == "yes");
                    return "";
                default:
                    return "Commands: " + Commands + "\n";
            }
        }

        /// <summary>The page on screen: its visible labels, buttons, pickers, check boxes and map pins, in tree order.</summary>
        public string Screen() => Run(Render);

        static string Render()
        {
            var screen = new StringBuilder();
            if (Application.Current.MainPage is TabbedPage tabs)
            {
                screen.AppendLine("TABS: " + string.Join(" | ", tabs.Children.Select(t => t == tabs.CurrentPage ? "[" + t.Title + "]" : t.Title)));
            }
            Dictionary<object, string> names = Names(OnScreen());
            foreach (Element element in Visible(OnScreen()))
            {
                string name = names.TryGetValue(element, out string n) ? "  (" + n + ")" : "";
                switch (element)
                {
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        screen.AppendLine(label.TextType == TextType.Html ? Regex.Replace(label.Text, "<[^>]*>", "") : label.Text.TrimEnd('\n'));
                        break;
                    case Button button:
                        screen.AppendLine("[ " + button.Text + " ]" + name);
                        break;
                    case Picker picker:
                        screen.AppendLine("< " + (picker.SelectedItem ?? picker.Title) + " >" + name);
                        break;
                    case CheckBox box:
                        screen.AppendLine((box.IsChecked ? "[x]" : "[ ]") + name);
                        break;
                    case Map map:
                        screen.AppendLine("MAP centre " + Format(map.VisibleRegion.Center));
                        foreach (Pin pin in map.Pins) screen.AppendLine("PIN " + pin.Label + " " + Format(pin.Position));
                        break;
                }
            }
            return screen.ToString();
        }

        static string Format(Position position) => FormattableString.Invariant($"{position.Latitude:0.000000}, {position.Longitude:0.000000}");

        static Page OnScreen()
        {
            Page page = Application.Current.MainPage;
            return page is TabbedPage tabs ? tabs.CurrentPage : page;
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible) yield break;
            yield return element;
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                foreach (Element descendant in Visible(child)) yield return descendant;
            }
        }

        /// <summary>The page's x:Name fields, by the element each holds.</summary>
        static Dictionary<object, string> Names(Page page)
        {
            var names = new Dictionary<object, string>();
            foreach (FieldInfo field in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is object value) names.TryAdd(value, field.Name);
            }
            return names;
        }

        /// <summary>A visible element of the page on screen, by its x:Name or, for a button, its text.</summary>
        static T Find<T>(string nameOrText) where T : Element
        {
            Dictionary<object, string> names = Names(OnScreen());
            return Visible(OnScreen()).OfType<T>().FirstOrDefault(e =>
                (names.TryGetValue(e, out string name) && name == nameOrText) || (e is Button button && button.Text == nameOrText));
        }

        /// <summary>The class marked [Activity(MainLauncher = true)], in the app's assemblies beside the host.</summary>
        static Type FindMainLauncher()
        {
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(path).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                // Android launches the activity that the manifest's launcher intent filter names,
                // which Xamarin.Android builds from MainLauncher = true; here the first such type
                // is taken from the first DLL that has one, in the order Directory.GetFiles lists
                // them, and DLLs whose types fail to load are skipped.
                Type launcher = types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (launcher != null) return launcher;
            }
            throw new InvalidOperationException("No [Activity(MainLauncher = true)] class beside the host.");
        }
    }
}
