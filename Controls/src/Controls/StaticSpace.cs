/*
 * Provides an empty control whose only role is to report a fixed minimum height to the form
 * layout.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Widget;
using Android.Content.Res;
using Common;
using UI;

namespace Controls
{
    public class StaticSpace : ControlBase
    {
        private int _Height;
        protected override int SuggestedMinimumHeight
        {
            get
            {
                return _Height;
            }
        }

        public StaticSpace(Android.Content.Context context, int height, bool nostretch)
            : base(context, new Common.StaticControlData())
        {
            // The height is scaled by device density and clamped at 0, so a negative input yields
            // no space.
            _Height = Math.Max(0, (int)(height * UI.DrabelioApplication.DeviceDensity));
            IsStretchable = !nostretch;
        }
    }
}
