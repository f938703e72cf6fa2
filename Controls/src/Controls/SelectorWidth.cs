/*
 * Toolbar button that shows the current line width as a horizontal stroke. Its popup offers the
 * entries of Widths in a single column of wide, short items. The chosen width and the stroke
 * colour are static, so every instance shares them. DrawLine scales a width to pixels and is used
 * both for the button and for each popup item.
 */
using static Common.Setup;
using static Common.Setup.Image;
using Lanlavo.Locale;
using System;
using System.Drawing;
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
using UI;
using Color = Android.Graphics.Color;
using Point = Android.Graphics.Point;
using Size = System.Drawing.Size;

namespace Controls
	{
	public class SelectorWidth : SelectorButton
		{
		/// <summary>
		/// Static colour used for every line this class draws.
		/// </summary>
		public static Color Color = new Color(0, 0, 0);
		public static int _Width = 1;
		/// <summary>
		/// Widths are in density units; DrawLine scales them to pixels.
		/// </summary>
		private static int[] Widths = { 1, 2, 3, 4, 6, 8, 10, 15 };

		public SelectorWidth(ViewGroup parent) : base(parent)
			{
			}

		public override void Draw(Canvas canvas)
			{
			Rect rect = this.GetBounds();
			rect.Inset((rect.Width() - ToolSize) / 2, (rect.Height() - ToolSize) / 2);

			// Linewidth
			DrawLine(canvas, rect, _Width);

			base.Draw(canvas);
			}

		public void DrawLine(Canvas canvas, Rect rect, int line_width)
			{
			// Scales to pixels and rounds up, so 3 at density 2.625 gives Ceiling(7.875) = 8.
			line_width = (int)Math.Ceiling(line_width * DrabelioApplication.DeviceDensity);
			Paint paint = new Paint(PaintFlags.AntiAlias);
			paint.Color = Color;
			paint.StrokeWidth = line_width;
			paint.SetStyle(Paint.Style.Stroke);
			paint.StrokeCap = Paint.Cap.Round;

			// Each end is inset by half the stroke plus one pixel, so the round caps stay inside
			// the rectangle; with rect.Left 0 and a width of 8, the line starts at x = 5.
			Point pos1 = new Point(rect.Left + line_width / 2 + 1, rect.Top + rect.Height() / 2);
			Point pos2 = new Point(rect.Right - line_width / 2 - 1, pos1.Y);
			canvas.DrawLine(pos1.X, pos1.Y, pos2.X, pos2.Y, paint);
			}

		#region PopupPanel.IPopupParent

		public override int PopupSectionCount()
			{
			return 1;
			}

		public override string PopupSectionLabel(int section)
			{
			return Res.LabelLineWidth;
			}

		public override int PopupItemCount(int section)
			{
			return Widths.Length;
			}

		public override void PopupDrawItem(int section, int item, Rect rect, Canvas canvas)
			{
			DrawLine(canvas, rect, Widths[item]);
			}

		public override void PopupSelectItem(int section, int item)
			{
			// The item comes from PopupPanel's targets, so it lies within Widths.
			_Width = Widths[item];
			Invalidate();
			}

		public override int PopupMaxColumns()
			{
			// A single column stacks the widths from top to bottom.
			return 1;
			}

		public override Size PopupItemSize()
			{
			// Items are four ToolSize wide and half a ToolSize tall, to leave room for long
			// strokes.
			return new Size(ToolSize * 4, ToolSize / 2);
			}

		#endregion
		}
	}
