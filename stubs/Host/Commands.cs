// The user's actions the host takes as lines: screen, tap, longtap, type, back, swipe right, scan,
// nfc, intent, push, alarm, location (the device's location service on or off, or its position),
// place (a geocoder entry), usb, bluetooth, finger, wait, draw (a finger's stroke on a view), pick
// (a file handed back by the system's picker).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Host
{
    public static class Commands
    {
        // The words of a line; "double quotes" keep spaces in one word.
        public static List<string> Words(string line)
        {
            var words = new List<string>();
            var i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                if (line[i] == '"')
                {
                    var end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    var start = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                    words.Add(line.Substring(start, i - start));
                }
            }
            return words;
        }

        // The rest of a line after its first n words (for texts with spaces, unquoted).
        private static string Rest(string line, List<string> words, int n)
        {
            if (words.Count == n + 1) return words[n];
            var s = line.Trim();
            for (var k = 0; k < n; k++)
            {
                s = s.Substring(s.StartsWith("\"") ? s.IndexOf('"', 1) + 1 : words[k].Length).TrimStart();
            }
            return s.Length > 1 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;
        }

        public static string Run(string line)
        {
            var w = Words(line);
            switch (w[0])
            {
                case "screen": return Screen.Describe(true);
                case "tap": return Tap(Rest(line, w, 1), false);
                case "longtap": return Tap(Rest(line, w, 1), true);
                case "type":
                    if (w.Count < 3) return "error: type FIELD VALUE";
                    return Type(w[1], Rest(line, w, 2));
                case "back":
                    ActivityThread.Back();
                    return "ok";
                case "swipe":
                    if (w.Count < 2 || w[1] != "right") return "error: swipe right";
                    return SwipeRight();
                case "scan":
                    if (w.Count < 3) return "error: scan DEVICE CODE";
                    return Devices.ScanDevices.Scan(w[1], Rest(line, w, 2)) ? "ok" : "no such device: " + w[1];
                case "nfc":
                    if (w.Count < 2) return "error: nfc TEXT";
                    return Devices.ScanDevices.Nfc(Rest(line, w, 1)) ? "ok" : "no such device: nfc";
                case "intent": return SendIntent(w);
                case "push": return Push(w);
                case "alarm": return Alarm();
                case "location":
                    if (w.Count >= 3) return Locate(w);
                    if (w.Count < 2 || (w[1] != "on" && w[1] != "off")) return "error: location on|off|LATITUDE LONGITUDE [ACCURACY]";
                    Android.Locations.LocationManager.SetProviderEnabled(Android.Locations.LocationManager.GpsProvider, w[1] == "on");
                    Android.Locations.LocationManager.SetProviderEnabled(Android.Locations.LocationManager.NetworkProvider, w[1] == "on");
                    return "ok";
                case "place":
                    if (w.Count != 4 || !Number(w[2], out double lat) || !Number(w[3], out double lon)) return "error: place NAME LATITUDE LONGITUDE";
                    lock (Android.Locations.Geocoder.Places)
                        Android.Locations.Geocoder.Places[w[1].Trim()] = new Android.Locations.Address { Latitude = lat, Longitude = lon };
                    return "ok";
                case "usb":
                    if (w.Count != 3 || (w[1] != "attach" && w[1] != "detach")) return "error: usb attach|detach DEVICE";
                    return Devices.ScanDevices.Usb(w[2], w[1] == "attach") ? "ok" : "no such device: " + w[2];
                case "bluetooth":
                    if (w.Count != 2 || (w[1] != "on" && w[1] != "off")) return "error: bluetooth on|off";
                    Android.Bluetooth.BluetoothAdapter.SetEnabled(w[1] == "on");
                    return "ok";
                case "finger": return Finger(w);
                case "wait":
                    if (w.Count < 2 || !int.TryParse(w[1], out int seconds) || seconds < 0) return "error: wait SECONDS";
                    return Wait(seconds);
                case "draw": return Stroke(w);
                case "pick":
                    if (w.Count < 2) return "error: pick PATH";
                    return Pick(Rest(line, w, 1));
                default: return "error: unknown line (screen, tap, longtap, type, back, swipe right, scan, nfc, intent, push, alarm, location, place, usb, bluetooth, finger, wait, draw, pick, quit)";
            }
        }

        // ---- tapping ----
        private static View ParentView(View v) => v.Parent as View;

        // Whether the app listens to the view's clicks.
        private static bool Listened(View v) => v.HasOnClickListeners;

        // Tells the activity that the user touched the screen (its input-event hooks see it); the
        // views get a cancelled gesture, which they ignore.
        private static void Touched()
        {
            var top = ActivityThread.Top;
            if (top == null) return;
            var now = Android.OS.SystemClock.UptimeMillis();
            top.DispatchTouchEvent(MotionEvent.Obtain(now, now, MotionEventActions.Cancel, 0, 0, 0));
        }

        // A target's endings: " #N" picks the Nth match in screen order, "@X,Y" a point inside the view.
        private static string Target(string text, out int nth, out (float X, float Y)? at)
        {
            var m = Regex.Match(text, @"^(.*?)(?:\s+#(\d+))?(?:@(-?\d+),(-?\d+))?$", RegexOptions.Singleline);
            nth = m.Groups[2].Success ? Math.Max(1, int.Parse(m.Groups[2].Value)) : 1;
            at = m.Groups[3].Success ? (float.Parse(m.Groups[3].Value), float.Parse(m.Groups[4].Value)) : null;
            var t = m.Groups[1].Value;
            return t.Length > 1 && t.StartsWith("\"") && t.EndsWith("\"") ? t.Substring(1, t.Length - 2) : t;
        }

        // The Nth visible view (from 1, in screen order) that the text names, else the Nth whose
        // type it names as `screen` lists it.
        private static View Find(string text, int nth, IEnumerable<View> views = null)
        {
            views ??= Screen.Visible();
            var named = views.Where(v => Screen.Names(v, text)).ToList();
            if (named.Count == 0) named = views.Where(v => string.Equals(v.GetType().Name, text, StringComparison.OrdinalIgnoreCase)).ToList();
            return named.Skip(nth - 1).FirstOrDefault();
        }

        private static string Tap(string target, bool longPress)
        {
            var text = Target(target, out int nth, out var at);
            if (at != null && longPress) return "error: a long press takes no point";
            var top = ActivityThread.Top;
            var modal = Dialog.Front != null || PopupWindow.Open.Any(p => p.IsShowing);
            if (top != null && !modal)
            {
                var bar = top.ActionBar;
                if (bar.IsShowing)
                {
                    if (bar.DisplayHomeAsUp && (text.Equals("up", StringComparison.OrdinalIgnoreCase) || text.Equals("home", StringComparison.OrdinalIgnoreCase)))
                    {
                        var m = new MenuBuilder();
                        ActivityThread.SelectMenuItem(top, m.Add(0, Android.Resource.Id.Home, 0, "Up"));
                        return "ok: up";
                    }
                    var menu = ActivityThread.OptionsMenu(top);
                    // As the user reads it: a title's leading or trailing spaces don't show.
                    var items = menu?.Items.Where(i => string.Equals(i.Title?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<MenuItemImpl>();
                    if (nth <= items.Count)
                    {
                        var item = items[nth - 1];
                        Touched();
                        ActivityThread.SelectMenuItem(top, item);
                        return "ok: menu item " + item.Title;
                    }
                    nth -= items.Count;
                    if (bar.NavigationMode == ActionBarNavigationMode.Tabs)
                    {
                        var tabs = bar.Tabs.Where(t => string.Equals(Screen.TabText(t), text, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (nth <= tabs.Count)
                        {
                            var tab = tabs[nth - 1];
                            Touched();
                            tab.Select();
                            return "ok: tab " + Screen.TabText(tab);
                        }
                        nth -= tabs.Count;
                    }
                }
            }
            var view = Find(text, nth);
            var front = PopupWindow.Open.LastOrDefault(p => p.IsShowing);
            if (view == null && front != null && front.Focusable && (view = Find(text, nth, Screen.Behind())) != null)
                return Outside(front, view, at);
            if (view == null) return "error: nothing on the screen is \"" + target + "\"";
            if (at != null) return Touch(view, new List<(float, float)> { at.Value, at.Value });
            // A label names the switch after it, as `type` finds a field by the label before it.
            if (view is TextView && view is not CompoundButton && !view.Clickable && !Listened(view))
                view = Screen.Visible().SkipWhile(v => v != view).Skip(1).FirstOrDefault() as CompoundButton ?? view;
            if (!view.Enabled) return "error: \"" + text + "\" is disabled";
            Touched();
            return longPress ? LongPress(view) : Press(view);
        }

        // A finger put down at the first point (in the view's coordinates), moved through the
        // others and lifted at the last, delivered from the top of the view's window as Android
        // delivers touches: the view, or a view above it that follows touches, takes them.
        private static string Touch(View view, List<(float X, float Y)> points)
        {
            var size = view.GetType().Name + " (" + view.Width + "x" + view.Height + ")";
            if (points.Any(p => p.X < 0 || p.Y < 0 || p.X >= view.Width || p.Y >= view.Height)) return "error: a point is outside " + size;
            var top = ActivityThread.Top;
            var popup = PopupWindow.Open.LastOrDefault(p => p.IsShowing && p.ContentView != null && p.ContentView.RootView == view.RootView);
            View window = popup?.ContentView ?? view.RootView;
            int x = 0, y = 0;
            for (var v = view; v != window && v.Parent is View p; v = p)
            {
                x += v.Left - p.ScrollX;
                y += v.Top - p.ScrollY;
            }
            var t = Android.OS.SystemClock.UptimeMillis();
            for (var i = 0; i < points.Count; i++)
            {
                var action = i == 0 ? MotionEventActions.Down : i == points.Count - 1 ? MotionEventActions.Up : MotionEventActions.Move;
                var e = MotionEvent.Obtain(t, t + 20 * i, action, x + points[i].X, y + points[i].Y, 0);
                if (popup != null) popup.DispatchTouchEvent(e);
                else if (top != null && window == top.Window.DecorView) top.DispatchTouchEvent(e);
                else window.DispatchTouchEvent(e);
            }
            return "ok: touched " + size;
        }

        // A focusable popup takes every touch while it shows: a tap on a view behind it reaches the
        // popup, in its coordinates, at the point (else the middle of the part of the view it leaves
        // uncovered).
        private static string Outside(PopupWindow popup, View view, (float X, float Y)? at)
        {
            var on = new int[2];
            view.GetLocationOnScreen(on);
            var content = popup.ContentView;
            float left = on[0], top = on[1], right = left + view.Width, bottom = top + view.Height;
            if (at == null)
            {
                if (right > popup.X + content.Width) left = Math.Max(left, popup.X + content.Width);
                else if (left < popup.X) right = Math.Min(right, popup.X);
                else if (bottom > popup.Y + content.Height) top = Math.Max(top, popup.Y + content.Height);
                else if (top < popup.Y) bottom = Math.Min(bottom, popup.Y);
                else return "error: the popup covers " + view.GetType().Name;
            }
            var x = (at == null ? (left + right) / 2 : left + at.Value.X) - popup.X;
            var y = (at == null ? (top + bottom) / 2 : top + at.Value.Y) - popup.Y;
            var t = Android.OS.SystemClock.UptimeMillis();
            popup.DispatchTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Down, x, y, 0));
            popup.DispatchTouchEvent(MotionEvent.Obtain(t, t + 80, MotionEventActions.Up, x, y, 0));
            return "ok: touched the popup at " + x + "," + y;
        }

        // draw TARGET [#N] X,Y X,Y ...: a stroke through the points on the view.
        private static string Stroke(List<string> w)
        {
            var points = new List<(float X, float Y)>();
            var k = w.Count;
            Match m;
            while (k > 2 && (m = Regex.Match(w[k - 1], @"^(-?\d+),(-?\d+)$")).Success)
            {
                points.Insert(0, (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value)));
                k--;
            }
            if (points.Count < 2) return "error: draw TARGET [#N] X,Y X,Y ...";
            var target = string.Join(" ", w.Skip(1).Take(k - 1));
            var text = Target(target, out int nth, out _);
            var view = Find(text, nth);
            if (view == null) return "error: nothing on the screen is \"" + target + "\"";
            return Touch(view, points);
        }

        // A press goes to the view or the nearest one above it that takes clicks; a list row is
        // pressed through its list.
        private static string Press(View view)
        {
            for (var v = view; v != null; v = ParentView(v))
            {
                if (ParentView(v) is AbsListView list)
                {
                    var rows = list.ShownRows();
                    var pos = rows.IndexOf(v);
                    if (v != view && (view.Clickable || Listened(view))) break;
                    return list.ClickRow(pos) ? "ok: row " + pos : "error: row " + pos + " takes no press";
                }
                if (Listened(v) || v.Clickable)
                {
                    v.PerformClick();
                    return "ok: " + v.GetType().Name;
                }
            }
            if (view.Clickable || Listened(view))
            {
                view.PerformClick();
                return "ok: " + view.GetType().Name;
            }
            // A view that follows touches itself (a gesture detector, a drawing pad).
            var now = Android.OS.SystemClock.UptimeMillis();
            var x = view.Width / 2f;
            var y = view.Height / 2f;
            view.DispatchTouchEvent(MotionEvent.Obtain(now, now, MotionEventActions.Down, x, y, 0));
            view.DispatchTouchEvent(MotionEvent.Obtain(now, now + 80, MotionEventActions.Up, x, y, 0));
            return "ok: touched " + view.GetType().Name;
        }

        private static string LongPress(View view)
        {
            for (var v = view; v != null; v = ParentView(v))
                if (v.PerformLongClick()) return "ok: long press on " + v.GetType().Name;
            return "error: nothing there takes a long press";
        }

        // ---- typing ----
        private static string Type(string field, string value)
        {
            var visible = Screen.Visible().ToList();
            var edit = visible.OfType<EditText>().FirstOrDefault(e =>
                string.Equals(e.Hint, field, StringComparison.OrdinalIgnoreCase) || string.Equals(Screen.IdName(e), field, StringComparison.OrdinalIgnoreCase));
            if (edit == null)
            {
                // The field after a label with that text.
                var label = visible.FindIndex(v => v is not EditText && string.Equals(Screen.Text(v), field, StringComparison.OrdinalIgnoreCase));
                if (label >= 0) edit = visible.Skip(label + 1).OfType<EditText>().FirstOrDefault();
            }
            if (edit == null) return SetPicker(visible, field, value);
            if (!edit.Enabled) return "error: field \"" + field + "\" is disabled";
            Touched();
            edit.RequestFocus();
            edit.Text = value;
            return "ok";
        }

        // A date or time picker or a seek bar, by its type or id name (the Nth with " #N"), or the
        // title of the dialog holding it, set as the user sets it (its listeners hear of it): a date
        // as yyyy-MM-dd, with " HH:mm" for the time picker after it, a time as HH:mm, a seek bar's
        // position as a number.
        private static string SetPicker(List<View> visible, string field, string value)
        {
            var pickers = visible.Where(v => v is DatePicker || v is TimePicker || v is SeekBar).ToList();
            var name = Target(field, out int nth, out _);
            var picker = pickers.Where(v => string.Equals(v.GetType().Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Screen.IdName(v), name, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault()
                ?? (string.Equals(Dialog.Front?.Title, field, StringComparison.OrdinalIgnoreCase) ? pickers.FirstOrDefault() : null);
            if (picker == null) return "error: no field \"" + field + "\"";
            if (!picker.Enabled) return "error: field \"" + field + "\" is disabled";
            var m = Regex.Match(value, @"^(?:(\d{4})-(\d{1,2})-(\d{1,2}))?\s*(?:(\d{1,2}):(\d{2}))?$");
            int N(int g) => int.Parse(m.Groups[g].Value);
            Touched();
            if (picker is SeekBar bar)
            {
                if (!int.TryParse(value, out int position)) return "error: a seek bar takes a number";
                bar.Progress = position;
                return "ok: " + bar.Progress;
            }
            if (!m.Success || (picker is DatePicker) != m.Groups[1].Success) return "error: a date as yyyy-MM-dd [HH:mm], a time as HH:mm";
            if (picker is DatePicker date)
            {
                date.UpdateDate(N(1), N(2) - 1, N(3));
                if (!m.Groups[4].Success) return "ok";
                picker = pickers.SkipWhile(v => v != date).OfType<TimePicker>().FirstOrDefault();
                if (picker == null) return "error: no time picker after the date";
            }
            var time = (TimePicker)picker;
            time.CurrentHour = Java.Lang.Integer.ValueOf(N(4));
            time.CurrentMinute = Java.Lang.Integer.ValueOf(N(5));
            return "ok";
        }

        // ---- the system's picker ----
        // Answers the picker in front (another app the app started for a result) with a file of
        // this machine: a gallery gets it as a new picture of the media store and hands back its
        // content URI; a file picker hands back the file's URI.
        private static string Pick(string path)
        {
            var top = ActivityThread.Top;
            var ask = top?.Intent;
            if (ask == null || !ActivityThread.OutsideIntents.Contains(ask) || (ask.Action != Intent.ActionPick && ask.Action != Intent.ActionOpenDocument))
                return "error: no picker in front";
            if (!System.IO.File.Exists(path)) return "error: no file " + path;
            Android.Net.Uri uri;
            if (ask.Action == Intent.ActionPick && ask.Data != null)
            {
                var resolver = Application.Context.ContentResolver;
                uri = resolver.Insert(ask.Data, new ContentValues());
                using (var to = resolver.OpenOutputStream(uri))
                using (var from = System.IO.File.OpenRead(path))
                    from.CopyTo(to);
            }
            else uri = Android.Net.Uri.FromFile(new Java.IO.File(path));
            top.SetResult(Result.Ok, new Intent().SetData(uri));
            top.Finish();
            return "ok: " + uri;
        }

        // ---- a swipe from the left edge ----
        private static string SwipeRight()
        {
            var top = ActivityThread.Top;
            if (top == null) return "error: no activity";
            Program.LayOut(top);
            var m = top.Resources.DisplayMetrics;
            var y = m.HeightPixels / 2f;
            var t = Android.OS.SystemClock.UptimeMillis();
            top.DispatchTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Down, 2, y, 0));
            for (var k = 1; k <= 5; k++)
                top.DispatchTouchEvent(MotionEvent.Obtain(t, t + 30 * k, MotionEventActions.Move, 2 + k * m.WidthPixels * 0.12f, y, 0));
            top.DispatchTouchEvent(MotionEvent.Obtain(t, t + 180, MotionEventActions.Up, 2 + m.WidthPixels * 0.6f, y, 0));
            return "ok";
        }

        // ---- the system's deliveries ----
        private static string SendIntent(List<string> w)
        {
            if (w.Count < 2) return "error: intent ACTION [URI] [key=value ...]";
            var intent = new Intent(w[1]);
            var k = 2;
            // A URI has its ':' before any '=' of its query; an extra has none before its '='.
            if (w.Count > 2 && w[2].Contains(':') && (!w[2].Contains('=') || w[2].IndexOf(':') < w[2].IndexOf('='))) intent.SetData(Android.Net.Uri.Parse(w[k++]));
            for (; k < w.Count; k++)
            {
                var eq = w[k].IndexOf('=');
                if (eq <= 0) return "error: extra \"" + w[k] + "\" is not key=value";
                intent.PutExtra(w[k].Substring(0, eq), w[k].Substring(eq + 1));
            }
            var target = ActivityThread.ResolveActivity(intent, true);
            if (target != null)
            {
                ActivityThread.DeliverFromOutside(intent);
                return "ok: to " + target.FullName;
            }
            ActivityThread.SendBroadcast(Application.Context, intent);
            return "ok: broadcast";
        }

        private static string Push(List<string> w)
        {
            var service = ActivityThread.PushService;
            if (service == null) return "no such device: push";
            var data = new Dictionary<string, string>();
            foreach (var kv in w.Skip(1))
            {
                var eq = kv.IndexOf('=');
                if (eq <= 0) return "error: \"" + kv + "\" is not key=value";
                data[kv.Substring(0, eq)] = kv.Substring(eq + 1);
            }
            service(data);
            return "ok";
        }

        // The user leaves the device alone: its clock runs on by the seconds given, of which up to 6
        // pass in real time with the UI queue running (the app's own timers check every 5 s), and
        // the rest at once.
        private static string Wait(int seconds)
        {
            var real = System.Math.Min(seconds, 6);
            Android.OS.SystemClock.Offset += (seconds - real) * 1000L;
            var until = DateTime.UtcNow.AddSeconds(real);
            do
            {
                Program.Idle();
                System.Threading.Thread.Sleep(50);
            }
            while (DateTime.UtcNow < until);
            return "ok";
        }

        // ---- the device's position and fingerprint sensor ----
        private static bool Number(string s, out double d) =>
            double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);

        // The device is at LATITUDE LONGITUDE, with the fix's accuracy in metres when given.
        private static string Locate(List<string> w)
        {
            double accuracy = -1;
            if (w.Count > 4 || !Number(w[1], out double lat) || !Number(w[2], out double lon) || (w.Count == 4 && !Number(w[3], out accuracy)))
                return "error: location LATITUDE LONGITUDE [ACCURACY]";
            Android.Locations.LocationManager.SetDeviceLocation(lat, lon, (float)accuracy);
            return "ok";
        }

        // "finger enroll" enrolls a fingerprint; "finger touch match|other" puts the enrolled or
        // another finger on the sensor.
        private static string Finger(List<string> w)
        {
            if (w.Count == 2 && w[1] == "enroll")
            {
                Plugin.Fingerprint.CrossFingerprint.Enrolled = true;
                return "ok";
            }
            if (w.Count != 3 || w[1] != "touch" || (w[2] != "match" && w[2] != "other")) return "error: finger enroll|touch match|other";
            Plugin.Fingerprint.CrossFingerprint.Matches = w[2] == "match";
            return Plugin.Fingerprint.CrossFingerprint.Touch() ? "ok" : "ok: nothing asks for a fingerprint";
        }

        private static string Alarm()
        {
            var alarms = (AlarmManager)SystemServices.Get(Context.AlarmService, Application.Context);
            var n = alarms.FireDue(true);
            var left = alarms.Describe();
            return "ok: " + n + " alarm(s) fired" + (left.Count > 0 ? "; set: " + string.Join("; ", left) : "");
        }
    }
}
