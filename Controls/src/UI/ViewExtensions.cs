/*
 * View helpers for child lists, bounds in several coordinate frames, conversion between views
 * through window positions, running actions on the UI thread with errors shown in a message box,
 * and building a layered background from the app's Setup colour, gradient and image settings.
 */
using System;
using System.Collections.Generic;

using Android.Graphics;
using Android.OS;
using Android.Views;

namespace UI
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Returns a snapshot array, so later changes to the group do not affect it.
        /// </summary>
        public static View[] GetChildren(this ViewGroup v)
        {
            int cnt = v.ChildCount;
            List<View> list = new List<View>();
            for (int i = 0; i < cnt; i++)
                list.Add(v.GetChildAt(i));
            return list.ToArray();
        }

        // Get position relative to itself
        public static Rect GetBounds(this View v)
        {
            return new Rect(0, 0, v.Width, v.Height);
        }

        // Get the dimensions of the box the children must be wrapped inside (e.g. the area without the borders)
        public static Rect GetDrawingRect(this View v)
        {
            return new Rect(v.PaddingLeft, v.PaddingTop, v.Width - v.PaddingRight, v.Height - v.PaddingBottom);
        }

        // Get position relative to parent
        public static Rect GetRect(this View v)
        {
            return new Rect(v.Left, v.Top, v.Right, v.Bottom);
        }

        // Coords into a single parent
        public static Rect ConvertToView(this View src, Rect r, View target = null)
        {
            int[] mine = new int[2];
            int[] other = new int[2];
            src.GetLocationInWindow(mine);
            if (target != null)
                target.GetLocationInWindow(other);
            else
                other[0] = other[1] = 0;
            int oy = mine[0] - other[0];
            int ox = mine[1] - other[1];

            // The input rect is copied, so the caller's rect is not changed.
            Rect n = new Rect(r);
            n.Offset(oy, ox);
            return n;
        }

        // Coords into a single parent
        public static Point ConvertToView(this View src, Point r, View target = null)
        {
            int[] mine = new int[2];
            int[] other = new int[2];
            src.GetLocationInWindow(mine);
            if (target != null)
                target.GetLocationInWindow(other);
            else
                other[0] = other[1] = 0;
            int oy = mine[0] - other[0];
            int ox = mine[1] - other[1];

            Point n = new Point(r);
            n.Offset(oy, ox);
            return n;
        }

        /// <summary>
        /// Runs at once when already on the UI thread, otherwise posts with a 1 ms delay; in both
        /// cases an exception is shown in a message box and does not propagate.
        /// </summary>
        public static void SafeInvoke(this View view, Action action)
        {
            if (!DrabelioApplication.InvokeRequired)
            {
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(e);
                }
            }
            else
                view.PostDelayed(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (System.Exception e)
                    {
                        MessageBox.Show(e);
                    }
                }, 1);
        }

        /// <summary>
        /// Like SafeInvoke, posted through the fragment's Top view, but the posted path calls
        /// Manager.Wait on the current activity before running the action; the direct path does
        /// not.
        /// </summary>
        public static void BeginSafeInvoke(this DrabelioFragment frag, Action action)
        {
            if (!DrabelioApplication.InvokeRequired)
            {
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(e);
                }
            }
            else
                frag.Top.PostDelayed(() =>
                {
                    try
                    {
                        DrabelioActivity.CurrentActivity.Manager.Wait();
                        action();
                    }
                    catch (System.Exception e)
                    {
                        MessageBox.Show(e);
                    }
                }, 1);
        }

        public static void BeginSafeInvoke(this DrabelioActivity activity, Action action)
        {
            if (!DrabelioApplication.InvokeRequired)
            {
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(e);
                }
            }
            else
                activity.Top.PostDelayed(() =>
                {
                    try
                    {
                        DrabelioActivity.CurrentActivity.Manager.Wait();
                        action();
                    }
                    catch (System.Exception e)
                    {
                        MessageBox.Show(e);
                    }
                }, 1);
        }

        /// <summary>
        /// Uses the colour from the shared Setup instance.
        /// </summary>
        public static void SetBackground(this View view)
        {
            view.SetBackground(Common.Setup.Instance.BackgroundColor);
        }

        /// <summary>
        /// Layers are stacked bottom to top: the solid colour, then the gradient if one is set,
        /// then the background image if it has a filename. A single layer is used directly and not
        /// wrapped in a LayerDrawable.
        /// </summary>
        public static void SetBackground(this View view, Common.Setup.Color color)
        {
            List<Android.Graphics.Drawables.Drawable> list = new List<Android.Graphics.Drawables.Drawable>();
            list.Add(new Android.Graphics.Drawables.ColorDrawable(color));
            if (Common.Setup.Instance.BackgroundGradient != null)
            {
                Color c1 = Common.Setup.Instance.BackgroundGradient.Start, c2 = Common.Setup.Instance.BackgroundGradient.End;
                var orient = Android.Graphics.Drawables.GradientDrawable.Orientation.TopBottom;
                // C# remainder keeps the sign, so negative angles are raised by 360; for example,
                // -30 becomes 330 and falls in the TlBr range.
                int angle = (Common.Setup.Instance.BackgroundGradient.Direction) % 360;
                while (angle < 0)
                    angle += 360;
                // Each orientation covers a 45-degree band centred on a multiple of 45, so 0 maps
                // to TopBottom, 90 to RightLeft and 180 to BottomTop.
                if (angle > 337 || angle <= 22)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.TopBottom;
                else if (angle > 22 && angle <= 67)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.TrBl;
                else if (angle > 67 && angle <= 112)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.RightLeft;
                else if (angle > 112 && angle <= 157)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.BrTl;
                else if (angle > 157 && angle <= 202)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.BottomTop;
                else if (angle > 202 && angle <= 247)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.BlTr;
                else if (angle > 247 && angle <= 292)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.LeftRight;
                else if (angle > 292 && angle <= 337)
                    orient = Android.Graphics.Drawables.GradientDrawable.Orientation.TlBr;
                var grad = new Android.Graphics.Drawables.GradientDrawable(orient, new int[] { c1, c2 });
                list.Add(grad);
            }
            if (Common.Setup.Instance.BackgroundImage != null && !String.IsNullOrEmpty(Common.Setup.Instance.BackgroundImage.Filename))
            {
                var img = new Controls.ScalingBitmapDrawable(Common.Setup.Instance.BackgroundImage);
                list.Add(img);
            }

            if (list.Count == 1)
                view.Background = list[0];
            else
            {
                Android.Graphics.Drawables.LayerDrawable ld = new Android.Graphics.Drawables.LayerDrawable(list.ToArray());
                view.Background = ld;
            }
        }
    }
}
