// Stand-in for Xamarin.Forms.Xaml: loads the embedded XAML of a page at run time by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        // the parsed XAML by x:Class; the loader only reads it
        static readonly Dictionary<string, XElement> sources = new Dictionary<string, XElement>();

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            // Finds the XAML by scanning every embedded .xaml resource for a matching x:Class.
            // Xamarin.Forms locates a page's XAML through XamlResourceId metadata instead.
            new XamlLoader(view, callingType.Assembly).LoadRoot(FindXaml(callingType));
            return view;
        }

        static XElement FindXaml(Type type)
        {
            lock (sources)
            {
                if (!sources.ContainsKey(type.FullName))
                {
                    var asm = type.Assembly;
                    foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
                    {
                        using (var reader = new StreamReader(asm.GetManifestResourceStream(name)))
                        {
                            var root = XDocument.Parse(reader.ReadToEnd(), LoadOptions.SetLineInfo).Root;
                            var cls = root.Attribute(XamlLoader.X + "Class")?.Value;
                            if (cls != null)
                            {
                                sources[cls] = root;
                            }
                        }
                    }
                }
                if (!sources.TryGetValue(type.FullName, out var xaml))
                {
                    throw new XamlParseException("No embedded XAML found for " + type.FullName);
                }
                return xaml;
            }
        }
    }

    internal sealed class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        readonly object root;
        readonly Assembly local;
        Dictionary<string, object> names = new Dictionary<string, object>();
        Type styleTarget;

        public XamlLoader(object root, Assembly local)
        {
            this.root = root;
            this.local = local;
        }

        public void LoadRoot(XElement el)
        {
            Fill(root, el, new List<object>());
            if (root is Element e)
            {
                e.NameScope = names;
            }
        }

        Type ResolveType(XNamespace ns, string name, XElement context)
        {
            string uri = ns.NamespaceName;
            Type t = null;
            if (uri == FormsNs || uri == "")
            {
                t = typeof(Element).Assembly.GetType("Xamarin.Forms." + name);
            }
            else if (uri == X.NamespaceName)
            {
                // Only these six x: types resolve in this stub. Xamarin.Forms also knows others,
                // such as x:Char, x:Int64, x:TimeSpan and x:Uri, which throw here as unknown
                // types.
                var map = new Dictionary<string, Type> { ["Boolean"] = typeof(bool), ["String"] = typeof(string), ["Int32"] = typeof(int), ["Double"] = typeof(double), ["Object"] = typeof(object), ["Single"] = typeof(float) };
                map.TryGetValue(name, out t);
            }
            else if (uri.StartsWith("clr-namespace:") || uri.StartsWith("using:"))
            {
                var parts = uri.Substring(uri.IndexOf(':') + 1).Split(';');
                string full = parts[0] + "." + name;
                string asmName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?.Substring(9);
                Assembly asm = local;
                if (asmName != null && asmName.StartsWith("Xamarin.Forms."))
                {
                    asm = typeof(Element).Assembly;
                }
                else if (asmName != null)
                {
                    try
                    {
                        asm = Assembly.Load(asmName);
                    }
                    catch (Exception)
                    {
                        asm = null;
                    }
                }
                t = asm?.GetType(full) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(x => x != null);
            }
            if (t == null)
            {
                throw new XamlParseException("Type " + name + " not found in xmlns " + uri + Where(context));
            }
            return t;
        }

        static string Where(XElement el)
        {
            var li = (System.Xml.IXmlLineInfo)el;
            return li.HasLineInfo() ? " (line " + li.LineNumber + ")" : "";
        }

        Type ResolvePrefixed(string qualified, XElement context)
        {
            int colon = qualified.IndexOf(':');
            XNamespace ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            if (ns == null)
            {
                throw new XamlParseException("Undeclared prefix in " + qualified + Where(context));
            }
            return ResolveType(ns, qualified.Substring(colon + 1), context);
        }

        object Create(XElement el, List<object> scopes)
        {
            string name = el.Name.LocalName;
            if (el.Name.NamespaceName == FormsNs && name == "OnPlatform")
            {
                var type = ResolvePrefixed(el.Attribute(X + "TypeArguments").Value, el);
                foreach (var on in el.Elements().Where(e => e.Name.LocalName == "On"))
                {
                    var platforms = on.Attribute("Platform")?.Value.Split(',').Select(p => p.Trim());
                    if (platforms != null && platforms.Contains(Device.RuntimePlatform))
                    {
                        var v = on.Attribute("Value");
                        return v != null ? Value(v.Value, type, on, scopes) : TypeConversion.Convert(Create(on.Elements().First(), scopes), type);
                    }
                }
                // When no On element lists Android, the type's default value is returned. Any
                // Default given on the OnPlatform element is ignored in this stub, unlike
                // Xamarin.Forms, which uses it.
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (el.Name.NamespaceName == FormsNs && name == "DataTemplate")
            {
                var child = el.Elements().FirstOrDefault();
                var snapshot = scopes.ToList();
                return new DataTemplate(() =>
                {
                    var saved = names;
                    names = new Dictionary<string, object>();
                    try
                    {
                        return Create(child, snapshot);
                    }
                    finally
                    {
                        names = saved;
                    }
                });
            }
            var t = ResolveType(el.Name.Namespace, name, el);
            if (el.Name.NamespaceName == X.NamespaceName || t == typeof(Color) || t == typeof(Thickness) || t == typeof(GridLength))
            {
                return TypeConversion.Convert(el.Value.Trim(), t);
            }
            object obj;
            if (t == typeof(Style))
            {
                obj = new Style(ResolvePrefixed(el.Attribute("TargetType").Value, el));
            }
            else
            {
                try
                {
                    obj = Activator.CreateInstance(t);
                }
                catch (MissingMethodException)
                {
                    throw new XamlParseException("Cannot create " + t.FullName + Where(el));
                }
            }
            Fill(obj, el, scopes);
            return obj;
        }

        void Fill(object obj, XElement el, List<object> outer)
        {
            var scopes = outer.ToList();
            scopes.Add(obj);
            var savedStyle = styleTarget;
            if (obj is Style style)
            {
                styleTarget = style.TargetType;
            }
            var ignorable = (el.Attributes().FirstOrDefault(a => a.Name.LocalName == "Ignorable")?.Value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => el.GetNamespaceOfPrefix(p)?.NamespaceName).ToList();
            var propertyElements = el.Elements().Where(e => e.Name.LocalName.Contains('.')).ToList();
            foreach (var pe in propertyElements.Where(e => e.Name.LocalName.EndsWith(".Resources")))
            {
                SetPropertyElement(obj, pe, scopes);
            }
            foreach (var a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name.LocalName == "Ignorable" || ignorable.Contains(a.Name.NamespaceName) || a.Name.NamespaceName == "http://xamarin.com/schemas/2014/forms/design")
                {
                    continue;
                }
                if (a.Name.Namespace == X)
                {
                    if (a.Name.LocalName == "Name")
                    {
                        names[a.Value] = obj;
                        if (obj is Element e)
                        {
                            e.XName = a.Value;
                        }
                    }
                    continue;
                }
                if (obj is Style && a.Name.LocalName == "TargetType")
                {
                    continue;
                }
                SetAttribute(obj, a, el, scopes);
            }
            foreach (var child in el.Elements())
            {
                if (ignorable.Contains(child.Name.NamespaceName))
                {
                    continue;
                }
                if (child.Name.LocalName.Contains('.'))
                {
                    if (!child.Name.LocalName.EndsWith(".Resources"))
                    {
                        SetPropertyElement(obj, child, scopes);
                    }
                    continue;
                }
                AddChild(obj, Create(child, scopes), child);
            }
            styleTarget = savedStyle;
        }

        void SetAttribute(object obj, XAttribute a, XElement el, List<object> scopes)
        {
            string name = a.Name.LocalName;
            var type = obj.GetType();
            if (obj is Setter setter && name == "Property")
            {
                int dot = a.Value.LastIndexOf('.');
                var owner = dot < 0 ? styleTarget : ResolvePrefixed(a.Value.Substring(0, dot), el);
                setter.Property = new BindableProperty(a.Value.Substring(dot + 1), owner);
                return;
            }
            if (name.Contains('.'))
            {
                int dot = name.LastIndexOf('.');
                XNamespace ns = a.Name.Namespace == XNamespace.None ? el.GetDefaultNamespace() : a.Name.Namespace;
                var owner = ResolveType(ns, name.Substring(0, dot), el);
                name = name.Substring(dot + 1);
                if (!owner.IsAssignableFrom(type) || (type.GetProperty(name) == null && type.GetEvent(name) == null))
                {
                    SetAttached(obj, owner, name, a.Value, el, scopes);
                    return;
                }
            }
            var ev = type.GetEvent(name);
            if (ev != null)
            {
                var m = FindMethod(root.GetType(), a.Value);
                Delegate d = m == null ? null : Delegate.CreateDelegate(ev.EventHandlerType, m.IsStatic ? null : root, m, false);
                if (d == null)
                {
                    throw new XamlParseException("No method " + a.Value + " with correct signature found on type " + root.GetType().FullName + Where(el));
                }
                ev.AddEventHandler(obj, d);
                return;
            }
            var p = type.GetProperty(name);
            if (p == null)
            {
                throw new XamlParseException("Cannot assign property \"" + name + "\": Property does not exist on " + type.Name + Where(el));
            }
            object value = Value(a.Value, null, el, scopes);
            if (value is Binding binding)
            {
                ((BindableObject)obj).SetBinding(name, binding);
                return;
            }
            SetProperty(obj, p, value, el);
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        void SetAttached(object obj, Type owner, string name, object raw, XElement el, List<object> scopes)
        {
            var m = owner.GetMethod("Set" + name, BindingFlags.Public | BindingFlags.Static);
            if (m == null || m.GetParameters().Length != 2)
            {
                return;
            }
            var value = raw is string s ? Value(s, m.GetParameters()[1].ParameterType, el, scopes) : raw;
            m.Invoke(null, new[] { obj, TypeConversion.Convert(value, m.GetParameters()[1].ParameterType) });
        }

        static void SetProperty(object obj, PropertyInfo p, object value, XElement el)
        {
            if (!p.CanWrite)
            {
                throw new XamlParseException("Property " + p.Name + " is read-only" + Where(el));
            }
            try
            {
                p.SetValue(obj, TypeConversion.Convert(value, p.PropertyType));
            }
            catch (Exception ex) when (!(ex is XamlParseException))
            {
                throw new XamlParseException("Cannot assign " + p.Name + " = " + value + Where(el), ex);
            }
        }

        void SetPropertyElement(object obj, XElement pe, List<object> scopes)
        {
            string local = pe.Name.LocalName;
            int dot = local.LastIndexOf('.');
            var owner = ResolveType(pe.Name.Namespace, local.Substring(0, dot), pe);
            string name = local.Substring(dot + 1);
            var values = pe.Elements().Select(c => Create(c, scopes)).ToList();
            if (values.Count == 0 && pe.Value.Trim().Length > 0)
            {
                values.Add(pe.Value.Trim());
            }
            var p = obj.GetType().GetProperty(name);
            if (!owner.IsAssignableFrom(obj.GetType()) || p == null)
            {
                SetAttached(obj, owner, name, values.FirstOrDefault(), pe, scopes);
                return;
            }
            var current = p.GetValue(obj);
            if (values.Count == 1 && (values[0] == null || p.PropertyType.IsInstanceOfType(values[0]) || !(current is IList || current is ResourceDictionary)))
            {
                if (values[0] is Binding binding)
                {
                    ((BindableObject)obj).SetBinding(name, binding);
                }
                else
                {
                    SetProperty(obj, p, values[0], pe);
                }
                return;
            }
            foreach (var v in values)
            {
                if (current is ResourceDictionary rd)
                {
                    AddChild(rd, v, pe);
                }
                else if (current is IList list)
                {
                    list.Add(v);
                }
                else
                {
                    throw new XamlParseException("Cannot add to " + name + Where(pe));
                }
            }
        }

        void AddChild(object parent, object child, XElement childEl)
        {
            // Children are placed only into this fixed set of parent types, and every other parent
            // throws. Xamarin.Forms places a child through the parent's ContentProperty attribute,
            // so custom content properties work there but fail here.
            switch (parent)
            {
                case ResourceDictionary rd:
                    var key = childEl.Attribute(X + "Key")?.Value;
                    if (key == null && child is Style st)
                    {
                        rd.Add(st);
                    }
                    else if (key == null && child is ResourceDictionary merged)
                    {
                        rd.MergedDictionaries.Add(merged);
                    }
                    else
                    {
                        rd[key ?? throw new XamlParseException("Resources need an x:Key" + Where(childEl))] = child;
                    }
                    return;
                case Shell shell:
                    shell.AddFromXaml(child);
                    return;
                case ShellItem item:
                    var section = child as ShellSection;
                    if (child is ShellContent c)
                    {
                        section = new ShellSection { Route = c.Route, Title = c.Title };
                        section.Items.Add(c);
                    }
                    item.Items.Add(section ?? throw new XamlParseException("ShellItem cannot contain " + child + Where(childEl)));
                    return;
                case ShellSection sec when child is ShellContent sc:
                    sec.Items.Add(sc);
                    return;
                case Layout<View> layout when child is View v:
                    layout.Children.Add(v);
                    return;
                case ContentView cv when child is View v:
                    cv.Content = v;
                    return;
                case ContentPage cp when child is View v:
                    cp.Content = v;
                    return;
                case ViewCell cell when child is View v:
                    cell.View = v;
                    return;
                case FormattedString fs when child is Span span:
                    fs.Spans.Add(span);
                    return;
                case Style style when child is Setter setter:
                    style.Setters.Add(setter);
                    return;
            }
            throw new XamlParseException("Cannot add " + child?.GetType().Name + " to " + parent.GetType().Name + Where(childEl));
        }

        object Value(string text, Type target, XElement el, List<object> scopes)
        {
            var t = text.Trim();
            if (t.StartsWith("{}"))
            {
                return text.Substring(2);
            }
            if (!t.StartsWith("{") || !t.EndsWith("}"))
            {
                return target == null ? text : TypeConversion.Convert(text, target);
            }
            t = t.Substring(1, t.Length - 2).Trim();
            int sp = t.IndexOf(' ');
            string ext = sp < 0 ? t : t.Substring(0, sp);
            var args = (sp < 0 ? "" : t.Substring(sp + 1)).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            string positional = args.FirstOrDefault(x => !x.Contains('='));
            string Named(string key) => args.Where(x => x.StartsWith(key + "=")).Select(x => x.Substring(key.Length + 1).Trim()).FirstOrDefault();
            switch (ext)
            {
                case "x:Static":
                    {
                        int dot = positional.LastIndexOf('.');
                        var type = ResolvePrefixed(positional.Substring(0, dot), el);
                        string member = positional.Substring(dot + 1);
                        var prop = type.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        var field = type.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (prop == null && field == null)
                        {
                            throw new XamlParseException("x:Static: no static member " + positional + Where(el));
                        }
                        return prop != null ? prop.GetValue(null) : field.GetValue(null);
                    }
                case "StaticResource":
                case "DynamicResource":
                    {
                        string key = positional ?? Named("Key");
                        for (int i = scopes.Count - 1; i >= 0; i--)
                        {
                            var rd = scopes[i] as ResourceDictionary ?? scopes[i].GetType().GetProperty("Resources")?.GetValue(scopes[i]) as ResourceDictionary;
                            if (rd != null && rd.TryFind(key, out var found))
                            {
                                return found;
                            }
                        }
                        if (Application.Current?.Resources != null && Application.Current.Resources.TryFind(key, out var app))
                        {
                            return app;
                        }
                        // An unresolved DynamicResource gives null in this stub. Found values are
                        // read once at load time. Xamarin.Forms instead keeps tracking the key and
                        // updates the property when the resource is added or replaced.
                        if (ext == "DynamicResource")
                        {
                            return null;
                        }
                        throw new XamlParseException("Position " + Where(el) + ". StaticResource not found for key " + key);
                    }
                case "Binding":
                    // Only the path is kept. Named arguments such as Mode, Converter or
                    // StringFormat are dropped in this stub, unlike Xamarin.Forms, which applies
                    // them to the binding.
                    return new Binding(positional ?? Named("Path") ?? ".");
                case "DataTemplate":
                    return new DataTemplate(ResolvePrefixed(positional, el));
                case "x:Type":
                    return ResolvePrefixed(positional ?? Named("TypeName"), el);
                case "x:Null":
                    return null;
                default:
                    // Other extensions, such as Reference, TemplateBinding, OnPlatform, OnIdiom or
                    // x:Array, throw here. Xamarin.Forms supports them.
                    throw new XamlParseException("Unknown markup extension " + ext + Where(el));
            }
        }
    }
}

