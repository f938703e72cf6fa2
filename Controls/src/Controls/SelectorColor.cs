/*
 * Toolbar button that shows the current foreground and background colours as two overlapping
 * squares, with transparent drawn as a checkerboard. Its popup has four sections: grayscale and
 * colours for the foreground (0 and 1), then the same for the background (2 and 3). Only sections
 * 0 and 2 have labels. PopupSelectItem writes the chosen colour into static fields, so every
 * instance shares and displays the same pair.
 */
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
using static Common.Setup;
using static Common.Setup.Image;
using Lanlavo.Locale;
using System;
using System.Drawing;
using UI;
using Color = Android.Graphics.Color;
using Bitmap = Android.Graphics.Bitmap;

namespace Controls
	{
	public class SelectorColor : SelectorButton
		{
		/// <summary>
		/// Checker tile size in density units, before scaling.
		/// </summary>
		private static int CheckSize = 4;
		private static int BorderWidth = (int)Math.Ceiling(1.0f * DrabelioApplication.DeviceDensity);
		/// <summary>
		/// With a ToolSize of 48 and density 2, BorderWidth is 2, ColorSize is 36 and Offset is 10.
		/// The background square then spans 10 to 46 and the foreground square 2 to 38.
		/// </summary>
		private static int ColorSize = ToolSize * 3 / 4;
		private static int Offset = ToolSize - ColorSize - BorderWidth;

		/// <summary>
		/// Static, so these colours are shared by every instance and readable from outside the
		/// class.
		/// </summary>
		public static Color _Foreground = new Color(255, 0, 0);
		public static Color _Background = Color.Transparent;

		/// <summary>
		/// The Transparent entry is drawn as a checkerboard instead of a solid fill.
		/// </summary>
		private static Color[] Grayscale = { Color.Transparent, new Color(255, 255, 255), new Color(192, 192, 192), new Color(128, 128, 128), new Color(64, 64, 64), new Color(0, 0, 0) };
		private static Color[] Colors = { new Color(255, 0, 0), new Color(255, 128, 0), new Color(255, 255, 0), new Color(128, 255, 0), new Color(0, 255, 0), new Color(0, 255, 128), new Color(0, 255, 255), new Color(0, 128, 255), new Color(0, 0, 255), new Color(128, 0, 255), new Color(255, 0, 255), new Color(255, 0, 128) };

		/// <summary>
		/// Built on the first transparent draw and reused for every one after that.
		/// </summary>
		private Bitmap Checker;
		private BitmapShader CheckerShader;

		public SelectorColor(ViewGroup parent) : base(parent)
			{
			}

		public override void Draw(Canvas canvas)
			{
			Rect rect = this.GetBounds();
			// Reduces the bounds to a centred ToolSize square.
			rect.Inset((rect.Width() - ToolSize) / 2, (rect.Height() - ToolSize) / 2);

			// Background color indicator
			Rect brect = new Rect(Offset, Offset, Offset + ColorSize, Offset + ColorSize);
			brect = brect.FindPosition(rect, false, false, PositionType.BottomRight);

			// The background is drawn first, so the foreground square drawn next covers it where
			// they overlap.
			DrawColor(canvas, brect, _Background);

			// Foreground color indicator
			brect = new Rect(BorderWidth, BorderWidth, BorderWidth + ColorSize, BorderWidth + ColorSize);
			brect = brect.FindPosition(rect, false, false, PositionType.TopLeft);

			DrawColor(canvas, brect, _Foreground);

			base.Draw(canvas);
			}

		public void DrawColor(Canvas canvas, Rect rect, Color color)
			{
			// A solid colour is filled with a stroke of BorderWidth and then outlined in black.
			if ( color != Color.Transparent )
				{
				Paint paint = new Paint(PaintFlags.AntiAlias);
				paint.SetStyle(Paint.Style.FillAndStroke);
				paint.Color = color;
				paint.StrokeCap = Paint.Cap.Round;
				paint.StrokeWidth = BorderWidth;
				canvas.DrawRect(rect, paint);

				paint.SetStyle(Paint.Style.Stroke);
				paint.Color = Color.Black;
				canvas.DrawRect(rect, paint);
				}
			else
				{
				// Create checker board...
				if ( Checker == null || CheckerShader == null )
					{
					// Scales the tile size and rounds it up, then clears the lowest bit so the two
					// halves are equal. For example, 4 * 2.625 = 10.5 becomes 11, then 10, giving
					// 5-pixel squares.
					int size = ((int)Math.Ceiling(CheckSize * DrabelioApplication.DeviceDensity) & 0xFE);
					Checker = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888);

					Rect crect = new Rect(0, 0, size, size);
					Paint cpaint = new Paint();
					cpaint.Color = Color.White;
					cpaint.SetStyle(Paint.Style.Fill);
					Canvas ccanvas = new Canvas(Checker);
					ccanvas.DrawRect(crect, cpaint);

					// A white tile with grey top-left and bottom-right quarters turns into a
					// checkerboard when the shader repeats it on both axes.
					cpaint.Color = Color.Gray;
					crect = new Rect(0, 0, size / 2, size / 2);
					ccanvas.DrawRect(crect, cpaint);
					crect = new Rect(size / 2, size / 2, size, size);
					ccanvas.DrawRect(crect, cpaint);

					CheckerShader = new BitmapShader(Checker, Shader.TileMode.Repeat, Shader.TileMode.Repeat);
					}

				// The checker fill comes from the shader, and a separate black border paint
				// follows so the outline matches the opaque case.
				Paint paint = new Paint(PaintFlags.AntiAlias);
				paint.SetStyle(Paint.Style.Fill);
				paint.SetShader(CheckerShader);
				canvas.DrawRect(rect, paint);

				paint = new Paint(PaintFlags.AntiAlias);
				paint.StrokeCap = Paint.Cap.Round;
				paint.StrokeWidth = BorderWidth;
				paint.SetStyle(Paint.Style.Stroke);
				paint.Color = Color.Black;
				canvas.DrawRect(rect, paint);
				}
			}

		#region PopupPanel.IPopupParent

		public override int PopupSectionCount()
			{
			return 4;
			}

		public override string PopupSectionLabel(int section)
			{
			switch ( section )
				{
				case 0:
					// Sections 1 and 3 return an empty label, so PopupPanel puts only a Margin gap
					// above them.
					return Res.LabelForeground;
				case 2:
					return Res.LabelBackground;
				}
			return "";
			}

		public override int PopupItemCount(int section)
			{
			// Sections 0 and 2 list the 6 grayscale entries; any other section lists the 12
			// colours.
			switch ( section )
				{
				case 0:
				case 2:
					return Grayscale.Length;
				}
			return Colors.Length;
			}

		private Color GetColor(int section, int item)
			{
			switch ( section )
				{
				case 0:
				case 2:
					// Uses the same section-to-palette mapping as PopupItemCount.
					return Grayscale[item];
				}
			return Colors[item];
			}

		public override void PopupDrawItem(int section, int item, Rect rect, Canvas canvas)
			{
			// This shrinks the caller's Rect, which PopupPanel then enlarges for its hit target,
			// so colour targets end up BorderWidth smaller on each side than those of other items.
			rect.Inset(BorderWidth, BorderWidth);
			DrawColor(canvas, rect, GetColor(section, item));
			}

		public override void PopupSelectItem(int section, int item)
			{
			// Sections 0 and 1 set the foreground colour; sections 2 and 3 set the background
			// colour.
			if ( section == 0 || section == 1 )
				{
				_Foreground = GetColor(section, item);
				}
			else
				{
				_Background = GetColor(section, item);
				}

			Invalidate();
			}
		#endregion
		}
	}
