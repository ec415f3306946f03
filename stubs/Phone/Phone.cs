// Stand-in for the phone: it starts the app as Android would, shows pages as they are pushed, popped or tabbed
// (Appearing/Disappearing), and is the screen and the finger: Do(command) acts like a user, Screen() prints the page on top.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObroTia.PhoneHost
{
    public class Phone
    {
        /// <summary>Settings read from the environment before the app starts (one line each); unset ones keep the code's defaults.</summary>
        public static readonly (string Name, Action<string> Apply)[] Settings =
        {
            ("OBROTIA_API_URL", v => ObroTia.App.WebAPIURL = v),
            ("OBROTIA_DEVICE_SERVER_URL", v => ObroTia.App.DeviceServerURL = v),
            ("OBROTIA_WEB_URL", v => ObroTia.App.WebURL = v),
        };

        static UiThread ui;
        static PlatformServices services;
        static readonly object subscriber = new object();

        public static Phone Current { get; private set; }
        public UiThread Ui => ui;
        public Application App { get; private set; }
        /// <summary>Alerts (AlertArguments) and action sheets (ActionSheetArguments) waiting for an answer, newest last.</summary>
        public List<object> Dialogs { get; } = new List<object>();
        /// <summary>What the phone showed besides pages: crashes, links opened; Screen() prints the ones not yet printed.</summary>
        public List<string> Notices { get; } = new List<string>();
        public TimeSpan Settle { get; set; } = TimeSpan.FromMilliseconds(150);
        public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(20);
        public bool Quit { get; private set; }

        List<Page> shown = new List<Page>();
        HashSet<(ListView, object)> rowsShown = new HashSet<(ListView, object)>();
        static readonly List<(ListView List, Cell Cell)> rowsPrinted = new List<(ListView, Cell)>();
        int noticesPrinted;
        bool asleep;

        /// <summary>Sets up the platform (once per process), applies the settings, creates the app and starts it.</summary>
        public static Phone Start()
        {
            Init();
            var phone = Current = new Phone();
            ui.Invoke(() =>
            {
                foreach (var (name, apply) in Settings)
                {
                    string value = Environment.GetEnvironmentVariable(name);
                    if (!string.IsNullOrEmpty(value)) apply(value);
                }
                phone.App = new ObroTia.App();
                phone.App.SendStart();
            });
            phone.WaitIdle();
            return phone;
        }

        static void Init()
        {
            if (ui != null) return;
            ui = new UiThread();
            ui.Idle += () => Current?.Refresh();
            ui.Crashed += e => Current?.Crash(e);
            ui.Invoke(() =>
            {
                Device.PlatformServices = services = new PlatformServices(ui);
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                // src/DependencyServices' interfaces are resolved nowhere in src (no DependencyService.Get), so none is registered.
                MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, "Xamarin.SendAlert", (p, a) => Current?.Dialogs.Add(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, "Xamarin.ShowActionSheet", (p, a) => Current?.Dialogs.Add(a));
            });
            services.UriOpened += uri => Current?.Notice("opened " + uri);
            services.Quit += () => { if (Current != null) Current.Quit = true; };
        }

        void Crash(Exception e)
        {
            Console.Error.WriteLine("[phone] crash: " + e);
            Notice($"crash: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
        }

        void Notice(string text)
        {
            lock (Notices) Notices.Add(text);
            Console.Error.WriteLine("[phone] " + text);
        }

        public void WaitIdle() => ui.WaitIdle(Settle, MaxWait, () => Dialogs.Count > 0);

        /// <summary>The pages on screen, outermost first: the top modal page (else MainPage) down through the
        /// current page of each NavigationPage and TabbedPage, then the popups over them.</summary>
        public List<Page> Shown()
        {
            var list = new List<Page>();
            var modals = App.NavigationProxy.ModalStack;
            for (Page p = modals.Count > 0 ? modals[modals.Count - 1] : App.MainPage; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                list.Add(p);
            list.AddRange(PopupNavigation.Instance.PopupStack);
            return list;
        }

        /// <summary>The page the user sees and touches.</summary>
        public Page Top => ui.Invoke(() => Shown().Last());

        // Runs on the UI thread whenever it has nothing else to do: pages that left the screen disappear, new ones appear.
        void Refresh()
        {
            if (App == null || asleep) return;
            var now = Shown();
            foreach (var p in Enumerable.Reverse(shown).Where(p => !now.Contains(p)).ToList()) p.SendDisappearing();
            foreach (var p in now.Where(p => !shown.Contains(p)).ToList())
            {
                p.IsPlatformEnabled = true;
                p.SendAppearing();
            }
            shown = now;
        }

        /// <summary>Does one step as a user would, waits until the app is done with it, and returns the screen.</summary>
        public string Do(string command)
        {
            string[] w = command.Trim().Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return Screen();
            string verb = w[0].ToLowerInvariant();
            string Arg(int i) => i < w.Length ? w[i] : throw new PhoneException($"{verb}: missing argument {i}");
            string Rest(int i) => string.Join(" ", command.Trim().Split((char[])null, i + 1, StringSplitOptions.RemoveEmptyEntries).Skip(i));
            if (verb == "wait")
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), CultureInfo.InvariantCulture)));
            else if (verb == "quit")
                ui.Invoke(() => { App.SendSleep(); Quit = true; });
            else
                ui.Invoke(() =>
                {
                    if (asleep) { asleep = false; App.SendResume(); Refresh(); }
                    if (Dialogs.Count > 0 && verb != "choose" && verb != "back")
                        throw new PhoneException("a dialog is open: choose one of its buttons, or back");
                    try { Act(verb, Arg, Rest); }
                    catch (Exception e) when (!(e is PhoneException)) { Crash(e); }
                });
            WaitIdle();
            return Screen();
        }

        void Act(string verb, Func<int, string> arg, Func<int, string> rest)
        {
            switch (verb)
            {
                case "tap": Tap(Find(arg(1))); break;
                case "type": Type(Find(arg(1)), rest(2)); break;
                case "pick": Pick(Find(arg(1)), rest(2)); break;
                case "row": { var (list, i, cell) = Row(arg(1), arg(2)); list.NotifyRowTapped(i, cell); break; }
                case "rowtap": Tap(Named(RowView(arg(1), arg(2)), arg(3))); break;
                case "menu": Menu(arg(1), arg(2), rest(3)); break;
                case "refresh": Refresh(Find(arg(1)) as ListView ?? throw new PhoneException(arg(1) + " is no list")); break;
                case "choose": Choose(rest(1)); break;
                case "back": Back(); break;
                case "tab": Tab(rest(1)); break;
                default: throw new PhoneException("unknown command " + verb);
            }
        }

        // ---- the finger ----

        /// <summary>The visible element with that name on the top page: an x:Name, or a field of a page built in code.</summary>
        public Element Find(string name)
        {
            var top = Shown().Last();
            var e = Names(top).FirstOrDefault(kv => kv.Value == name).Key ?? top.FindByName<Element>(name)
                ?? throw new PhoneException($"no control named {name} on {Describe(top)}");
            if (!Visible(e, top) || e is ToolbarItem t && !Toolbar(Shown()).Contains(t)) throw new PhoneException(name + " is not on screen");
            return e;
        }

        /// <summary>Android shows toolbar items only in the bar of a NavigationPage, for its current page.</summary>
        static IEnumerable<ToolbarItem> Toolbar(List<Page> chain) =>
            chain.Where(p => p.Parent is NavigationPage).SelectMany(p => p.ToolbarItems);

        static Element Named(View root, string name) =>
            root.FindByName<Element>(name) ?? Nested(root, name) ?? throw new PhoneException("no control named " + name + " in that row");

        // A control named in a template inside the row (a carousel's item), as the row prints it.
        static Element Nested(Element e, string name) => e.StyleId == name && e.FindByName<Element>(name) == e ? e
            : ((IElementController)e).LogicalChildren.Select(c => Nested(c, name)).FirstOrDefault(c => c != null);

        /// <summary>On the top page, and neither it nor any layout it is in hidden.</summary>
        static bool Visible(Element e, Page top)
        {
            for (; e != null && e != top; e = e.Parent)
                if (e is VisualElement v && !v.IsVisible) return false;
            return e == top;
        }

        static void Tap(Element e)
        {
            if (e is VisualElement v && !v.IsEnabled) throw new PhoneException(e.GetType().Name + " is disabled");
            switch (e)
            {
                case Button b: b.SendClicked(); return;
                case ImageButton ib: ib.SendClicked(); return;
                case MenuItem m: ((IMenuItemController)m).Activate(); return;
                case Switch s: s.IsToggled = !s.IsToggled; return;
                case SwitchCell sc: sc.On = !sc.On; return;
                case CheckBox c: c.IsChecked = !c.IsChecked; return;
            }
            // A touch goes to the nearest element, from the one touched outward, that listens for taps.
            for (var x = e; x != null && !(x is Page); x = x.Parent)
            {
                var taps = (x as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps?.Count > 0) { taps.ForEach(t => t.SendTapped((View)x)); return; }
            }
            throw new PhoneException(e.GetType().Name + " does nothing when tapped");
        }

        static void Type(Element e, string text)
        {
            switch (e)
            {
                case InputView input: input.Text = text; break;
                default: throw new PhoneException(e.GetType().Name + " takes no text");
            }
        }

        static void Pick(Element e, string value)
        {
            switch (e)
            {
                case Picker p:
                    int i = p.Items.IndexOf(value);
                    p.SelectedIndex = i >= 0 ? i : int.TryParse(value, out i) && i < p.Items.Count ? i
                        : throw new PhoneException($"{value} is not among {string.Join(", ", p.Items)}");
                    break;
                case DatePicker d: d.Date = DateTime.Parse(value, CultureInfo.InvariantCulture); break;
                case TimePicker t: t.Time = TimeSpan.Parse(value, CultureInfo.InvariantCulture); break;
                case Slider s: s.Value = double.Parse(value, CultureInfo.InvariantCulture); break;
                case Stepper s: s.Value = double.Parse(value, CultureInfo.InvariantCulture); break;
                default: throw new PhoneException(e.GetType().Name + " has nothing to pick");
            }
        }

        (ListView list, int index, Cell cell) Row(string listName, string index)
        {
            var list = Find(listName) as ListView ?? throw new PhoneException(listName + " is no list");
            int i = int.Parse(index);
            var rows = list.TemplatedItems;
            if (i < 0 || i >= rows.Count) throw new PhoneException($"{listName} has {rows.Count} rows");
            return (list, i, RowCell(list, i));
        }

        // The cell a row shows, kept per item: a list that recycles cells makes a new one each time TemplatedItems is read,
        // while a screen keeps showing the cell the finger touched (and what the app changed on it).
        static readonly Dictionary<(ListView, object), Cell> cells = new Dictionary<(ListView, object), Cell>();
        static Cell RowCell(ListView list, int i)
        {
            var cell = list.TemplatedItems[i];
            return cells.TryGetValue((list, cell.BindingContext), out var kept) ? kept : cells[(list, cell.BindingContext)] = cell;
        }

        View RowView(string listName, string index) =>
            (Row(listName, index).cell as ViewCell)?.View ?? throw new PhoneException("that row has no controls");

        void Menu(string listName, string index, string text)
        {
            var cell = Row(listName, index).cell;
            var item = cell.ContextActions.FirstOrDefault(m => m.Text == text)
                ?? throw new PhoneException($"row menu has {string.Join(", ", cell.ContextActions.Select(m => m.Text))}");
            ((IMenuItemController)item).Activate();
        }

        static void Refresh(ListView list)
        {
            if (!list.IsPullToRefreshEnabled || !list.RefreshAllowed) throw new PhoneException("that list does not refresh");
            list.BeginRefresh();
        }

        void Choose(string text)
        {
            var dialog = Dialogs.LastOrDefault() ?? throw new PhoneException("no dialog is open");
            if (dialog is AlertArguments a && (text == a.Accept || text == a.Cancel))
                Answer(() => a.SetResult(text == a.Accept));
            else if (dialog is ActionSheetArguments s && (s.Buttons.Contains(text) || text == s.Cancel || text == s.Destruction))
                Answer(() => s.SetResult(text));
            else throw new PhoneException("the dialog has no button " + text);
        }

        void Answer(Action setResult)
        {
            Dialogs.RemoveAt(Dialogs.Count - 1);
            setResult();
        }

        // Android's back key: a dialog is cancelled, else the top popup closes, else the pages may handle it
        // (a modal page pops itself), else the top modal page is popped; at the bottom the app goes to the background.
        void Back()
        {
            if (Dialogs.LastOrDefault() is AlertArguments a) { Answer(() => a.SetResult(false)); return; }
            if (Dialogs.LastOrDefault() is ActionSheetArguments s) { Answer(() => s.SetResult(s.Cancel)); return; }
            if (PopupNavigation.Instance.PopupStack.Count > 0) { _ = PopupNavigation.Instance.PopAsync(); return; } // no popup here keeps the key
            if (Shown()[0].SendBackButtonPressed()) return;
            if (App.NavigationProxy.ModalStack.Count > 0) { _ = App.NavigationProxy.PopModalAsync(); return; }
            asleep = true;
            foreach (var p in Enumerable.Reverse(shown)) p.SendDisappearing();
            shown.Clear();
            App.SendSleep();
            Notice("the app went to the background");
        }

        void Tab(string which)
        {
            var tabs = Shown().OfType<TabbedPage>().LastOrDefault() ?? throw new PhoneException("no tabs on screen");
            if (PopupNavigation.Instance.PopupStack.Count > 0) throw new PhoneException("a popup covers the tabs");
            tabs.CurrentPage = tabs.Children.FirstOrDefault(c => c.Title == which)
                ?? (int.TryParse(which, out int i) && i >= 0 && i < tabs.Children.Count ? tabs.Children[i]
                : throw new PhoneException("no tab " + which));
        }

        // ---- the screen ----

        /// <summary>The page on top as text: title, tabs, toolbar, each visible named control, list rows, dialogs, notices.</summary>
        public string Screen() => ui.Invoke(() =>
        {
            var sb = new StringBuilder();
            var chain = Shown();
            var top = chain.Last();
            var modals = App.NavigationProxy.ModalStack;
            int m = modals.ToList().IndexOf(chain[0]);
            sb.AppendLine($"== {Describe(top)}" + (top is Rg.Plugins.Popup.Pages.PopupPage ? " (popup)"
                : m >= 0 ? $" (modal over {Describe(m > 0 ? modals[m - 1] : App.MainPage)})" : ""));
            var tabs = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabs != null && !(top is Rg.Plugins.Popup.Pages.PopupPage))
                sb.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select((c, i) => (c == tabs.CurrentPage ? "*" : "") + i + " " + c.Title)));
            var names = Names(top);
            foreach (var item in Toolbar(chain))
                sb.AppendLine($"toolbar: {names.GetValueOrDefault(item, "")} [{item.Text}]");
            Print(sb, top, names);
            foreach (var d in Dialogs)
                sb.AppendLine(d is AlertArguments a ? $"!! alert: {a.Title} | {a.Message} | {Buttons(a.Accept, a.Cancel)}"
                    : d is ActionSheetArguments s ? $"!! sheet: {s.Title} | {Buttons(s.Buttons.Append(s.Destruction).Append(s.Cancel).ToArray())}" : "");
            lock (Notices)
                for (; noticesPrinted < Notices.Count; noticesPrinted++) sb.AppendLine("** " + Notices[noticesPrinted]);
            // The rows now on screen that were not on it last time appear (ItemAppearing), after they are drawn.
            var appearing = rowsPrinted.Where(r => !rowsShown.Contains((r.List, r.Cell.BindingContext))).ToList();
            rowsShown = rowsPrinted.Select(r => (r.List, r.Cell.BindingContext)).ToHashSet();
            rowsPrinted.Clear();
            if (appearing.Count > 0) ui.Enqueue(() => appearing.ForEach(r => ((IListViewController)r.List).SendCellAppearing(r.Cell)));
            return sb.ToString();
        });

        static string Buttons(params string[] texts) => string.Join(" ", texts.Where(t => t != null).Select(t => $"[{t}]"));

        static string Describe(Page p) => string.IsNullOrEmpty(p.Title) ? p.GetType().Name : $"{p.Title} ({p.GetType().Name})";

        /// <summary>Named elements of a page: the fields of its class that hold elements (XAML makes one per x:Name).</summary>
        static Dictionary<Element, string> Names(Element page)
        {
            var names = new Dictionary<Element, string>();
            for (var t = page.GetType(); t != null && t.Assembly != typeof(Page).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) is Element e && !names.ContainsKey(e))
                        names[e] = f.Name;
            return names;
        }

        static void Print(StringBuilder sb, Element e, Dictionary<Element, string> names)
        {
            if (e is VisualElement v && !v.IsVisible) return;
            if (names.TryGetValue(e, out string name)) sb.AppendLine($"{name}: {Value(e)}");
            if (e is ListView list)
                for (int i = 0; i < list.TemplatedItems.Count; i++)
                {
                    sb.AppendLine($"  [{i}] {RowText(RowCell(list, i))}");
                    rowsPrinted.Add((list, RowCell(list, i)));
                }
            else if (e is TableView table)
            {
                foreach (var cell in table.Root.SelectMany(section => section))
                    if (cell is ViewCell vc) Print(sb, vc.View, names);
                    else if (names.TryGetValue(cell, out name)) sb.AppendLine($"{name}: {Value(cell)}");
            }
            else
                foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                    if (!(child is Page)) Print(sb, child, names);
        }

        static string RowText(Cell cell)
        {
            if (!(cell is ViewCell vc)) return Value(cell);
            var parts = new List<string>();
            void Walk(Element e)
            {
                if (e is VisualElement v && !v.IsVisible) return;
                if (e is Label || e is Button || e is InputView || e is Image || e is ImageButton || e is Switch || e is CheckBox)
                {
                    string value = Value(e);
                    if (value != "\"\"" && value != "") parts.Add((e.StyleId != null && e.FindByName<Element>(e.StyleId) == e ? e.StyleId + ": " : "") + value);
                }
                foreach (var child in ((IElementController)e).LogicalChildren) Walk(child);
            }
            Walk(vc.View);
            return string.Join(" | ", parts);
        }

        static string Value(Element e) => e switch
        {
            Label l => Quote(l.FormattedText?.ToString() ?? l.Text),
            Button b => $"[{b.Text}]" + (b.IsEnabled ? "" : " (disabled)"),
            ImageButton ib => $"[image {Source(ib.Source)}]" + (ib.IsEnabled ? "" : " (disabled)"),
            Entry en => (en.IsPassword ? Quote(new string('*', en.Text?.Length ?? 0)) : Quote(en.Text)) + Hint(en.Placeholder),
            Editor ed => Quote(ed.Text) + Hint(ed.Placeholder),
            SearchBar s => Quote(s.Text) + Hint(s.Placeholder),
            Switch s => s.IsToggled ? "on" : "off",
            SwitchCell s => $"{s.Text}: {(s.On ? "on" : "off")}",
            TextCell t => t.Detail == null ? t.Text : $"{t.Text} | {t.Detail}",
            CheckBox c => c.IsChecked ? "checked" : "unchecked",
            Picker p => p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? Quote(p.Items[p.SelectedIndex]) : $"({p.Title}: {string.Join(", ", p.Items)})",
            DatePicker d => d.Date.ToString("yyyy-MM-dd"),
            TimePicker t => t.Time.ToString(@"hh\:mm"),
            Slider s => s.Value.ToString(CultureInfo.InvariantCulture),
            Stepper s => s.Value.ToString(CultureInfo.InvariantCulture),
            Image i => "image " + Source(i.Source),
            WebView w => "web " + ((w.Source as UrlWebViewSource)?.Url ?? "page"),
            ActivityIndicator a => a.IsRunning ? "(busy)" : "(idle)",
            ListView l => $"list of {l.TemplatedItems.Count}" + (l.IsRefreshing ? " (refreshing)" : ""),
            CarouselView.FormsPlugin.Abstractions.CarouselViewControl c => $"photo {c.Position + 1} / {c.ItemsSource?.Cast<object>().Count() ?? 0}",
            MenuItem m => $"[{m.Text}]",
            _ => $"({e.GetType().Name})",
        };

        static string Quote(string s) => "\"" + s?.Replace("\r", "").Replace("\n", "\\n") + "\"";
        static string Hint(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : $" ({placeholder})";

        static string Source(ImageSource s) => s switch
        {
            FileImageSource f => f.File,
            UriImageSource u => u.Uri?.ToString(),
            null => "none",
            _ => s.GetType().Name,
        };
    }

    /// <summary>A step the user cannot do: no such control, not on screen, disabled, a dialog in the way.</summary>
    public class PhoneException : Exception
    {
        public PhoneException(string message) : base(message) { }
    }
}
