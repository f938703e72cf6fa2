using System.Linq;
using Android.Views;
using Android.Widget;

namespace Tests.Support
{
    /// <summary>Gestures on a list's rows that the runner's lines don't reach.</summary>
    public static class Rows
    {
        /// <summary>Taps a toolbar button by its icon, where a tab or menu item has the same name.</summary>
        public static void TapIcon(RecordsApp app, string image) => app.Ui(() =>
            Host.Screen.Visible().OfType<Controls.ToolbarButton>().First(b => b.ImageName == image).PerformClick());

        /// <summary>Taps the status flag of the row showing the text, after a layout pass.</summary>
        public static string TapFlag(RecordsApp app, string text)
        {
            app.Layout();
            return app.Ui(() =>
            {
                var cell = Host.Screen.Visible().OfType<Controls.RecordTable.RecordCell>()
                    .First(c => Host.Screen.Children(c).OfType<TextView>().Any(t => t.Text == text));
                var flag = Host.Screen.Children(cell).OfType<ImageView>().First();
                long t = Android.OS.SystemClock.UptimeMillis();
                float x = (flag.Left + flag.Right) / 2f, y = (flag.Top + flag.Bottom) / 2f;
                cell.OnTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Down, x, y, 0));
                cell.OnTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Up, x, y, 0));
                return "ok";
            });
        }
    }
}
