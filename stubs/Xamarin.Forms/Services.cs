// Stand-in for Xamarin.Forms 5 Core: Device, MessagingCenter, DependencyService, Command and the value types (Color, Thickness...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";

        /// <summary>
        /// Always reports Android in this stub, whichever platform the process runs on.
        /// Xamarin.Forms reports the platform it actually runs on. As a result, OnPlatform elements
        /// in the XAML loader always take their Android branch here.
        /// </summary>
        public static string RuntimePlatform => Android;
        public static bool IsInvokeRequired => !MainLoop.IsMainThread;

        public static void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> func) => InvokeOnMainThreadAsync<Task>(func).Unwrap();

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainLoop.Post(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
                else
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Returns 14 for every NamedSize and element type in this stub. Xamarin.Forms returns a
        /// platform-dependent size that differs from one NamedSize to the next.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => 14;
    }

    public enum NamedSize
    {
        Default,
        Micro,
        Small,
        Medium,
        Large,
        Body,
        Header,
        Title,
        Subtitle,
        Caption
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public string Message;
            public Type Sender;
            public Type Args;
            public Delegate Callback;
            public MethodInfo Method;
            public object Source;
        }

        static readonly List<Subscription> subscriptions = new List<Subscription>();

        // A new app process starts with no subscribers.
        internal static void Reset()
        {
            lock (subscriptions)
            {
                subscriptions.Clear();
            }
        }

        static void Add(object subscriber, string message, Type sender, Type args, Delegate callback, object source)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }
            var s = new Subscription { Subscriber = new WeakReference(subscriber), Message = message, Sender = sender, Args = args, Source = source };
            if (callback.Target == subscriber)
            {
                s.Method = callback.Method;
            }
            else
            {
                s.Callback = callback;
            }
            lock (subscriptions)
            {
                subscriptions.Add(s);
            }
        }

        static void Deliver(object sender, string message, Type senderType, Type argsType, object[] args)
        {
            List<Subscription> list;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                list = subscriptions.Where(s => s.Message == message && s.Sender == senderType && s.Args == argsType).ToList();
            }
            foreach (var s in list)
            {
                var target = s.Subscriber.Target;
                if (target == null || (s.Source != null && !ReferenceEquals(s.Source, sender)))
                {
                    continue;
                }
                lock (subscriptions)
                {
                    if (!subscriptions.Contains(s))
                    {
                        continue;
                    }
                }
                if (s.Callback != null)
                {
                    s.Callback.DynamicInvoke(args);
                }
                else
                {
                    s.Method.Invoke(target, args);
                }
            }
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), null, new object[] { sender });
        }

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Deliver(sender, message, typeof(TSender), typeof(TArgs), new object[] { sender, args });
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), null, callback, source);
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Add(subscriber, message, typeof(TSender), typeof(TArgs), callback, source);
        }

        static void Remove(object subscriber, string message, Type sender, Type args)
        {
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => s.Message == message && s.Sender == sender && s.Args == args && ReferenceEquals(s.Subscriber.Target, subscriber));
            }
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), typeof(TArgs));
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance
    }

    public static class DependencyService
    {
        static readonly List<Type> types = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        static void Scan()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (scanned.Add(a) && !a.IsDynamic)
                {
                    foreach (var d in a.GetCustomAttributes<DependencyAttribute>())
                    {
                        types.Add(d.Implementor);
                    }
                }
            }
        }

        public static T Get<T>(DependencyFetchTarget target = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (types)
            {
                if (instances.TryGetValue(typeof(T), out var existing) && target == DependencyFetchTarget.GlobalInstance)
                {
                    return (T)existing;
                }
                Scan();
                var type = types.LastOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null)
                {
                    return null;
                }
                var obj = (T)Activator.CreateInstance(type, true);
                if (target == DependencyFetchTarget.GlobalInstance)
                {
                    instances[typeof(T)] = obj;
                }
                return obj;
            }
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (types)
            {
                types.Add(typeof(TImpl));
                instances.Remove(typeof(T));
            }
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> execute;

        public Command(Action execute) : this(o => execute())
        {
        }

        public Command(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are dropped and the event is never raised in this stub. In Xamarin.Forms,
        /// calling ChangeCanExecute on a Command raises this event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Always true in this stub, which has no canExecute delegate. A Xamarin.Forms Command can
        /// be given one and evaluates it here.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }

    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => execute((T)o))
        {
        }
    }

    public struct Color
    {
        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r);
            G = Clamp(g);
            B = Clamp(b);
            A = Clamp(a);
            IsDefault = false;
        }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        internal bool IsDefault { get; private set; }

        /// <summary>
        /// The components are all 0 here, with IsDefault set. In Xamarin.Forms, Color.Default has
        /// R, G, B and A equal to -1.
        /// </summary>
        public static Color Default => new Color { IsDefault = true };
        public static Color Transparent => new Color(1, 1, 1, 0);
        public static Color Black => FromHex("#000000");
        public static Color Red => FromHex("#FF0000");
        public static Color Green => FromHex("#008000");
        public static Color Yellow => FromHex("#FFFF00");

        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

        public static Color FromHex(string hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }
            uint v = uint.Parse(hex, NumberStyles.HexNumber);
            if (hex.Length == 6)
            {
                v |= 0xFF000000;
            }
            else if (hex.Length != 8)
            {
                // Lengths other than 3, 4, 6 or 8 digits throw here. Xamarin.Forms FromHex returns
                // Color.Default for them instead.
                throw new FormatException("Invalid color " + hex);
            }
            return FromRgba((int)((v >> 16) & 255), (int)((v >> 8) & 255), (int)(v & 255), (int)(v >> 24));
        }

        internal static Color Parse(string text)
        {
            text = text.Trim();
            if (text.StartsWith("#"))
            {
                return FromHex(text);
            }
            if (text == "Default")
            {
                return Default;
            }
            if (text == "Transparent")
            {
                return Transparent;
            }
            var known = System.Drawing.Color.FromName(text);
            if (!known.IsKnownColor)
            {
                throw new FormatException("Cannot convert \"" + text + "\" into Xamarin.Forms.Color");
            }
            return FromRgba(known.R, known.G, known.B, known.A);
        }

        int Byte(double v) => (int)Math.Round(v * 255);

        public string ToHex() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", Byte(A), Byte(R), Byte(G), Byte(B));

        public override string ToString() => IsDefault ? "Default" : ToHex();

        public static bool operator ==(Color a, Color b) => a.Equals(b);

        public static bool operator !=(Color a, Color b) => !a.Equals(b);

        public override bool Equals(object obj) => obj is Color c && c.R == R && c.G == G && c.B == B && c.A == A && c.IsDefault == IsDefault;

        public override int GetHashCode() => ToHex().GetHashCode();
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static implicit operator Thickness(double uniform) => new Thickness(uniform);

        internal static Thickness Parse(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            switch (v.Length)
            {
                case 1:
                    return new Thickness(v[0]);
                case 2:
                    return new Thickness(v[0], v[1]);
                case 4:
                    return new Thickness(v[0], v[1], v[2], v[3]);
                default:
                    throw new FormatException("Cannot convert \"" + text + "\" into Xamarin.Forms.Thickness");
            }
        }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniform)
        {
            TopLeft = TopRight = BottomLeft = BottomRight = uniform;
        }

        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }

        public static implicit operator CornerRadius(double uniform) => new CornerRadius(uniform);
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto
    }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public static implicit operator GridLength(double value) => new GridLength(value);

        internal static GridLength Parse(string text)
        {
            text = text.Trim();
            if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                return Auto;
            }
            if (text.EndsWith("*"))
            {
                var n = text.TrimEnd('*');
                return new GridLength(n.Length == 0 ? 1 : double.Parse(n, CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
        }
    }

    public class Keyboard
    {
        readonly string name;

        Keyboard(string name)
        {
            this.name = name;
        }

        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Chat { get; } = new Keyboard("Chat");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Url { get; } = new Keyboard("Url");

        public override string ToString() => name;
    }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        /// <summary>
        /// The stream delegate runs synchronously, wrapped in Task.FromResult, in this stub.
        /// Xamarin.Forms runs it through Task.Run on the thread pool.
        /// </summary>
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = t => Task.FromResult(stream()) };

        public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };

        /// <summary>
        /// Only absolute URIs whose scheme starts with http become a UriImageSource here.
        /// Xamarin.Forms sends any absolute URI except a file URI to FromUri, so an ftp address
        /// becomes a FileImageSource in this stub but a UriImageSource in Xamarin.Forms.
        /// </summary>
        public static implicit operator ImageSource(string source) => source == null ? null : Uri.TryCreate(source, UriKind.Absolute, out var u) && u.Scheme.StartsWith("http") ? FromUri(u) : FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public override string ToString() => File;
    }

    public class StreamImageSource : ImageSource
    {
        public Func<CancellationToken, Task<Stream>> Stream { get; set; }
        internal string Decoded;
    }

    public sealed class UriImageSource : ImageSource
    {
        public Uri Uri { get; set; }

        public override string ToString() => Uri?.ToString();
    }

}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message)
        {
        }

        public XamlParseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android
    {
    }

    public sealed class iOS
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Cell
    {
        /// <summary>
        /// The body is empty, so the color is ignored in this stub. Xamarin.Forms stores it as an
        /// attached property on the element, which the iOS cell renderer reads.
        /// </summary>
        public static void SetDefaultBackgroundColor(BindableObject element, Color value)
        {
        }
    }
}
