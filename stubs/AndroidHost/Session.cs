// Stand-in for the phone: one run of the app. It starts the activity that the app marks
// MainLauncher, takes the commands of the text screen (README.md) and prints the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Android.Host;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    public class Session
    {
        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200);
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);
        Page appeared;

        public bool Ended { get; private set; }

        public Session()
        {
            Phone.Start();
            Phone.AfterWork = SendAppearing;
            var launcher = Assembly.Load("Solsato").GetTypes()
                .First(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
            Phone.Post(() => Android.App.Activity.Launch(launcher));
            Phone.Pump(Quiet, Bound);
        }

        /// <summary>Runs one command line and returns what happened and the screen.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#") || Ended) return "";
            var output = new StringBuilder("> " + line + "\n");
            string error;
            try
            {
                error = Execute(line);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (!Ended) Phone.Pump(Quiet, Bound);
            while (Phone.Events.TryDequeue(out var e)) output.Append("* " + e + "\n");
            if (error != null) output.Append("! " + error + "\n");
            if (Phone.Killed) Ended = true;
            if (!Ended && !line.StartsWith("clipboard")) output.Append(Screen());
            return output.ToString();
        }

        string Execute(string line)
        {
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "show":
                    return null;
                case "quit":
                    Ended = true;
                    return null;
                case "tap":
                    return Tap(rest);
                case "type":
                    return WithValue(rest, e => e is InputView, (e, text) =>
                    {
                        if (e is Entry entry) entry.Text = text; else ((Editor)e).Text = text;
                    });
                case "enter":
                    ((IEntryController)Find(rest, e => e is Entry)).SendCompleted();
                    return null;
                case "pick":
                    // A picker without a name is found by its item alone.
                    var unnamed = Visible().FirstOrDefault(e => e is Picker p && p.Items.Contains(rest) || e is ListView l && Items(l).Contains(rest));
                    if (unnamed != null && Match(unnamed, rest) == null && NameOf(unnamed) == null && unnamed.AutomationId == null)
                    {
                        Pick(unnamed, rest);
                        return null;
                    }
                    return WithValue(rest, e => e is Picker || e is ListView, Pick);
                case "check":
                    var toggle = Find(rest, e => e is Switch || e is CheckBox);
                    if (toggle is Switch s) s.IsToggled = !s.IsToggled; else ((CheckBox)toggle).IsChecked = !((CheckBox)toggle).IsChecked;
                    return null;
                case "date":
                    return WithValue(rest, e => e is DatePicker, (e, text) => ((DatePicker)e).Date = DateTime.ParseExact(text, "yyyy-MM-dd", null));
                case "menu":
                    var master = Phone.Application.MainPage as MasterDetailPage ?? throw new Exception("this screen has no menu");
                    master.IsPresented = true;
                    if (rest != "") Pick(master.Master.Descendants().OfType<ListView>().First(), rest);
                    return null;
                case "back":
                    return Back();
                case "answer":
                    return Answer(rest);
                case "file":
                    var request = Phone.FileRequest ?? throw new Exception("no file picker is open");
                    Phone.FileRequest = null;
                    request.SetResult(rest == "" ? null : rest);
                    return null;
                case "sleep":
                    appeared?.SendDisappearing();
                    Phone.Application.SendSleep();
                    return null;
                case "resume":
                    Phone.Application.SendResume();
                    appeared?.SendAppearing();
                    return null;
                case "wait":
                    Phone.Pump(Quiet, TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)), false);
                    return null;
                case "clipboard":
                    Phone.Report("clipboard: " + Phone.ClipboardText);
                    return null;
                default:
                    return "unknown command: " + command;
            }
        }

        string Tap(string target)
        {
            foreach (var web in Visible().OfType<WebView>())
            {
                var link = Links(web).FirstOrDefault(l => l.Url == target || l.Text == target);
                if (link.Url != null)
                {
                    web.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, web.Source, link.Url));
                    return null;
                }
            }
            var list = Visible().OfType<ListView>().FirstOrDefault(l => Items(l).Contains(target));
            if (list != null && Match(list, target) == null)
            {
                Pick(list, target);
                return null;
            }
            var element = Find(target, e => true);
            if (element is Button button)
            {
                if (!button.IsEnabled) return target + " is disabled";
                ((IButtonController)button).SendClicked();
                return null;
            }
            for (var e = element; e != null; e = e.Parent)
            {
                var tap = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    tap.SendTapped((View)e);
                    return null;
                }
                if (e is Page) break;
            }
            return target + " cannot be tapped";
        }

        void Pick(Element element, string item)
        {
            if (element is Picker picker)
            {
                var index = picker.Items.IndexOf(item);
                if (index < 0) throw new Exception(item + " is not an item of the picker");
                picker.SelectedIndex = index;
                return;
            }
            var list = (ListView)element;
            var found = list.ItemsSource.Cast<object>().FirstOrDefault(i => ItemText(list, i) == item)
                ?? throw new Exception(item + " is not an item of the list");
            list.SelectedItem = found;
        }

        string WithValue(string rest, Func<Element, bool> kind, Action<Element, string> act)
        {
            // The target is the longest leading part of the text that names an element.
            var words = rest.Split(' ');
            for (var n = words.Length; n > 0; n--)
            {
                var target = string.Join(" ", words.Take(n));
                var element = Visible().Where(kind).FirstOrDefault(e => Match(e, target) != null);
                if (element != null)
                {
                    act(element, string.Join(" ", words.Skip(n)));
                    return null;
                }
            }
            throw new Exception("nothing on the screen is called " + rest);
        }

        string Back()
        {
            if (Phone.Dialogs.Count > 0) return Answer("");
            if (Phone.Application.MainPage is MasterDetailPage master && master.IsPresented)
            {
                master.IsPresented = false;
                return null;
            }
            if (!Phone.Application.MainPage.SendBackButtonPressed())
            {
                Phone.Report("the app was closed");
                Ended = true;
            }
            return null;
        }

        string Answer(string text)
        {
            var dialog = Phone.Dialogs.FirstOrDefault() ?? throw new Exception("no alert is open");
            if (dialog is PromptArguments prompt)
            {
                Phone.Dialogs.RemoveAt(0);
                prompt.SetResult(text == "" ? null : text);
                return null;
            }
            var alert = (AlertArguments)dialog;
            if (text != "" && text != alert.Accept && text != alert.Cancel) return "the alert has no button " + text;
            Phone.Dialogs.RemoveAt(0);
            alert.SetResult(text != "" && text == alert.Accept);
            return null;
        }

        Element Find(string target, Func<Element, bool> kind)
        {
            var candidates = Visible().Where(kind).ToList();
            return candidates.FirstOrDefault(e => NameOf(e) == target)
                ?? candidates.FirstOrDefault(e => e.AutomationId == target)
                ?? candidates.FirstOrDefault(e => Match(e, target) != null)
                ?? throw new Exception("nothing on the screen is called " + target);
        }

        static string Match(Element e, string target)
        {
            if (NameOf(e) == target || e.AutomationId == target) return target;
            var texts = new[] { (e as Label)?.Text, (e as Button)?.Text, (e as Entry)?.Placeholder, (e as Editor)?.Placeholder, Source((e as Image)?.Source) };
            return texts.FirstOrDefault(t => t != null && t == target);
        }

        /// <summary>Marks the app's pages as shown by the platform (which releases their alerts)
        /// and sends Appearing and Disappearing when the page on screen changes.</summary>
        void SendAppearing()
        {
            foreach (var shown in Pages(Phone.Application?.MainPage).Where(p => !p.IsPlatformEnabled))
                shown.IsPlatformEnabled = true;
            var leaf = Leaf(Phone.Application?.MainPage, false);
            if (leaf == appeared) return;
            var old = appeared;
            appeared = leaf;
            old?.SendDisappearing();
            leaf?.SendAppearing();
        }

        static IEnumerable<Page> Pages(Page page) => page == null ? Enumerable.Empty<Page>()
            : new[] { page }.Concat(((IElementController)page).LogicalChildren.OfType<Page>().SelectMany(Pages));

        static Page Leaf(Page page, bool withMenu)
        {
            switch (page)
            {
                case MasterDetailPage master:
                    return withMenu && master.IsPresented ? master.Master : Leaf(master.Detail, withMenu);
                case NavigationPage navigation:
                    return Leaf(navigation.CurrentPage, withMenu);
                case TabbedPage tabs:
                    return Leaf(tabs.CurrentPage, withMenu);
                default:
                    return page;
            }
        }

        IEnumerable<Element> Visible() => Walk(Leaf(Phone.Application.MainPage, true)).Select(x => x.Element);

        static IEnumerable<(Element Element, int Depth)> Walk(Element element, int depth = 0)
        {
            if (element == null || element is VisualElement v && !v.IsVisible) yield break;
            yield return (element, depth);
            IEnumerable<Element> children;
            switch (element)
            {
                case ContentPage page:
                    children = new[] { page.Content };
                    break;
                case TableView table:
                    children = table.Root.SelectMany(section => section).OfType<ViewCell>().Select(cell => cell.View);
                    break;
                case ListView _:
                    children = Enumerable.Empty<Element>();
                    break;
                default:
                    children = ((IElementController)element).LogicalChildren;
                    break;
            }
            foreach (var child in children.ToList())
                foreach (var x in Walk(child, depth + 1))
                    yield return x;
        }

        /// <summary>The page title, one line for each visible element, then open dialogs.</summary>
        public string Screen()
        {
            var page = Leaf(Phone.Application.MainPage, true);
            var text = new StringBuilder("== " + page.Title + " ==\n");
            var printed = new Dictionary<Element, int>();
            foreach (var (element, _) in Walk(page))
            {
                var level = 0;
                for (var p = element.Parent; p != null; p = p.Parent)
                    if (printed.TryGetValue(p, out var l)) { level = l + 1; break; }
                var line = Describe(element);
                if (line == null) continue;
                printed[element] = level;
                var indent = new string(' ', 2 * level);
                text.Append(indent + line + "\n");
                if (element is WebView web)
                {
                    foreach (var row in WebText(web)) text.Append(indent + "  | " + row + "\n");
                    foreach (var link in Links(web)) text.Append(indent + "  link \"" + link.Text + "\" -> " + link.Url + "\n");
                }
            }
            foreach (var dialog in Phone.Dialogs)
            {
                if (dialog is AlertArguments a)
                    text.Append("[alert] " + a.Title + ": " + a.Message.Replace("\n", " / ") + (a.Accept != null ? " [" + a.Accept + "]" : "") + " [" + a.Cancel + "]\n");
                if (dialog is PromptArguments p)
                    text.Append("[prompt] " + p.Title + ": " + p.Message + " [" + p.Accept + "] [" + p.Cancel + "]\n");
            }
            if (Phone.FileRequest != null) text.Append("[" + Phone.FileRequestKind + "] waiting for a file\n");
            return text.ToString();
        }

        static string Describe(Element e)
        {
            var name = NameOf(e) ?? e.AutomationId;
            var head = name == null ? "" : name + " ";
            var disabled = e is VisualElement v && !v.IsEnabled ? " disabled" : "";
            switch (e)
            {
                case Label l:
                    if (string.IsNullOrEmpty(l.Text) && name == null) return null;
                    return head + "Label \"" + l.Text + "\"" + ColorText(l.TextColor);
                case Button b:
                    return head + "Button \"" + b.Text + "\"" + disabled;
                case Entry entry:
                    return head + "Entry \"" + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "\"" + Hint(entry.Placeholder) + disabled;
                case Editor editor:
                    return head + "Editor \"" + editor.Text + "\"" + Hint(editor.Placeholder) + disabled;
                case Picker picker:
                    return head + "Picker [" + picker.SelectedItem + "] (" + string.Join(" | ", picker.Items) + ")" + disabled;
                case DatePicker date:
                    return head + "DatePicker " + date.Date.ToString(date.Format) + disabled;
                case Switch s:
                    return head + "Switch " + (s.IsToggled ? "on" : "off") + disabled;
                case CheckBox c:
                    return head + "CheckBox " + (c.IsChecked ? "checked" : "unchecked") + disabled;
                case ActivityIndicator a:
                    return a.IsRunning ? head + "busy" : null;
                case Image i:
                    return head + "Image " + Source(i.Source) + (Tappable(i) ? " tappable" : "") + disabled;
                case BoxView _:
                    return head + "Line";
                case WebView _:
                    return head + "WebView";
                case ListView list:
                    return head + "ListView [" + (list.SelectedItem == null ? "" : ItemText(list, list.SelectedItem)) + "] (" + string.Join(" | ", Items(list)) + ")";
                case View view when Tappable(view) || e.AutomationId != null || e is Frame && e.Parent is Grid:
                    var tile = view.BackgroundColor != Color.Default ? " colour" + ColorText(view.BackgroundColor) : "";
                    var cell = e.Parent is Grid ? " at row " + Grid.GetRow(view) + " column " + Grid.GetColumn(view) : "";
                    return head + e.GetType().Name + tile + cell + (Tappable(view) ? " tappable" : "");
                default:
                    return null;
            }
        }

        static bool Tappable(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Hint(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : " (" + placeholder + ")";

        static string Source(ImageSource source) => (source as FileImageSource)?.File;

        static readonly Dictionary<Color, string> ColorNames = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(Color)).GroupBy(f => (Color)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        static string ColorText(Color color)
        {
            if (color == Color.Default) return "";
            return " {" + (ColorNames.TryGetValue(color, out var name) ? name : color.ToHex()) + "}";
        }

        static IEnumerable<string> Items(ListView list) =>
            (list.ItemsSource ?? new object[0]).Cast<object>().Select(i => ItemText(list, i));

        static string ItemText(ListView list, object item)
        {
            if (item is string s) return s;
            var content = list.ItemTemplate?.CreateContent();
            if (content is TextCell textCell)
            {
                textCell.BindingContext = item;
                return textCell.Text;
            }
            if (content is ViewCell viewCell)
            {
                viewCell.BindingContext = item;
                return string.Join(" ", Walk(viewCell.View).Select(x => (x.Element as Label)?.Text).Where(t => t != null));
            }
            return item.ToString();
        }

        static string Html(WebView web) => (web.Source as HtmlWebViewSource)?.Html ?? (web.Source as UrlWebViewSource)?.Url ?? "";

        static IEnumerable<string> WebText(WebView web)
        {
            var html = Regex.Replace(Html(web), "<(style|script)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<(br|/p|/tr|/div|/h\\d)[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "</td>", " ", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Split('\n')
                .Select(t => Regex.Replace(t, "\\s+", " ").Trim()).Where(t => t != "");
        }

        static IEnumerable<(string Text, string Url)> Links(WebView web) =>
            Regex.Matches(Html(web), "<a\\s[^>]*href=['\"]([^'\"]*)['\"][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Select(m => (WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", "")), WebUtility.HtmlDecode(m.Groups[1].Value)));

        /// <summary>The element's x:Name in the page's XAML, if it has one.</summary>
        static string NameOf(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (NameScope.GetNameScope(e) is NameScope scope)
                {
                    var names = (Dictionary<object, string>)typeof(NameScope).GetField("_values", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scope);
                    if (names.TryGetValue(element, out var name)) return name;
                }
            }
            return null;
        }
    }

    static class ElementExtensions
    {
        public static IEnumerable<Element> Descendants(this Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }
}
