// Stand-in for Xamarin.Forms 5 Core: the element tree (BindableObject, Element, views, layouts, cells) with bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class BindableProperty
    {
        public string PropertyName { get; }
        public Type DeclaringType { get; }

        internal BindableProperty(string name, Type declaringType)
        {
            PropertyName = name;
            DeclaringType = declaringType;
        }

        /// <summary>
        /// Only the name and declaring type are kept. The return type and default value are
        /// ignored, whereas Forms stores both on the property.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null)
        {
            return new BindableProperty(propertyName, declaringType);
        }
    }

    public interface IDispatcher
    {
        void BeginInvokeOnMainThread(Action action);
        bool IsInvokeRequired { get; }
    }

    internal sealed class LoopDispatcher : IDispatcher
    {
        public static readonly LoopDispatcher Instance = new LoopDispatcher();

        public void BeginInvokeOnMainThread(Action action)
        {
            Device.BeginInvokeOnMainThread(action);
        }

        public bool IsInvokeRequired => !MainLoop.IsMainThread;
    }

    /// <summary>
    /// Properties here are plain CLR properties found by reflection rather than values stored per
    /// BindableProperty. Most setters raise no PropertyChanged, unlike Forms, where every change of
    /// a bindable property raises it.
    /// </summary>
    public class BindableObject : INotifyPropertyChanged
    {
        object bindingContext;
        bool hasOwnContext;
        List<KeyValuePair<PropertyInfo, BindingExpression>> bindings;
        internal Dictionary<string, object> Attached = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public IDispatcher Dispatcher => LoopDispatcher.Instance;

        internal virtual BindableObject InheritFrom => null;

        public object BindingContext
        {
            get => hasOwnContext ? bindingContext : InheritFrom?.BindingContext;
            set
            {
                ReplaceBinding(nameof(BindingContext));
                if (hasOwnContext && ReferenceEquals(bindingContext, value))
                {
                    // as in Forms, the same context again changes nothing
                    return;
                }
                bindingContext = value;
                hasOwnContext = true;
                ContextChanged();
            }
        }

        internal bool applyingContextBinding;

        // as in Forms, a value set directly replaces a binding of the property
        internal void ReplaceBinding(string propertyName)
        {
            if (!applyingContextBinding)
            {
                bindings?.RemoveAll(b => b.Key.Name == propertyName);
            }
        }

        internal void ContextChanged()
        {
            if (bindings != null)
            {
                foreach (var b in bindings.ToList())
                {
                    if (b.Key.Name != nameof(BindingContext))
                    {
                        b.Value.Apply();
                    }
                }
            }
            OnBindingContextChanged();
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
            foreach (var child in ChildElements())
            {
                if (!child.hasOwnContext || child.HasContextBinding)
                {
                    child.ParentContextChanged();
                }
            }
        }

        bool HasContextBinding => bindings != null && bindings.Any(b => b.Key.Name == nameof(BindingContext));

        internal void ParentContextChanged()
        {
            if (HasContextBinding)
            {
                bindings.First(b => b.Key.Name == nameof(BindingContext)).Value.Apply();
                return;
            }
            ContextChanged();
        }

        internal virtual IEnumerable<BindableObject> ChildElements() => Enumerable.Empty<BindableObject>();

        protected virtual void OnBindingContextChanged()
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetBinding(BindableProperty property, string path)
        {
            SetBinding(property.PropertyName, new Binding(path));
        }

        internal void SetBinding(string propertyName, Binding binding)
        {
            // A public CLR property with the same name must exist on the runtime type, else
            // InvalidOperationException is thrown; Forms binds to the BindableProperty itself and
            // needs no such CLR property.
            var prop = GetType().GetProperty(propertyName);
            if (prop == null)
            {
                throw new InvalidOperationException("No property " + propertyName + " on " + GetType().Name);
            }
            bindings = bindings ?? new List<KeyValuePair<PropertyInfo, BindingExpression>>();
            var expr = new BindingExpression(this, prop, binding);
            bindings.Add(new KeyValuePair<PropertyInfo, BindingExpression>(prop, expr));
            expr.Apply();
        }
    }

    /// <summary>
    /// Only Path is supported, with no Mode, Converter, Source or StringFormat. So every binding
    /// runs one way, from context to target, whereas Forms makes some properties, such as
    /// Entry.Text, two-way by default.
    /// </summary>
    public sealed class Binding
    {
        public string Path { get; set; }

        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = path;
        }
    }

    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly PropertyInfo property;
        readonly Binding binding;
        readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();

        public BindingExpression(BindableObject target, PropertyInfo property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        void Changed(object sender, PropertyChangedEventArgs e)
        {
            Apply();
        }

        public void Apply()
        {
            foreach (var w in watched)
            {
                w.PropertyChanged -= Changed;
            }
            watched.Clear();
            object source = property.Name == nameof(BindableObject.BindingContext) ? (target as Element)?.Parent?.BindingContext : target.BindingContext;
            string path = (binding.Path ?? ".").Trim();
            object value = source;
            if (path != "." && path != "")
            {
                foreach (var part in path.Split('.'))
                {
                    if (value == null)
                    {
                        break;
                    }
                    if (value is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged += Changed;
                        watched.Add(npc);
                    }
                    var p = value.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                    value = p?.GetValue(value);
                }
            }
            if (source == null && value == null && property.PropertyType.IsValueType)
            {
                return;
            }
            target.applyingContextBinding = true;
            try
            {
                property.SetValue(target, TypeConversion.Convert(value, property.PropertyType));
            }
            finally
            {
                target.applyingContextBinding = false;
            }
        }
    }

    public class Element : BindableObject
    {
        Element parent;
        internal Dictionary<string, object> NameScope;

        public string StyleId { get; set; }
        public string AutomationId { get; set; }
        public string ClassId { get; set; }
        public Guid Id { get; } = Guid.NewGuid();

        public Element Parent
        {
            get => parent;
            set
            {
                parent = value;
                ParentContextChanged();
            }
        }

        internal override BindableObject InheritFrom => parent;

        internal string XName;

        public object FindByName(string name)
        {
            for (Element e = this; e != null; e = e.Parent)
            {
                if (e.NameScope != null)
                {
                    return e.NameScope.TryGetValue(name, out var v) ? v : null;
                }
            }
            return null;
        }

        internal void Adopt(BindableObject child)
        {
            if (child is Element e)
            {
                e.Parent = this;
            }
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            return (T)element.FindByName(name);
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
        public IList<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

        public void Add(Style style)
        {
            this[style.TargetType?.FullName ?? Guid.NewGuid().ToString()] = style;
        }

        internal bool TryFind(string key, out object value)
        {
            if (TryGetValue(key, out value))
            {
                return true;
            }
            foreach (var m in MergedDictionaries)
            {
                if (m.TryFind(key, out value))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public class Style
    {
        /// <summary>
        /// A null target type is accepted here, unlike Forms, where this constructor throws
        /// ArgumentNullException.
        /// </summary>
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; }
        public Style BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        /// <summary>
        /// Setters are copied onto the target once, when Style is assigned, and overwrite values
        /// already set locally. Forms gives local values precedence over style setters and also
        /// applies implicit styles from Resources, which this stub never does.
        /// </summary>
        internal void ApplyTo(BindableObject target)
        {
            BasedOn?.ApplyTo(target);
            foreach (var s in Setters)
            {
                if (s.Property == null)
                {
                    continue;
                }
                var p = target.GetType().GetProperty(s.Property.PropertyName);
                if (p != null && p.CanWrite && (s.Property.DeclaringType == null || s.Property.DeclaringType.IsInstanceOfType(target)))
                {
                    p.SetValue(target, TypeConversion.Convert(s.Value, p.PropertyType));
                }
            }
        }
    }

    public abstract class GestureRecognizer : Element
    {
    }

    public sealed class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        /// NumberOfTapsRequired is stored but never read, so SendTapped fires on every single call;
        /// in Forms the recognizer waits for that many taps.
        /// </summary>
        public int NumberOfTapsRequired { get; set; } = 1;
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public event EventHandler Tapped;

        internal void SendTapped(Element sender)
        {
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public class VisualElement : Element
    {
        Style style;
        bool isVisible = true;

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                ReplaceBinding(nameof(IsVisible));
                isVisible = value;
            }
        }
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double Opacity { get; set; } = 1;
        public double HeightRequest { get; set; } = -1;
        public double WidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; }
        public double MinimumWidthRequest { get; set; }
        public bool InputTransparent { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        /// <summary>
        /// Width and Height stay at -1 here for good, whereas in Forms they are -1 only until the
        /// element has been laid out.
        /// </summary>
        public double Width => -1;
        public double Height => -1;

        public Style Style
        {
            get => style;
            set
            {
                style = value;
                value?.ApplyTo(this);
            }
        }

        /// <summary>
        /// No focus moves and no Focused event is raised; true is returned every time, whereas
        /// Forms returns whether the focus request succeeded.
        /// </summary>
        public bool Focus()
        {
            return true;
        }
    }

    public class View : VisualElement
    {
        public View()
        {
            GestureRecognizers = new ElementList<GestureRecognizer>(this);
        }

        public IList<GestureRecognizer> GestureRecognizers { get; }
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        public Thickness Margin { get; set; }

        // Console rendering hook: a view that returns text here is shown as that text.
        public virtual string DescribeForConsole()
        {
            return null;
        }

        internal virtual IEnumerable<View> Kids() => Enumerable.Empty<View>();

        internal override IEnumerable<BindableObject> ChildElements() => Kids().Cast<BindableObject>().Concat(GestureRecognizers);
    }

    public class Layout : View
    {
        public Thickness Padding { get; set; }
        public bool IsClippedToBounds { get; set; }
    }

    public class Layout<T> : Layout where T : View
    {
        public ElementList<T> Children { get; }

        public Layout()
        {
            Children = new ElementList<T>(this);
        }

        internal override IEnumerable<View> Kids() => Children;
    }

    /// <summary>
    /// Only insertion and replacement set Parent: a removed, replaced or cleared child keeps its
    /// old Parent, while Forms sets the Parent of a removed child to null.
    /// </summary>
    public sealed class ElementList<T> : System.Collections.ObjectModel.Collection<T> where T : BindableObject
    {
        readonly Element owner;

        public ElementList(Element owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            owner.Adopt(item);
        }
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class Grid : Layout<View>
    {
        public List<RowDefinition> RowDefinitions { get; set; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; set; } = new List<ColumnDefinition>();
        public double RowSpacing { get; set; }
        public double ColumnSpacing { get; set; }

        public static void SetRow(BindableObject b, int value) => b.Attached["Grid.Row"] = value;
        public static void SetColumn(BindableObject b, int value) => b.Attached["Grid.Column"] = value;
        public static void SetRowSpan(BindableObject b, int value) => b.Attached["Grid.RowSpan"] = value;
        public static void SetColumnSpan(BindableObject b, int value) => b.Attached["Grid.ColumnSpan"] = value;
    }

    public class ContentView : Layout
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

        internal override IEnumerable<View> Kids() => content == null ? Enumerable.Empty<View>() : new[] { content };
    }

    public class Frame : ContentView
    {
        public Color BorderColor { get; set; }
        public float CornerRadius { get; set; }
        public bool HasShadow { get; set; }
    }

    public enum ScrollBarVisibility
    {
        Default,
        Always,
        Never
    }

    public enum ScrollOrientation
    {
        Vertical,
        Horizontal,
        Both,
        Neither
    }

    public class ScrollView : ContentView
    {
        public ScrollOrientation Orientation { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public enum FontAttributes
    {
        None = 0,
        Bold = 1,
        Italic = 2
    }

    [Flags]
    public enum TextDecorations
    {
        None = 0,
        Underline = 1,
        Strikethrough = 2
    }

    public enum TextAlignment
    {
        Start,
        Center,
        End
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation
    }

    public enum ClearButtonVisibility
    {
        Never,
        WhileEditing
    }

    public class Span : Element
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color ForegroundColor { get; set; }
        public Color BackgroundColor { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public TextDecorations TextDecorations { get; set; }
        /// <summary>
        /// Assigning Style to a Span only stores it and applies no setters, unlike the
        /// VisualElement setter above and unlike Forms, which styles spans.
        /// </summary>
        public Style Style { get; set; }
        public Span()
        {
            GestureRecognizers = new ElementList<GestureRecognizer>(this);
        }

        public IList<GestureRecognizer> GestureRecognizers { get; }

        internal override IEnumerable<BindableObject> ChildElements() => GestureRecognizers;
    }

    public class FormattedString : Element
    {
        public ElementList<Span> Spans { get; }

        public FormattedString()
        {
            Spans = new ElementList<Span>(this);
        }

        public override string ToString() => string.Concat(Spans.Select(s => s.Text));

        public static implicit operator FormattedString(string text)
        {
            var f = new FormattedString();
            f.Spans.Add(new Span { Text = text });
            return f;
        }

        internal override IEnumerable<BindableObject> ChildElements() => Spans;
    }

    public class Label : View
    {
        FormattedString formatted;

        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public string FontFamily { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public LineBreakMode LineBreakMode { get; set; }
        public TextDecorations TextDecorations { get; set; }
        public Thickness Padding { get; set; }
        public int MaxLines { get; set; } = -1;

        public FormattedString FormattedText
        {
            get => formatted;
            set
            {
                formatted = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<BindableObject> ChildElements() => base.ChildElements().Concat(formatted == null ? new BindableObject[0] : new[] { formatted });
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color BorderColor { get; set; }
        public double BorderWidth { get; set; }
        public int CornerRadius { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Thickness Padding { get; set; }
        public ImageSource ImageSource { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public event EventHandler Clicked;
        public event EventHandler Pressed;
        public event EventHandler Released;

        public void SendClicked()
        {
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum Aspect
    {
        AspectFit,
        AspectFill,
        Fill
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
        public bool IsOpaque { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class InputView : View
    {
        string text;

        public string Text
        {
            get => text;
            set
            {
                if (text == value)
                {
                    return;
                }
                var old = text;
                text = value;
                OnPropertyChanged();
                TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }

        public string Placeholder { get; set; }
        public Color PlaceholderColor { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public int MaxLength { get; set; } = int.MaxValue;
        public bool IsSpellCheckEnabled { get; set; }
        public bool IsTextPredictionEnabled { get; set; }
        public bool IsReadOnly { get; set; }
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        internal void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class Entry : InputView
    {
        public bool IsPassword { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public ClearButtonVisibility ClearButtonVisibility { get; set; }
        public ReturnType ReturnType { get; set; }
    }

    public enum ReturnType
    {
        Default,
        Done,
        Go,
        Next,
        Search,
        Send
    }

    public class Editor : InputView
    {
        public bool AutoSize { get; set; }
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class CheckBox : View
    {
        bool isChecked;

        public Color Color { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; }
    }

    public class DataTemplate : ElementTemplate
    {
        internal Type Type;
        internal Func<object> Factory;

        public DataTemplate()
        {
        }

        public DataTemplate(Type type)
        {
            Type = type;
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            Factory = loadTemplate;
        }

        public object CreateContent()
        {
            if (Factory != null)
            {
                return Factory();
            }
            return Activator.CreateInstance(Type);
        }
    }

    public class ElementTemplate
    {
    }

    public abstract class Cell : Element
    {
    }

    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get => view;
            set
            {
                view = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<BindableObject> ChildElements() => view == null ? new BindableObject[0] : new[] { view };
    }

    // Base of ListView and CollectionView: items made from ItemTemplate, shown on the console.
    public abstract class ItemsViewBase : View
    {
        IEnumerable itemsSource;
        internal readonly Dictionary<object, View> Realized = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            // CollectionChanged is never subscribed to. Items reads the source afresh on each use,
            // whereas Forms listens to an INotifyCollectionChanged source. A new source discards
            // every realized item view.
            set
            {
                itemsSource = value;
                Realized.Clear();
            }
        }

        public DataTemplate ItemTemplate { get; set; }

        internal List<object> Items() => itemsSource == null ? new List<object>() : itemsSource.Cast<object>().ToList();

        internal View ViewFor(object item)
        {
            if (item == null)
            {
                return null;
            }
            if (Realized.TryGetValue(item, out var v))
            {
                return v;
            }
            object content = ItemTemplate?.CreateContent();
            if (content is ViewCell cell)
            {
                v = cell.View;
            }
            else if (content is View view)
            {
                v = view;
            }
            else
            {
                v = new Label { Text = item.ToString() };
            }
            v.Parent = this;
            v.BindingContext = item;
            Realized[item] = v;
            return v;
        }

        internal override IEnumerable<View> Kids() => Realized.Values;

        internal abstract void SelectItem(int index);
    }

    public enum ListViewSelectionMode
    {
        None,
        Single
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex)
        {
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class ListView : ItemsViewBase
    {
        object selected;
        internal readonly HashSet<object> Appeared = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public bool HasUnevenRows { get; set; }
        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing;

        public object SelectedItem
        {
            get => selected;
            set
            {
                if (!Equals(selected, value))
                {
                    selected = value;
                    ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value, value == null ? -1 : Items().IndexOf(value)));
                }
            }
        }

        internal void SendAppearing(object item, int index)
        {
            if (Appeared.Add(item))
            {
                ItemAppearing?.Invoke(this, new ItemVisibilityEventArgs(item, index));
            }
        }

        internal override void SelectItem(int index)
        {
            var item = Items()[index];
            if (SelectionMode != ListViewSelectionMode.None)
            {
                SelectedItem = item;
            }
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, index));
        }
    }

    public enum SelectionMode
    {
        None,
        Single,
        Multiple
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection;
            CurrentSelection = currentSelection;
        }

        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public class CollectionView : ItemsViewBase
    {
        object selected;

        public SelectionMode SelectionMode { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object SelectedItem
        {
            get => selected;
            set
            {
                if (Equals(selected, value))
                {
                    return;
                }
                var old = selected;
                selected = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
            }
        }

        internal override void SelectItem(int index)
        {
            // Multiple behaves like Single here: SelectedItem is replaced and there is no
            // SelectedItems list, whereas Forms in Multiple mode adds and removes items in
            // SelectedItems.
            if (SelectionMode != SelectionMode.None)
            {
                SelectedItem = Items()[index];
            }
        }
    }

    public abstract class WebViewSource
    {
        public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };

        public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url?.AbsoluteUri };
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
        public string BaseUrl { get; set; }
    }

    public enum WebNavigationResult
    {
        Success = 1,
        Cancel = 2,
        Timeout = 3,
        Failure = 4
    }

    public enum WebNavigationEvent
    {
        Back = 1,
        Forward = 2,
        NewPage = 3,
        Refresh = 4
    }

    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
        {
            NavigationEvent = navigationEvent;
            Source = source;
            Url = url;
        }

        public WebNavigationEvent NavigationEvent { get; }
        public WebViewSource Source { get; }
        public string Url { get; }
    }

    public class WebNavigatedEventArgs : WebNavigationEventArgs
    {
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result) : base(navigationEvent, source, url)
        {
            Result = result;
        }

        public WebNavigationResult Result { get; }
    }

    public class WebView : View
    {
        WebViewSource source;
        internal readonly List<WebViewSource> History = new List<WebViewSource>();
        internal string ShownUrl;
        internal string Status;
        internal string PageText;
        internal int LoadCount;

        public CookieContainer Cookies { get; set; }

        public WebViewSource Source
        {
            get => source;
            set
            {
                source = value;
                if (value != null)
                {
                    // as Android's WebView: a load replaced before it finished never enters the history
                    if (History.Count > 0 && Status == "loading")
                    {
                        History.RemoveAt(History.Count - 1);
                    }
                    History.Add(value);
                    WebLoader.Load(this, value, WebNavigationEvent.NewPage);
                }
            }
        }

        public bool CanGoBack => History.Count > 1;
        public event EventHandler<WebNavigatedEventArgs> Navigated;

        internal void SendNavigated(WebNavigatedEventArgs e) => Navigated?.Invoke(this, e);

        public void GoBack()
        {
            if (CanGoBack)
            {
                History.RemoveAt(History.Count - 1);
                source = History[History.Count - 1];
                WebLoader.Load(this, source, WebNavigationEvent.Back);
            }
        }
    }

    public class MenuItem : Element
    {
        public string Text { get; set; }
        public ImageSource IconImageSource { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public bool IsDestructive { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Clicked;

        public void SendClicked()
        {
            Command?.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