namespace Xamarin.Forms
{
    internal static class TypeConversion
    {
        public static object Convert(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            var implicitOp = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (implicitOp != null)
            {
                return implicitOp.Invoke(null, new[] { value });
            }
            if (value is string s)
            {
                return FromString(s, type);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static object FromString(string s, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            s = s.Trim();
            if (type == typeof(bool))
            {
                return bool.Parse(s);
            }
            if (type == typeof(double) || type == typeof(float))
            {
                if (!double.TryParse(s, NumberStyles.Float, inv, out double d))
                {
                    if (!Enum.TryParse(s, out NamedSize size))
                    {
                        throw new FormatException("Cannot convert \"" + s + "\" into " + type.Name);
                    }
                    d = Device.GetNamedSize(size, null);
                }
                return System.Convert.ChangeType(d, type, inv);
            }
            if (type == typeof(int) || type == typeof(long))
            {
                return System.Convert.ChangeType(long.Parse(s, inv), type, inv);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, s, true);
            }
            if (type == typeof(Color))
            {
                return Color.Parse(s);
            }
            if (type == typeof(Thickness))
            {
                return Thickness.Parse(s);
            }
            if (type == typeof(GridLength))
            {
                return GridLength.Parse(s);
            }
            if (type == typeof(CornerRadius))
            {
                // Only a single uniform number is accepted here. The Xamarin.Forms converter also
                // accepts four comma-separated values, one per corner.
                return new CornerRadius(double.Parse(s, inv));
            }
            if (type == typeof(object))
            {
                return s;
            }
            var member = (object)type.GetProperty(s, BindingFlags.Public | BindingFlags.Static) ?? type.GetField(s, BindingFlags.Public | BindingFlags.Static);
            if (member is PropertyInfo p)
            {
                return p.GetValue(null);
            }
            if (member is FieldInfo f)
            {
                return f.GetValue(null);
            }
            throw new Xaml.XamlParseException("Cannot convert \"" + s + "\" into " + type.FullName);
        }
    }
}
