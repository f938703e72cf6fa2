/*
 * Toolbar button that shows the current font size as a number and opens a single labelled column
 * of sizes to choose from. The size list comes from Common.Range, running from SmallSize to
 * LargeSize in StepSize steps. The list and the selected index are static, so the first instance
 * builds them and every instance shares them. Picking an item stores its index and redraws the
 * button.
 */
using static Common.Setup.Image;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Common;
using static Common.Setup;
using UI;
using Color = Android.Graphics.Color;
using Size = System.Drawing.Size;

namespace Controls
	{
	public class SelectorFont : SelectorButton
		{
		private const int StepSize = 2;
		private const int SmallSize = 10;
		private const int LargeSize = 38;

		private const int SystemSize = 18;

		/// <summary>
		/// -1 until the first constructor runs; shared by all instances.
		/// </summary>
		private static int SizeIndex = -1;
		private static List<int> Sizes = new List<int>();

		public int Size
			{
			get
				{
				// Any index outside the list falls back to SystemSize.
				if ( SizeIndex >= 0 && SizeIndex < Sizes.Count )
					{
					return Sizes[SizeIndex];
					}

				return SystemSize;
				}
			}

		public SelectorFont(ViewGroup parent) : base(parent)
			{
			// Only the first instance fills the list; later instances reuse it.
			if ( Sizes.Count == 0 )
				{
				foreach ( int size in new Common.Range(SmallSize, LargeSize, StepSize) )
					{
					Sizes.Add(size);
					}
				// Starts on SystemSize when the range contains it, otherwise on the first size.
				SizeIndex = Sizes.IndexOf(SystemSize);
				if ( SizeIndex < 0 )
					{
					SizeIndex = 0;
					}
				}
			}

		public override void Draw(Canvas canvas)
			{
			Rect rect = this.GetBounds();

			string label = Size.ToString();

			Paint paint = new Paint(PaintFlags.AntiAlias);
			paint.Color = Color.Black;
			// The label is always drawn at the system text size, not at the selected size.
			paint.TextSize = SystemSize * DrabelioApplication.DeviceDensity;
			paint.SetStyle(Paint.Style.FillAndStroke);
			paint.SetTypeface(Android.Graphics.Typeface.Default);
			canvas.DrawText(label, rect, paint, CanvasExtensions.Align.Center, CanvasExtensions.Align.Center);

			base.Draw(canvas);
			}

		#region PopupPanel.IPopupParent

		public override int PopupSectionCount()
			{
			return 1;
			}

		public override bool PopupVertical()
			{
			// Fills the column top to bottom, so the sizes read downwards in order.
			return true;
			}

		public override string PopupSectionLabel(int section)
			{
			return Lanlavo.Locale.Res.LabelSize;
			}

		public override Size PopupItemSize()
			{
			// For example, density 2 gives items ToolSize wide and Ceiling(18 * 2 * 1.5) = 54
			// pixels tall.
			return new Size(ToolSize, (int)Math.Ceiling(SystemSize * DrabelioApplication.DeviceDensity * 1.5));
			}

		public override int PopupItemCount(int section)
			{
			return Sizes.Count;
			}

		public override void PopupDrawItem(int section, int item, Rect rect, Canvas canvas)
			{
			// The current size is outlined in grey.
			bool selected = item == SizeIndex;
			Paint paint = new Paint(PaintFlags.AntiAlias);
			paint.Color = Color.Black;
			paint.TextSize = SystemSize * DrabelioApplication.DeviceDensity;
			paint.SetStyle(Paint.Style.FillAndStroke);
			paint.SetTypeface(Android.Graphics.Typeface.Default);
			canvas.DrawTextBlock(Sizes[item].ToString(), rect, paint, CanvasExtensions.VAlign.Center, CanvasExtensions.Align.Center);

			if ( selected )
				{
				paint.SetStyle(Paint.Style.Stroke);
				paint.Color = Color.Gray;
				paint.StrokeWidth = 1;
				canvas.DrawRect(rect, paint);
				}
			}

		public override void PopupSelectItem(int section, int item)
			{
			// The item comes from PopupPanel's targets, so it indexes within Sizes.
			SizeIndex = item;
			Invalidate();
			}
		#endregion
		}
	}
