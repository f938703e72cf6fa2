// What the host shows of the screen: the activity in front, its action bar (title, tabs, menu),
// an open dialog or popup, toasts, and the visible view tree; and finding a view by its text (an
// empty field by its hint), id name, content description or image resource name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Views;
using Android.Widget;

namespace Host
{
    public static class Screen
    {
        // The view trees a tap or a typed value can reach now: the front dialog or popup, else the
        // activity's window.
        public static IEnumerable<View> Roots()
        {
            var popup = PopupWindow.Open.LastOrDefault(p => p.IsShowing);
            if (popup?.ContentView != null) yield return popup.ContentView;
            var dialog = Dialog.Front;
            if (dialog != null) { yield return dialog.Window.DecorView; yield break; }
            if (popup != null) yield break;
            var top = ActivityThread.Top;
            if (top != null) yield return top.Window.DecorView;
        }

        public static string IdName(View v)
        {
            if (v.Id == View.NoId || v.Id == 0) return null;
            try { return Android.App.Application.Context.Resources.GetResourceEntryName(v.Id); }
            catch (Exception) { return null; }
        }

        private static object Prop(object o, string name) => o.GetType().GetProperty(name)?.GetValue(o);

        // The visible children of a view (a list's rows as it shows them).
        public static IEnumerable<View> Children(View v)
        {
            if (v is AbsListView list) return list.ShownRows();
            if (v is ViewGroup g) return Enumerable.Range(0, g.ChildCount).Select(g.GetChildAt);
            return Enumerable.Empty<View>();
        }

        public static string Text(View v) => v is TextView t ? t.Text : null;
        public static string Hint(View v) => v is TextView t ? t.Hint : null;

        private static string Line(View v)
        {
            var sb = new StringBuilder(v.GetType().Name);
            var id = IdName(v);
            if (id != null) sb.Append(" #").Append(id);
            var text = Text(v);
            if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            var hint = Hint(v);
            if (!string.IsNullOrEmpty(hint)) sb.Append(" hint=\"").Append(hint).Append('"');
            if (!string.IsNullOrEmpty(v.ContentDescription)) sb.Append(" desc=\"").Append(v.ContentDescription).Append('"');
            if (v is ImageView iv && iv.ImageName != null) sb.Append(" image=").Append(iv.ImageName);
            if (v is not TextView)
            {
                var value = Prop(v, "Progress") ?? Prop(v, "Value");
                if (value != null) sb.Append(" value=").Append(value);
            }
            if (Prop(v, "Checked") is bool c) sb.Append(c ? " [x]" : " [ ]");
            else if (v.Activated || v.Selected) sb.Append(" [x]");         // a checked list row, a selected grid row
            if (!v.Enabled) sb.Append(" disabled");
            return sb.ToString();
        }

        private static void Tree(StringBuilder sb, View v, int depth)
        {
            if (v.Visibility != ViewStates.Visible) return;
            var line = Line(v);
            var kids = Children(v).ToList();
            // Plain layouts with nothing of their own are folded into their children (one that
            // draws itself, as a signature pad does, is no plain layout).
            var plain = v is ViewGroup && v is not AdapterView && IdName(v) == null && line == v.GetType().Name && !DrawsItself(v);
            if (!plain || kids.Count == 0) sb.Append(new string(' ', depth * 2)).Append(line).Append('\n');
            foreach (var k in kids) Tree(sb, k, plain ? depth : depth + 1);
        }

        private static bool DrawsItself(View v) => new[] { "Draw", "OnDraw" }.Any(n =>
            v.GetType().GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Android.Graphics.Canvas) }, null)?.DeclaringType.Assembly != typeof(View).Assembly);

        public static string Describe(bool views)
        {
            var sb = new StringBuilder();
            var top = ActivityThread.Top;
            if (top == null)
            {
                sb.Append("no activity: the app is not in front\n");
                return sb.ToString();
            }
            sb.Append("activity ").Append(top.GetType().FullName).Append(" \"").Append(top.Title).Append("\"\n");
            var bar = top.ActionBar;
            if (bar.IsShowing)
            {
                if (bar.DisplayHomeAsUp) sb.Append("up button\n");
                if (bar.NavigationMode == ActionBarNavigationMode.Tabs && bar.TabCount > 0)
                {
                    sb.Append("tabs:");
                    foreach (var t in bar.Tabs)
                        sb.Append(' ').Append(t == bar.SelectedTab ? "[" + TabText(t) + "]" : TabText(t));
                    sb.Append('\n');
                }
                var menu = ActivityThread.OptionsMenu(top);
                if (menu != null && menu.Items.Count > 0)
                    sb.Append("menu: ").Append(string.Join(" | ", menu.Items.Select(i => i.Title))).Append('\n');
            }
            var dialog = Dialog.Front;
            if (dialog != null)
            {
                sb.Append("dialog ").Append(dialog.GetType().Name);
                if (!string.IsNullOrEmpty(dialog.Title)) sb.Append(" \"").Append(dialog.Title).Append('"');
                if (dialog is ProgressDialog p) sb.Append(" progress ").Append(p.Progress).Append('/').Append(p.Max);
                sb.Append('\n');
                Tree(sb, dialog.Window.DecorView, 1);
            }
            foreach (var popup in PopupWindow.Open.Where(x => x.IsShowing))
            {
                sb.Append("popup\n");
                if (popup.ContentView != null) Tree(sb, popup.ContentView, 1);
            }
            if (views && dialog == null)
            {
                sb.Append("views:\n");
                Tree(sb, top.Window.DecorView, 1);
            }
            return sb.ToString();
        }

        public static string TabText(ActionBar.Tab t) => t.CustomView is TextView tv ? tv.Text : "tab " + t.Position;

        public static string Toasts()
        {
            List<string> shown;
            lock (Toast.Shown)
            {
                shown = Toast.Shown.ToList();
                Toast.Shown.Clear();
            }
            return string.Concat(shown.Select(s => "\ntoast \"" + s + "\""));
        }

        // The visible views under the roots, in screen order.
        public static IEnumerable<View> Visible()
        {
            foreach (var r in Roots())
                foreach (var v in Walk(r)) yield return v;
        }

        // The visible views of the window behind the popups (the front dialog, else the activity's).
        public static IEnumerable<View> Behind()
        {
            var window = Dialog.Front?.Window.DecorView ?? ActivityThread.Top?.Window.DecorView;
            return window == null ? Enumerable.Empty<View>() : Walk(window);
        }

        private static IEnumerable<View> Walk(View v)
        {
            if (v.Visibility != ViewStates.Visible) yield break;
            yield return v;
            foreach (var k in Children(v))
                foreach (var x in Walk(k)) yield return x;
        }

        public static bool Names(View v, string text) =>
            string.Equals(Text(v), text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(IdName(v), text, StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrEmpty(Text(v)) && string.Equals(Hint(v), text, StringComparison.OrdinalIgnoreCase))
            || string.Equals(v.ContentDescription, text, StringComparison.OrdinalIgnoreCase)
            || (v is ImageView iv && string.Equals(iv.ImageName, text, StringComparison.OrdinalIgnoreCase));
    }
}
