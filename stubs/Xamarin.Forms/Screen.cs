// Stand-in for the Xamarin.Forms Android renderers: draws the top page as text and runs the console commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    internal sealed class Target
    {
        public string Kind;
        public List<string> Keys = new List<string>();
        public Element Element;
        public Action Tap;
        // how many keys name the target itself; a tap region's further keys are the texts inside it
        public int OwnKeys = int.MaxValue;
    }

    internal static class Renderer
    {
        public static string Render(out List<Target> targets)
        {
            var sb = new StringBuilder();
            targets = new List<Target>();
            var top = Application.Nav.Top;
            if (top == null)
            {
                sb.AppendLine("(no page)");
            }
            else
            {
                sb.AppendLine("== " + top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : " \"" + top.Title + "\"") + " ==");
                var walker = new Walker { Sb = sb, Targets = targets };
                walker.View(Shell.GetTitleView(top), 1);
                walker.View((top as ContentPage)?.Content, 1);
                var shell = Shell.Current;
                if (shell != null && shell.FlyoutIsPresented)
                {
                    sb.AppendLine("  [flyout menu]");
                    foreach (var e in shell.Flyout)
                    {
                        string title = (e as BaseShellItem)?.Title ?? (e as MenuItem)?.Text;
                        if (!string.IsNullOrEmpty(title))
                        {
                            sb.AppendLine("    " + title + (e == shell.CurrentItem ? " (selected)" : ""));
                        }
                    }
                }
            }
            var dialog = Dialogs.Current;
            if (dialog != null)
            {
                Dialogs.Describe(dialog, sb);
            }
            return sb.ToString();
        }

        sealed class Walker
        {
            public StringBuilder Sb;
            public List<Target> Targets;

            void Line(int depth, string kind, Element e, string text)
            {
                Sb.Append(new string(' ', depth * 2)).Append(kind);
                if (e?.XName != null)
                {
                    Sb.Append(' ').Append(e.XName);
                }
                Sb.AppendLine(text == null ? "" : ": " + text);
            }

            Target Add(string kind, Element e, Action tap, params string[] keys)
            {
                var t = new Target { Kind = kind, Element = e, Tap = tap };
                t.Keys.AddRange(keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()));
                if (e?.XName != null)
                {
                    t.Keys.Insert(0, e.XName);
                }
                Targets.Add(t);
                return t;
            }

            static string Quote(string s) => "\"" + s + "\"";

            public void View(View v, int depth)
            {
                if (v == null || !v.IsVisible)
                {
                    return;
                }
                string described = v.DescribeForConsole();
                if (described != null)
                {
                    Line(depth, v.GetType().Name, v, described);
                    return;
                }
                var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                Action tap = taps.Count == 0 || !v.IsEnabled ? null : (Action)(() => taps.ForEach(t => t.SendTapped(v)));
                string tapMark = taps.Count > 0 ? " [tap]" : "";
                switch (v)
                {
                    case Label l:
                        {
                            string text = l.FormattedText != null ? l.FormattedText.ToString() : l.Text;
                            if (string.IsNullOrEmpty(text) && taps.Count == 0)
                            {
                                return;
                            }
                            Line(depth, "label" + tapMark, l, Quote(text));
                            if (tap != null)
                            {
                                Add("tap", l, tap, text, taps[0].XName);
                            }
                            foreach (var span in l.FormattedText?.Spans ?? Enumerable.Empty<Span>())
                            {
                                var spanTaps = span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                                if (spanTaps.Count > 0)
                                {
                                    Line(depth + 1, "span [tap]", span, Quote(span.Text));
                                    Add("tap", span, () => spanTaps.ForEach(t => t.SendTapped(span)), span.Text, spanTaps[0].XName);
                                }
                            }
                            return;
                        }
                    case Button b:
                        Line(depth, "button", b, "[" + b.Text + "]" + (b.IsEnabled ? "" : " (disabled)"));
                        Add("tap", b, b.IsEnabled ? b.SendClicked : (Action)null, b.Text);
                        return;
                    case InputView input:
                        {
                            string kind = input is Editor ? "editor" : "entry";
                            string value = string.IsNullOrEmpty(input.Text) ? "(" + input.Placeholder + ")" : input is Entry en && en.IsPassword ? new string('*', input.Text.Length) : Quote(input.Text);
                            Line(depth, kind, input, value + (input.IsEnabled ? "" : " (disabled)"));
                            Add("entry", input, null, input.Placeholder);
                            return;
                        }
                    case CheckBox c:
                        Line(depth, "checkbox", c, c.IsChecked ? "[x]" : "[ ]");
                        Add("check", c, c.IsEnabled ? () => c.IsChecked = !c.IsChecked : (Action)null);
                        return;
                    case ActivityIndicator a:
                        if (a.IsRunning)
                        {
                            Line(depth, "activity", a, "running");
                        }
                        return;
                    case Image img:
                        Line(depth, "image" + tapMark, img, Source(img.Source));
                        if (tap != null)
                        {
                            Add("tap", img, tap, taps[0].XName, (img.Source as FileImageSource)?.File);
                        }
                        return;
                    case WebView w:
                        Line(depth, "webview", w, (w.ShownUrl ?? "(loading)") + (w.Status == null ? "" : " (" + w.Status + ")"));
                        foreach (var line in (w.PageText ?? "").Split('\n').Where(x => x.Trim().Length > 0).Take(60))
                        {
                            Sb.Append(new string(' ', depth * 2 + 2)).AppendLine(line.Trim());
                        }
                        return;
                    case ItemsViewBase list:
                        {
                            var items = list.Items();
                            Line(depth, list is ListView ? "list" : "collection", list, items.Count + " items");
                            Add("list", list, null);
                            for (int i = 0; i < items.Count; i++)
                            {
                                Sb.Append(new string(' ', depth * 2 + 2)).AppendLine("[" + (i + 1) + "]");
                                View(list.ViewFor(items[i]), depth + 2);
                                // Each ListView item not yet recorded in Appeared gets
                                // ItemAppearing when the list is first drawn here, whether or not
                                // it would fit on screen; the platform ListView raises it only as
                                // a cell scrolls into view.
                                if (list is ListView lv && !lv.Appeared.Contains(items[i]))
                                {
                                    var item = items[i];
                                    int index = i;
                                    MainLoop.Post(() => lv.SendAppearing(item, index));
                                }
                            }
                            return;
                        }
                }
                int inner = depth;
                if (tap != null)
                {
                    var texts = new List<string>();
                    Collect(v, texts);
                    Line(depth, "tap", v.XName == null ? taps[0] : (Element)v, texts.Count == 0 ? null : string.Join(" ", texts.Select(Quote)));
                    var t = Add("tap", v, tap, taps[0].XName);
                    t.OwnKeys = t.Keys.Count;
                    t.Keys.AddRange(texts);
                    t.Keys.Add(string.Join(" ", texts));
                    inner = depth + 1;
                }
                foreach (var child in v.Kids().ToList())
                {
                    View(child, inner);
                }
            }

            static void Collect(View v, List<string> texts)
            {
                if (v == null || !v.IsVisible)
                {
                    return;
                }
                if (v is Label l)
                {
                    var text = l.FormattedText?.ToString() ?? l.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        texts.Add(text);
                    }
                }
                else if (v is Button b)
                {
                    texts.Add(b.Text);
                }
                foreach (var c in v.Kids())
                {
                    Collect(c, texts);
                }
            }

            static string Source(ImageSource source)
            {
                switch (source)
                {
                    case null:
                        return "(none)";
                    case StreamImageSource s:
                        if (s.Decoded == null)
                        {
                            try
                            {
                                var stream = s.Stream(default).Result;
                                if (stream.CanSeek)
                                {
                                    stream.Position = 0;
                                }
                                var ms = new MemoryStream();
                                stream.CopyTo(ms);
                                ms.Position = 0;
                                string qr = ConsoleScreen.ImageDecoder?.Invoke(ms);
                                s.Decoded = qr == null ? "(image from stream)" : "QR \"" + qr + "\"";
                            }
                            catch (Exception e)
                            {
                                s.Decoded = "(unreadable image: " + e.GetBaseException().Message + ")";
                            }
                        }
                        return s.Decoded;
                    default:
                        return source.ToString();
                }
            }
        }
    }

    internal static class WebLoader
    {
        public static void Load(WebView view, WebViewSource source, WebNavigationEvent evt)
        {
            int load = ++view.LoadCount;
            string url = (source as UrlWebViewSource)?.Url;
            view.ShownUrl = url ?? "(html)";
            view.Status = "loading";
            view.PageText = null;
            // An HTML source is shown only as its text, with tags, scripts and styles removed, and
            // Navigated follows with success without any request being made; the platform WebView
            // renders the markup and runs its scripts.
            if (source is HtmlWebViewSource html)
            {
                view.Status = null;
                view.PageText = Strip(html.Html ?? "");
                MainLoop.Post(() => view.SendNavigated(new WebNavigatedEventArgs(evt, source, html.BaseUrl, WebNavigationResult.Success)));
                return;
            }
            var loop = MainLoop.Current;
            // tracked until the page's Navigated is queued, so that the app is not idle in between
            var task = Fetch(url, view.Cookies).ContinueWith(t => MainLoop.Post(() =>
            {
                if (load != view.LoadCount)
                {
                    return;
                }
                var (finalUrl, status, text, result) = t.Result;
                view.ShownUrl = finalUrl;
                view.Status = status;
                view.PageText = text;
                view.SendNavigated(new WebNavigatedEventArgs(evt, source, finalUrl, result));
            }));
            loop?.Track(task, "web page");
        }

        static async Task<(string, string, string, WebNavigationResult)> Fetch(string url, CookieContainer cookies)
        {
            try
            {
                var handler = new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), UseCookies = true, ServerCertificateCustomValidationCallback = (a, b, c, d) => true };
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
                using (var response = await client.GetAsync(url))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    string final = response.RequestMessage?.RequestUri?.ToString() ?? url;
                    var result = response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure;
                    return (final, (int)response.StatusCode + " " + response.ReasonPhrase, Strip(body), result);
                }
            }
            catch (TaskCanceledException)
            {
                return (url, "timeout", null, WebNavigationResult.Timeout);
            }
            catch (Exception e)
            {
                return (url, "error: " + e.GetBaseException().Message, null, WebNavigationResult.Failure);
            }
        }

        static string Strip(string html)
        {
            string s = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/p|/div|/tr|/h\d|/li|/table|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]*>", "");
            s = WebUtility.HtmlDecode(s);
            return string.Join("\n", s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));
        }
    }

    // The command interpreter, the same for the interactive run and the tests.
    internal sealed class Commands
    {
        readonly MainLoop loop;

        public Commands(MainLoop loop)
        {
            this.loop = loop;
        }

        void Say(string text) => loop.Print("(" + text + ")");

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        static Target Find(List<Target> targets, string kind, string key)
        {
            var ofKind = targets.Where(t => t.Kind == kind).ToList();
            // a target named by its own text or name wins over a region around it
            var exact = ofKind.Where(t => t.Keys.Any(k => Same(k, key))).OrderBy(t => !t.Keys.Take(t.OwnKeys).Any(k => Same(k, key))).FirstOrDefault();
            if (exact != null || string.IsNullOrEmpty(key))
            {
                return exact;
            }
            var partial = ofKind.Where(t => t.Keys.Any(k => k.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            return partial.Count == 1 ? partial[0] : null;
        }

        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return;
            }
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            Func<string[], Task> device;
            lock (ConsoleScreen.DeviceCommands)
            {
                ConsoleScreen.DeviceCommands.TryGetValue(verb, out device);
            }
            var dialog = Dialogs.Current;
            switch (verb)
            {
                case "quit":
                case "exit":
                    loop.Quit();
                    return;
                case "show":
                    return;
                case "wait":
                    loop.StartWait(rest);
                    return;
                case "help":
                    Say("commands: tap <target>, type <entry> <text>, check <box>, select <list> <n>, menu [<title>], back, show, wait <text>, quit, " + string.Join(", ", ConsoleScreen.DeviceCommands.Keys));
                    return;
            }
            if (device != null)
            {
                loop.Track(device(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), verb);
                return;
            }
            if (dialog != null)
            {
                AnswerDialog(dialog, verb, rest, line);
                return;
            }
            Renderer.Render(out var targets);
            switch (verb)
            {
                case "tap":
                    {
                        var t = Find(targets, "tap", rest);
                        if (t == null)
                        {
                            Say("nothing to tap: " + rest);
                        }
                        else if (t.Tap == null)
                        {
                            Say(rest + " is disabled");
                        }
                        else
                        {
                            t.Tap();
                        }
                        return;
                    }
                case "type":
                    {
                        var words = rest.Split(' ');
                        for (int n = words.Length; n >= 1; n--)
                        {
                            string key = string.Join(" ", words.Take(n));
                            var t = targets.FirstOrDefault(x => x.Kind == "entry" && x.Keys.Any(k => Same(k, key)));
                            if (t != null)
                            {
                                ((InputView)t.Element).Text = string.Join(" ", words.Skip(n));
                                return;
                            }
                        }
                        Say("no entry: " + rest);
                        return;
                    }
                case "check":
                    {
                        var t = Find(targets, "check", rest);
                        if (t?.Tap == null)
                        {
                            Say("no check box: " + rest);
                        }
                        else
                        {
                            t.Tap();
                        }
                        return;
                    }
                case "select":
                    {
                        var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var lists = targets.Where(x => x.Kind == "list").ToList();
                        Target t = words.Length >= 2 ? Find(targets, "list", string.Join(" ", words.Take(words.Length - 1))) : lists.Count == 1 ? lists[0] : null;
                        var list = t?.Element as ItemsViewBase;
                        if (list == null || words.Length == 0 || !int.TryParse(words[words.Length - 1], out int n) || n < 1 || n > list.Items().Count)
                        {
                            Say("select <list> <n>: no such list or item");
                            return;
                        }
                        list.SelectItem(n - 1);
                        return;
                    }
                case "menu":
                    Menu(rest);
                    return;
                case "back":
                    Back();
                    return;
            }
            Say("unknown command: " + line + "  (try help)");
        }

        void AnswerDialog(Dialog dialog, string verb, string rest, string line)
        {
            if (verb == "back")
            {
                Dialogs.Close(dialog, dialog.Placeholder != null ? null : dialog.CancelValue);
                return;
            }
            if (verb == "type" && dialog.Placeholder != null)
            {
                Dialogs.Close(dialog, rest);
                return;
            }
            string choice = verb == "tap" ? rest : line;
            var match = dialog.Choices.FirstOrDefault(c => Same(c, choice));
            if (match == null)
            {
                Say("a dialog is open; answer with one of: " + string.Join(" | ", dialog.Choices) + (dialog.Placeholder != null ? " or type <text>" : ""));
                return;
            }
            if (dialog.Placeholder != null)
            {
                Dialogs.Close(dialog, match == dialog.CancelValue ? null : dialog.Initial);
                return;
            }
            Dialogs.Close(dialog, match);
        }

        void Menu(string title)
        {
            var shell = Shell.Current;
            if (shell == null)
            {
                Say("no flyout menu on this screen");
                return;
            }
            if (title.Length == 0)
            {
                shell.FlyoutIsPresented = true;
                return;
            }
            foreach (var e in shell.Flyout)
            {
                if (e is MenuItem m && (Same(m.Text, title) || Same(m.XName, title)))
                {
                    shell.FlyoutIsPresented = false;
                    m.SendClicked();
                    return;
                }
                if (e is ShellItem item && (Same(item.Title, title) || Same(item.Route, title)))
                {
                    shell.SelectFlyoutItem(item);
                    return;
                }
            }
            Say("no menu item: " + title);
        }

        void Back()
        {
            var nav = Application.Nav;
            var shell = Shell.Current;
            if (shell != null && shell.FlyoutIsPresented)
            {
                shell.FlyoutIsPresented = false;
                return;
            }
            var top = nav.Top;
            if (top != null && top.SendBackButtonPressed())
            {
                return;
            }
            if (nav.Modals.Count > 0)
            {
                nav.PopModalAsync();
            }
            else if (nav.Pushed.Count > 0)
            {
                nav.PopAsync();
            }
            else
            {
                Say("back: the app would go to the background");
            }
        }
    }
}
