// Stand-in for Mono.Android's Android.Views.LayoutInflater: reads a layout file of the app's resources and
// builds its views (framework widgets by their short name, other classes by their full name) through their
// (Context) constructors, with their ids, texts, hints, orientation, visibility and layout sizes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    public partial class LayoutInflater
    {
        private const string AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly string[] WidgetNamespaces = { "Android.Widget.", "Android.Views.", "Android.Webkit." };

        protected LayoutInflater(Context context) { Context = context; }

        public Context Context { get; }

        public static LayoutInflater From(Context context) { return new LayoutInflater(context); }

        // The layout's top view; with attachToRoot it is added to root, and root is returned.
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var res = Context.Resources;
            string name = res.GetResourceEntryName(resource);
            string path = Resources.FindFile("layout", name)
                ?? throw new Resources.NotFoundException("Layout resource " + name + " has no file");
            var top = XDocument.Load(path).Root;

            if (top.Name.LocalName == "merge")
            {
                // Android reports this misuse with an InflateException; this stub throws
                // InvalidOperationException with the same message.
                if (root == null || !attachToRoot)
                    throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(top, root);
                return root;
            }

            var view = CreateView(top);
            var lp = root != null ? LayoutParamsFor(top, root) : null;
            AddChildren(top, view as ViewGroup);
            if (root != null && attachToRoot)
            {
                root.AddView(view, lp);
                return root;
            }
            if (lp != null) view.LayoutParameters = lp;
            return view;
        }

        private void AddChildren(XElement element, ViewGroup parent)
        {
            foreach (var child in element.Elements())
            {
                if (parent == null)
                    throw new InvalidOperationException("<" + element.Name.LocalName + "> can't hold child views");
                if (child.Name.LocalName == "include")
                {
                    // Only the layout attribute of an include is read, so an android:id or
                    // layout_width/layout_height on the include tag is ignored, unlike Android,
                    // where they override the included root's.
                    string layout = child.Attribute("layout")?.Value ?? "";
                    int id = Context.Resources.GetIdentifier(layout.TrimStart('@'), "layout", Context.PackageName);
                    Inflate(id, parent, true);
                    continue;
                }
                var view = CreateView(child);
                var lp = LayoutParamsFor(child, parent);
                AddChildren(child, view as ViewGroup);
                parent.AddView(view, lp);
            }
        }

        // The view of one element, with the element's own attributes set.
        private View CreateView(XElement element)
        {
            var type = FindViewClass(element.Name.LocalName);
            // Android inflates through the (Context, IAttributeSet) constructor; this stub calls
            // the one-argument (Context) constructor and passes no attribute set, so views see
            // none of their XML attributes.
            var ctor = type.GetConstructor(new[] { typeof(Context) })
                ?? throw new InvalidOperationException("Binary XML: no (Context) constructor for " + type.FullName);
            var view = (View)ctor.Invoke(new object[] { Context });

            foreach (var a in element.Attributes())
            {
                if (a.Name.NamespaceName != AndroidNs) continue;
                string v = a.Value;
                // Only these five attributes are applied here; every other android: attribute is
                // dropped, whereas Android hands them all to the view.
                switch (a.Name.LocalName)
                {
                    case "id":
                        view.Id = IdOf(v);
                        break;
                    // The raw string is set as it stands, so a value such as "@string/name" is
                    // shown literally, unlike Android, which resolves the resource.
                    case "text":
                        if (view is TextView tv) tv.Text = v;
                        break;
                    case "hint":
                        if (view is TextView hv) hv.Hint = v;
                        break;
                    case "orientation":
                        if (view is LinearLayout ll) ll.Orientation = v == "vertical" ? Widget.Orientation.Vertical : Widget.Orientation.Horizontal;
                        break;
                    case "visibility":
                        view.Visibility = v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
                        break;
                }
            }
            return view;
        }

        // Framework widgets go by their short name; other views by their class's full name, in any case.
        private static Type FindViewClass(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (!name.Contains('.'))
            {
                foreach (var ns in WidgetNamespaces)
                {
                    var t = typeof(View).Assembly.GetType(ns + name);
                    if (t != null && typeof(View).IsAssignableFrom(t)) return t;
                }
            }
            else
            {
                foreach (var asm in assemblies)
                {
                    // The lookup ignores case here (the third argument), unlike Android, where
                    // class names in layout tags are case-sensitive.
                    var t = asm.GetType(name, false, true);
                    if (t != null && typeof(View).IsAssignableFrom(t)) return t;
                }
            }
            throw new InvalidOperationException("Binary XML: Error inflating class " + name);
        }

        // "@+id/name" or "@id/name": the id of that name, as the resources number it.
        private int IdOf(string value)
        {
            string name = value.StartsWith("@+", StringComparison.Ordinal) ? value.Substring(2) : value.TrimStart('@');
            string package = Context.PackageName;
            int colon = name.IndexOf(':');
            if (colon >= 0) { package = name.Substring(0, colon); name = name.Substring(colon + 1); }
            return Context.Resources.GetIdentifier(name, "id", package);
        }

        // The parent's kind of layout parameters, sized by layout_width and layout_height.
        private static ViewGroup.LayoutParams LayoutParamsFor(XElement element, ViewGroup parent)
        {
            var lp = parent.GenerateDefaultLayoutParams();
            var w = element.Attribute(XName.Get("layout_width", AndroidNs));
            var h = element.Attribute(XName.Get("layout_height", AndroidNs));
            if (w != null) lp.Width = SizeOf(w.Value);
            if (h != null) lp.Height = SizeOf(h.Value);
            return lp;
        }

        private static int SizeOf(string value)
        {
            switch (value)
            {
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
            }
            var m = Display.Metrics;
            // Only these four unit suffixes are understood, while Android also takes in, mm and pt
            // and dimension resources; any other value goes to float.Parse, which throws on a
            // reference.
            string[] units = { "dip", "dp", "sp", "px" };
            foreach (var u in units)
            {
                if (!value.EndsWith(u, StringComparison.Ordinal)) continue;
                float n = float.Parse(value.Substring(0, value.Length - u.Length), CultureInfo.InvariantCulture);
                float scale = u == "px" ? 1f : u == "sp" ? m.ScaledDensity : m.Density;
                return (int)(n * scale + 0.5f);
            }
            return (int)float.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
