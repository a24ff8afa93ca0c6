// Stand-in for Xamarin.Forms 5 Core: pages, navigation (one modal stack per app), Application and Shell.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
    }

    // The app's navigation: one modal stack and one stack of pushed pages over the root page.
    internal sealed class AppNavigation : INavigation
    {
        internal readonly List<Page> Modals = new List<Page>();
        internal readonly List<Page> Pushed = new List<Page>();
        Page appeared;

        internal Page Root
        {
            get
            {
                var main = Application.Current?.MainPage;
                return main is Shell shell ? shell.CurrentPage : main;
            }
        }

        internal Page Top => Modals.Count > 0 ? Modals[Modals.Count - 1] : Pushed.Count > 0 ? Pushed[Pushed.Count - 1] : Root;

        internal void Update()
        {
            var top = Top;
            if (top == appeared)
            {
                return;
            }
            var old = appeared;
            appeared = top;
            old?.SendDisappearing();
            top?.SendAppearing();
            ConsoleScreen.Changed();
        }

        internal void Reset()
        {
            Modals.Clear();
            Pushed.Clear();
        }

        public IReadOnlyList<Page> ModalStack => Modals.ToList();

        public Task PushAsync(Page page) => PushAsync(page, true);

        public Task PushAsync(Page page, bool animated)
        {
            Pushed.Add(page);
            page.Parent = Application.Current;
            Update();
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated)
        {
            if (Pushed.Count == 0)
            {
                return Task.FromResult<Page>(null);
            }
            var page = Pushed[Pushed.Count - 1];
            Pushed.RemoveAt(Pushed.Count - 1);
            Update();
            return Task.FromResult(page);
        }

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        public Task PushModalAsync(Page page, bool animated)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            if (!MainLoop.IsMainThread && MainLoop.Current != null)
            {
                return Device.InvokeOnMainThreadAsync(() => PushModalAsync(page, animated));
            }
            Modals.Add(page);
            page.Parent = Application.Current;
            Update();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            if (!MainLoop.IsMainThread && MainLoop.Current != null)
            {
                return Device.InvokeOnMainThreadAsync(() => PopModalAsync(animated)).Unwrap();
            }
            if (Modals.Count == 0)
            {
                throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
            }
            var page = Modals[Modals.Count - 1];
            Modals.RemoveAt(Modals.Count - 1);
            Update();
            return Task.FromResult(page);
        }

    }

    public class Page : VisualElement
    {
        public string Title { get; set; }
        public ImageSource IconImageSource { get; set; }
        public bool IsBusy { get; set; }
        public Thickness Padding { get; set; }
        /// <summary>
        /// Every page shares the one app navigation, so PushAsync works from any page; on Android,
        /// Forms refuses PushAsync outside a NavigationPage with an InvalidOperationException,
        /// which this stub never throws.
        /// </summary>
        public INavigation Navigation => Application.Nav;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed()
        {
            return false;
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        bool appeared;

        internal void SendAppearing()
        {
            appeared = true;
            OnAppearing();
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
        }

        // As Android's popup manager: a page that was shown and has left the screen (popped, or its MainPage
        // replaced) opens no dialog; the dialog's task never completes.
        Task<string> Open(string kind, string title, string message, string placeholder, string[] choices, string cancel, string initial = null)
        {
            if (appeared && !OnScreen())
            {
                return new TaskCompletionSource<string>().Task;
            }
            return Dialogs.Open(kind, title, message, placeholder, choices, cancel, initial);
        }

        bool OnScreen()
        {
            if (Application.Nav.Modals.Contains(this) || Application.Nav.Pushed.Contains(this))
            {
                return true;
            }
            for (Element e = this; e != null; e = e.Parent)
            {
                if (e == Application.Current?.MainPage)
                {
                    return true;
                }
            }
            return false;
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Open("alert", title, message, null, new[] { cancel }, cancel);
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = await Open("alert", title, message, null, new[] { accept, cancel }, cancel);
            return answer == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var choices = new List<string>();
            if (destruction != null)
            {
                choices.Add(destruction);
            }
            choices.AddRange(buttons ?? new string[0]);
            if (cancel != null)
            {
                choices.Add(cancel);
            }
            return Open("action sheet", title, null, null, choices.ToArray(), cancel);
        }

        /// <summary>
        /// maxLength and keyboard are ignored, so unlike Forms the answer is not cut to maxLength.
        /// </summary>
        public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "")
        {
            return Open("prompt", title, message, placeholder ?? "", new[] { accept, cancel }, cancel, initialValue ?? "");
        }
    }

    public class ContentPage : Page
    {
        View content;

        public View Content
        {
            get => content;
            set
            {
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<BindableObject> ChildElements()
        {
            var list = new List<BindableObject>();
            if (content != null)
            {
                list.Add(content);
            }
            if (Shell.GetTitleView(this) is View tv)
            {
                list.Add(tv);
            }
            return list;
        }
    }

    public interface IApplicationController
    {
    }

    public class Application : Element
    {
        static Application current;
        internal static readonly AppNavigation Nav = new AppNavigation();
        Page mainPage;
        IDictionary<string, object> properties;

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get => current;
            set => current = value;
        }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public Page MainPage
        {
            get => mainPage;
            set
            {
                mainPage = value;
                Nav.Reset();
                if (value != null)
                {
                    value.Parent = this;
                    if (value is Shell shell)
                    {
                        shell.SendAppearing();
                    }
                }
                Nav.Update();
            }
        }

        static string PropertiesFile => Path.Combine(ConsoleScreen.DataFolder, "properties.json");

        public IDictionary<string, object> Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new Dictionary<string, object>();
                    if (File.Exists(PropertiesFile))
                    {
                        var doc = JsonDocument.Parse(File.ReadAllText(PropertiesFile));
                        foreach (var p in doc.RootElement.EnumerateObject())
                        {
                            properties[p.Name] = FromJson(p.Value);
                        }
                    }
                }
                return properties;
            }
        }

        static object FromJson(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    // A whole number comes back as int, or as long when it does not fit, whatever
                    // type was saved, where Forms keeps the saved type; arrays and objects come
                    // back as null.
                    return e.TryGetInt32(out int i) ? i : e.TryGetInt64(out long l) ? l : (object)e.GetDouble();
                default:
                    return null;
            }
        }

        public Task SavePropertiesAsync()
        {
            File.WriteAllText(PropertiesFile, JsonSerializer.Serialize(Properties));
            return Task.CompletedTask;
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        public void SendStart() => OnStart();
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();

        internal override IEnumerable<BindableObject> ChildElements() => mainPage == null ? new BindableObject[0] : new[] { mainPage };
    }

    public class BaseShellItem : Element
    {
        public string Route { get; set; }
        public string Title { get; set; }
        public ImageSource Icon { get; set; }
        public ImageSource FlyoutIcon { get => Icon; set => Icon = value; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool FlyoutItemIsVisible { get; set; } = true;
        public Style Style { get; set; }
    }

    public class ShellContent : BaseShellItem
    {
        Page page;

        public DataTemplate ContentTemplate { get; set; }

        public object Content
        {
            get => page;
            set => page = value as Page;
        }

        internal Page GetOrCreatePage()
        {
            if (page == null && ContentTemplate != null)
            {
                page = (Page)ContentTemplate.CreateContent();
                page.Parent = this;
            }
            return page;
        }
    }

    public class ShellSection : BaseShellItem
    {
        public ShellSection()
        {
            Items = new ElementList<ShellContent>(this);
        }

        public IList<ShellContent> Items { get; }
        public ShellContent CurrentItem { get; set; }

        internal ShellContent Current => CurrentItem ?? Items.FirstOrDefault();
    }

    public class Tab : ShellSection
    {
    }

    public class ShellItem : BaseShellItem
    {
        public ShellItem()
        {
            Items = new ElementList<ShellSection>(this);
        }

        public IList<ShellSection> Items { get; }
        public ShellSection CurrentItem { get; set; }

        internal ShellSection Current => CurrentItem ?? Items.FirstOrDefault();
    }

    public class FlyoutItem : ShellItem
    {
    }

    public class TabBar : ShellItem
    {
    }

    public enum FlyoutBehavior
    {
        Disabled,
        Flyout,
        Locked
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location)
        {
            Text = location;
        }

        internal string Text;

        public static implicit operator ShellNavigationState(string location) => new ShellNavigationState(location);
    }

    public class Shell : Page
    {
        public static Shell Current => Application.Current?.MainPage as Shell;

        public Shell()
        {
            Items = new ElementList<ShellItem>(this);
        }

        public IList<ShellItem> Items { get; }
        internal readonly List<Element> Flyout = new List<Element>();
        bool flyoutPresented;

        /// <summary>
        /// Setting CurrentItem alone does not update navigation or send Appearing, unlike Forms,
        /// which switches the shown page; GoToAsync and SelectFlyoutItem call Nav.Update after
        /// setting it.
        /// </summary>
        public ShellItem CurrentItem { get; set; }
        public FlyoutBehavior FlyoutBehavior { get; set; } = FlyoutBehavior.Flyout;
        public Color FlyoutBackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
        public DataTemplate FlyoutHeaderTemplate { get; set; }
        public object FlyoutHeader { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate MenuItemTemplate { get; set; }

        public bool FlyoutIsPresented
        {
            get => flyoutPresented;
            set
            {
                flyoutPresented = value;
                ConsoleScreen.Changed();
            }
        }

        public Page CurrentPage => (CurrentItem ?? Items.FirstOrDefault())?.Current?.Current?.GetOrCreatePage();

        internal void AddFromXaml(object child)
        {
            if (child is MenuItem menu)
            {
                menu.Parent = this;
                Flyout.Add(menu);
                return;
            }
            // Only ShellItems and menu items are accepted: Forms wraps a bare ShellSection,
            // ShellContent or page in an implicit ShellItem, which throws here instead.
            var item = child as ShellItem ?? throw new Xaml.XamlParseException("Shell cannot contain " + child.GetType().Name);
            Items.Add(item);
            Flyout.Add(item);
        }

        public Task GoToAsync(ShellNavigationState state) => GoToAsync(state, true);

        public Task GoToAsync(ShellNavigationState state, bool animate)
        {
            var nav = Application.Nav;
            string route = state.Text ?? "";
            if (route.StartsWith(".."))
            {
                var popped = nav.Modals.Count > 0 ? nav.PopModalAsync(animate) : nav.PopAsync(animate);
                route = route.Substring(2).TrimStart('/');
                if (route.Length == 0)
                {
                    return popped;
                }
            }
            // the app's routes name one shell item or content; no page routes are registered
            var parts = route.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The split drops leading slashes, so "//x" and "x" select the same item, while Forms
            // treats "//" as an absolute route; a query such as "x?id=1" is not split off and
            // fails to match.
            if (parts.Length > 0)
            {
                if (parts.Length > 1 || !Select(parts[0]))
                {
                    throw new ArgumentException("unable to figure out route for: " + route);
                }
                // the route resets the section's pushed pages; the modal stack stays, as in Forms
                nav.Pushed.Clear();
            }
            FlyoutIsPresented = false;
            nav.Update();
            return Task.CompletedTask;
        }

        bool Select(string first)
        {
            foreach (var item in Items)
            {
                if (item.Route == first)
                {
                    CurrentItem = item;
                    return true;
                }
            }
            foreach (var item in Items)
            {
                foreach (var s in item.Items)
                {
                    var c = s.Items.FirstOrDefault(x => x.Route == first);
                    if (c != null || s.Route == first)
                    {
                        CurrentItem = item;
                        item.CurrentItem = s;
                        s.CurrentItem = c ?? s.CurrentItem;
                        return true;
                    }
                }
            }
            return false;
        }

        internal void SelectFlyoutItem(ShellItem item)
        {
            CurrentItem = item;
            Application.Nav.Reset();
            FlyoutIsPresented = false;
            Application.Nav.Update();
        }

        public static View GetTitleView(BindableObject obj) => obj.Attached.TryGetValue("Shell.TitleView", out var v) ? v as View : null;

        public static void SetTitleView(BindableObject obj, View value)
        {
            obj.Attached["Shell.TitleView"] = value;
            (obj as Element)?.Adopt(value);
        }

        public static void SetBackgroundColor(BindableObject obj, Color value) => obj.Attached["Shell.BackgroundColor"] = value;
        public static void SetForegroundColor(BindableObject obj, Color value) => obj.Attached["Shell.ForegroundColor"] = value;
        public static void SetTitleColor(BindableObject obj, Color value) => obj.Attached["Shell.TitleColor"] = value;
        public static void SetDisabledColor(BindableObject obj, Color value) => obj.Attached["Shell.DisabledColor"] = value;
        public static void SetUnselectedColor(BindableObject obj, Color value) => obj.Attached["Shell.UnselectedColor"] = value;
        public static void SetTabBarBackgroundColor(BindableObject obj, Color value) => obj.Attached["Shell.TabBarBackgroundColor"] = value;
        public static void SetTabBarForegroundColor(BindableObject obj, Color value) => obj.Attached["Shell.TabBarForegroundColor"] = value;
        public static void SetTabBarUnselectedColor(BindableObject obj, Color value) => obj.Attached["Shell.TabBarUnselectedColor"] = value;
        public static void SetTabBarTitleColor(BindableObject obj, Color value) => obj.Attached["Shell.TabBarTitleColor"] = value;

        internal override IEnumerable<BindableObject> ChildElements() => Items.Cast<BindableObject>().Concat(Flyout.OfType<MenuItem>());
    }
}
