// Part of the Syncfusion stand-ins (data grid, schedule): tells a second tap on the same item within
// the double-tap time from a single tap, as the controls' gesture detectors do.
namespace Syncfusion.StandIn
{
    internal sealed class TapTracker
    {
        private const long DoubleTapTimeout = 300;
        private object lastItem;
        private long lastTime = long.MinValue;

        /// <summary>True when this tap on the item is the second of a double tap.</summary>
        public bool IsDoubleTap(object item)
        {
            long now = Android.OS.SystemClock.UptimeMillis();
            bool isDouble = item != null && Equals(item, lastItem) && now - lastTime <= DoubleTapTimeout;
            lastItem = isDouble ? null : item;
            lastTime = now;
            return isDouble;
        }
    }
}
