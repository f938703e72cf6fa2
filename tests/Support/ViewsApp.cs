using System;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Tests.Support
{
    /// <summary>
    /// Steps of the view tests: the sample's Visits tab and its form, and a frame drawn as the
    /// runner draws it after each line (in this process only when asked).
    /// </summary>
    public static class ViewSteps
    {
        /// <summary>The sample app opened on a fresh store (changed by prepare first), with the Visits tab laid out.</summary>
        public static RecordsApp Visits(SampleServer server, Action<BackEnd.Form> prepare = null)
        {
            prepare?.Invoke(server.Server.Store.GetForm("WorkOrder"));
            var app = RecordsApp.Open(server);
            app.Do("tap Visits");
            app.Layout();
            return app;
        }

        /// <summary>A work order opened in the Visits form, or a tab's (behind the licence check), on one of its pages, laid out.</summary>
        public static Recview.RScript Form(RecordsApp app, string key, string page, XmlLib.XmlNode recview = null, string tab = "Visits")
        {
            var form = Forms.Open(app, tab, key, recview);
            app.Do("tap " + page);
            app.Layout();
            return form;
        }

        /// <summary>
        /// Lets the app run until the screen shows the text (or 20 s pass), for work the app does
        /// on threads of its own (geocoding, routes), which the idle wait doesn't see; the screen.
        /// </summary>
        public static string Until(RecordsApp app, string text)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            string screen;
            while (!(screen = app.Screen()).Contains(text) && DateTime.UtcNow < until)
                System.Threading.Thread.Sleep(100);
            return screen;
        }

        /// <summary>A record field as text.</summary>
        public static string Field(RecordsApp app, Recview.RScript form, string field) =>
            app.Ui(() => form.Rec.Str(form.Rec.Table.Fields[field]));

        /// <summary>The visible views of a type, in screen order.</summary>
        public static T[] Find<T>(RecordsApp app) where T : View => app.Ui(() => Host.Screen.Visible().OfType<T>().ToArray());

        /// <summary>One frame, as the runner makes one after each line: a layout pass, then the screen drawn.</summary>
        public static void Frame(RecordsApp app)
        {
            app.Layout();
            app.Ui(() => Host.Program.Draw(Android.App.ActivityThread.Top));
        }

        /// <summary>A view drawn into a bitmap of its size.</summary>
        public static Bitmap Draw(View v)
        {
            var bitmap = Bitmap.CreateBitmap(Math.Max(1, v.Width), Math.Max(1, v.Height), Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(bitmap))
                v.Draw(canvas);
            return bitmap;
        }

        /// <summary>The box of the pixels darker than mid grey (the ink), or an empty one.</summary>
        public static Rect Ink(Bitmap bitmap)
        {
            int w = bitmap.Width, h = bitmap.Height;
            var px = new int[w * h];
            bitmap.GetPixels(px, 0, w, 0, 0, w, h);
            int left = w, top = h, right = -1, bottom = -1;
            for (int i = 0; i < px.Length; i++)
            {
                var c = new Color(px[i]);
                if (c.A > 128 && c.R + c.G + c.B < 3 * 128)
                {
                    left = Math.Min(left, i % w); right = Math.Max(right, i % w);
                    top = Math.Min(top, i / w); bottom = Math.Max(bottom, i / w);
                }
            }
            return right < 0 ? new Rect() : new Rect(left, top, right + 1, bottom + 1);
        }
    }
}
