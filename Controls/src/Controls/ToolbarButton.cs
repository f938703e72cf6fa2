/*
 * Icon-only toolbar button: shows the item's icon scaled to fit on a transparent background,
 * tinted with the shared TintColor, and passes itself to the item's Invoke on each click.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Graphics;
using UI;

namespace Controls
{
	public class ToolbarButton : ImageButton
	{
		public static Android.Graphics.Color TintColor = new Android.Graphics.Color(0x24, 0x53, 0x7d);
		MenuItem _item;

		public ToolbarButton(Context context, MenuItem item)
			: base(context)
		{
			_item = item;

			SetBackgroundColor(Android.Graphics.Color.Transparent);
			SetImageResource(_item.IconId);
			SetScaleType(ScaleType.FitCenter);
			SetPadding(0, 0, 0, 0);
			SetColorFilter(TintColor);

			Click += delegate(object sender, EventArgs e) {
				_item.Invoke (this);
			};
		}
	}
}
