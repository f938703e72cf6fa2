/*
 * Shows a full-window overlay with a grid of selectable items grouped into sections, all supplied
 * through IPopupParent. The constructor adds the view, hidden, to the parent's popup window; Show
 * lays it over that window and makes it visible. OnLayout works out the column count and a pane
 * rectangle above the anchor, shifted sideways to stay within the window. Draw dims the window,
 * draws the pane with an arrow pointing at the anchor, has the parent draw each item, and records
 * each item's hit area in Targets. OnTouchEvent reads those areas on finger-up to report the
 * chosen item to the parent, and hides the panel.
 */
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
using static Common.Setup.Image;
using Lanlavo.Locale;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UI;
using Point = Android.Graphics.Point;
using Size = System.Drawing.Size;

namespace Controls
	{
	public class PopupPanel : View
		{
		/// <summary>
		/// Callbacks that give the panel the window to cover, the anchor point and layout hints,
		/// and the contents of each section. PopupDrawItem paints one item into a given rectangle,
		/// and PopupSelectItem reports a tapped item.
		/// </summary>
		public interface IPopupParent
			{
			ViewGroup PopupWindow();
			Point PopupAnchor();
			/// <summary>
			/// When true, Draw fills each column top to bottom before moving right; otherwise it
			/// fills rows left to right.
			/// </summary>
			bool PopupVertical();
			/// <summary>
			/// A value below 1 makes OnLayout fit as many columns as the width allows.
			/// </summary>
			int PopupMaxColumns();
			int PopupSectionCount();
			string PopupSectionLabel(int section);
			int PopupItemCount(int section);
			Size PopupItemSize();
			void PopupDrawItem(int section, int item, Rect rect, Canvas context);
			void PopupSelectItem(int section, int item);
			}

		private readonly IPopupParent _Parent;
		private Common.Setup.Font LabelFont;
		/// <summary>
		/// Twice FileEditor.Margin; EdgeMargin is half of it and ArrowHeight twice, so a
		/// FileEditor.Margin of 4 gives 8, 4 and 16.
		/// </summary>
		private static int Margin = FileEditor.Margin * 2;
		private int EdgeMargin = Margin / 2;
		private int ArrowHeight = Margin * 2;

		/// <summary>
		/// Columns, Anchor and PaneRect are set by OnLayout and read by Draw and OnTouchEvent.
		/// </summary>
		private int Columns;
		private Point Anchor;
		private Rect PaneRect;

		/// <summary>
		/// Hit area of one drawn item, with the section and item index to report when it is tapped.
		/// </summary>
		private class TargetNode
			{
			public Rect Rect;
			public int Section;
			public int Item;
			}
		/// <summary>
		/// Cleared and rebuilt on every Draw, so a tap that arrives before the first draw matches
		/// nothing.
		/// </summary>
		private readonly List<TargetNode> Targets = new List<TargetNode>();

		public PopupPanel(global::Android.Content.Context context, IPopupParent parent) : base(context)
			{
			SetBackgroundColor(new Android.Graphics.Color(0, 0, 0, 0xff));
			Visibility = ViewStates.Gone;
			LabelFont = new Common.Setup.Font(16, false, null, Common.Setup.Color.LightGray);
			// The panel attaches itself to the parent's window here, so Show only has to lay it
			// out and make it visible.
			_Parent = parent;
			_Parent.PopupWindow().AddView(this);
			}

		public void Show()
			{
			Rect bounds = _Parent.PopupWindow().GetBounds();
			// Covers the whole popup window; OnLayout, run by the layout pass, computes Columns,
			// Anchor and PaneRect from these bounds.
			Layout(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
			Visibility = ViewStates.Visible;
			// Requests a redraw, which rebuilds Targets for the current layout.
			Invalidate();
			}
		public void Hide()
			{
			// Only hides the view; Targets and PaneRect keep their last values.
			Visibility = ViewStates.Gone;
			}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
			// Compute ideal size
			int lw = (widthMeasureSpec & 0x3FFFFFFF);
			// A measure spec keeps the size in its low 30 bits and the mode in its top two bits.
			MeasureSpecMode wm = (MeasureSpecMode)(widthMeasureSpec & unchecked((int)0xC0000000));
			int lh = (heightMeasureSpec & 0x3FFFFFFF);
			MeasureSpecMode hm = (MeasureSpecMode)(heightMeasureSpec & unchecked((int)0xC0000000));

			Rect window = _Parent.PopupWindow().GetBounds();
			int width = window.Width();
			// Starts from the window width and takes the spec size when the mode is Exactly, or
			// AtMost with a smaller limit. For example, a 1080 window under AtMost 800 gives 800,
			// while Unspecified keeps 1080.
			if ( wm == MeasureSpecMode.Exactly || (wm == MeasureSpecMode.AtMost && width > lw) )
				{
				width = lw;
				}

			int height = window.Height();
			if ( hm == MeasureSpecMode.Exactly || (hm == MeasureSpecMode.AtMost && height > lh) )
				{
				height = lh;
				}

			SetMeasuredDimension(width, height);
			}

		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
			{
			Rect bounds = this.GetBounds();
			Size item = _Parent.PopupItemSize();
			int sectcount = _Parent.PopupSectionCount();
			int maxcolumns = _Parent.PopupMaxColumns();
			if ( maxcolumns < 1 )
				{
				// Each column takes item.Width + Margin. For example, bounds 1080, Margin 8,
				// EdgeMargin 4 and items 48 wide give (1080 - 8 - 8) / 56 = 19 columns.
				maxcolumns = (bounds.Width() - Margin - (EdgeMargin * 2)) / (item.Width + Margin);
				}
			// A narrow window, or an item wider than it, still gets one column.
			if ( maxcolumns < 1 )
				{
				maxcolumns = 1;
				}

			List<int> itemcounts = new List<int>();
			for ( int s = 0; s < sectcount; s++ )
				{
				itemcounts.Add(_Parent.PopupItemCount(s));
				}

			List<int> rows = new List<int>();
			for ( int s = 0; s < sectcount; s++ )
				{
				// Ceiling division gives the rows needed at maxcolumns, for example 7 items at 5
				// columns need 2 rows.
				rows.Add((itemcounts[s] + maxcolumns - 1) / maxcolumns);
				}

			List<int> columns = new List<int>();
			for ( int s = 0; s < sectcount; s++ )
				{
				// Spreads the items evenly over those rows, so 7 items in 2 rows use 4 columns
				// instead of 5 and 2. A section with 0 items gives 0 rows and 0 columns.
				columns.Add(rows[s] == 0 ? 0 : (itemcounts[s] + rows[s] - 1) / rows[s]);
				}

			// The widest section sets the width of the whole panel, and is never less than one
			// column.
			Columns = Math.Max(1, columns.DefaultIfEmpty(0).Max());

			// Get desired size
			Size panel = new Size((EdgeMargin * 2) + (Columns * (item.Width + Margin)) - Margin, (EdgeMargin * 2) + ArrowHeight);
			// Height starts with both edge margins and the arrow band. Each section then adds
			// either a label band of LineHeight + Margin or a plain Margin, followed by its rows,
			// where every row but the last carries a Margin gap. The width for 4 columns of 48
			// with Margin 8 and EdgeMargin 4 is 8 + 4 * 56 - 8 = 224.
			for ( int s = 0; s < sectcount; s++ )
				{
				if ( !String.IsNullOrEmpty(_Parent.PopupSectionLabel(s)) )
					{
					panel.Height += LabelFont.LineHeight + Margin;
					}
				else
					{
					panel.Height += Margin;
					}

				// Rows are recounted with the final Columns, which is also the column count Draw
				// derives from the pane width.
				int rws = (_Parent.PopupItemCount(s) + Columns - 1) / Columns;
				panel.Height += (rws * (item.Height + Margin)) - Margin;
				}

			Anchor = _Parent.PopupAnchor();

			// Centres the pane on the anchor with its bottom, the arrow tip included, at the
			// anchor's Y; only the horizontal position is adjusted below.
			Point pos = new Point(Anchor.X - panel.Width / 2, Anchor.Y - panel.Height);
			PaneRect = new Rect(pos.X, pos.Y, pos.X + panel.Width, pos.Y + panel.Height);

			// Make sure panel doesn't go off screen
			if ( PaneRect.Left < 0 )
				{
				// If the pane sticks out on the left, its left edge moves to the anchor, or the
				// pane is centred in the bounds if that does not fit. For example, with a width of
				// 224 and anchor X 50, pos.X is -62, and since 50 + 224 <= 1080 the pane starts at
				// 50, which puts the arrow at the left edge.
				if ( (Anchor.X + PaneRect.Width()) <= bounds.Right )
					{
					PaneRect.OffsetTo(Anchor.X, PaneRect.Top);
					}
				else
					{
					PaneRect.OffsetTo((bounds.Width() - PaneRect.Width()) / 2, PaneRect.Top);
					}
				}
			else if ( PaneRect.Right > bounds.Right )
				{
				// The same as above, mirrored for a pane that sticks out on the right: its right
				// edge moves to the anchor, or the pane is centred.
				if ( (Anchor.X - PaneRect.Width()) >= 0 )
					{
					PaneRect.OffsetTo(Anchor.X - PaneRect.Width(), PaneRect.Top);
					}
				else
					{
					PaneRect.OffsetTo((bounds.Width() - PaneRect.Width()) / 2, PaneRect.Top);
					}
				}
			}

		public override void Draw(Android.Graphics.Canvas canvas)
			{
			Paint paint = new Paint();

			// A copy, because the inset and the Top advances below must not change PaneRect, which
			// OnTouchEvent still uses.
			Rect pane = new Rect(PaneRect);

			// Dimmer
			canvas.DrawColor(new Android.Graphics.Color(0, 0, 0, 128));

			// Draw panel
			pane.Bottom -= ArrowHeight;
			// The pane body leaves out the arrow band at the bottom. The path runs up the left
			// side, across the top and down the right side, then back along the bottom through the
			// arrow to the anchor.
			Path panel = new Path();
			panel.MoveTo(pane.Left, pane.Bottom);
			panel.LineTo(pane.Left, pane.Top);
			panel.LineTo(pane.Right, pane.Top);
			panel.LineTo(pane.Right, pane.Bottom);

			// Overlap fix
			if ( Anchor.X - ArrowHeight <= pane.Left )
				{
				// The anchor is within ArrowHeight of the left edge, so a full triangle would
				// leave the pane. The path goes from the right-hand base point to the tip, and
				// Close brings it back to the bottom-left corner, which makes a one-sided arrow.
				panel.LineTo(Anchor.X + ArrowHeight, pane.Bottom);
				panel.LineTo(Anchor.X, pane.Bottom + ArrowHeight);
				}
			else if ( Anchor.X + ArrowHeight >= pane.Right )
				{
				// The mirrored case: the path goes from the bottom-right corner straight to the
				// tip, then to the left-hand base point.
				panel.LineTo(Anchor.X, pane.Bottom + ArrowHeight);
				panel.LineTo(Anchor.X - ArrowHeight, pane.Bottom);
				}
			else
				{
				// Normal case: a symmetric triangle 2 * ArrowHeight wide whose tip lies
				// ArrowHeight below the pane body.
				panel.LineTo(Anchor.X + ArrowHeight, pane.Bottom);
				panel.LineTo(Anchor.X, pane.Bottom + ArrowHeight);
				panel.LineTo(Anchor.X - ArrowHeight, pane.Bottom);
				}
			panel.Close();

			paint.Color = Android.Graphics.Color.White;
			paint.SetStyle(Paint.Style.Fill);
			canvas.DrawPath(panel, paint);
			paint.Color = Android.Graphics.Color.DarkGray;
			paint.SetStyle(Paint.Style.Stroke);
			// Stroke width is 2 density units rounded up, so a density of 2.625 gives
			// Ceiling(5.25) = 6 pixels.
			paint.StrokeWidth = (float)Math.Ceiling(2.0f * DrabelioApplication.DeviceDensity);
			paint.StrokeJoin = Paint.Join.Round;
			canvas.DrawPath(panel, paint);

			// Draw contents
			Targets.Clear();
			// From here pane.Top moves down through each section as it is drawn, matching the
			// heights OnLayout added up.
			pane.Inset(EdgeMargin, EdgeMargin);
			int sectcount = _Parent.PopupSectionCount();
			for ( int s = 0; s < sectcount; s++ )
				{
				string label = _Parent.PopupSectionLabel(s);
				if ( !String.IsNullOrEmpty(label) )
					{
					// The label band is LabelFont.LineHeight + Margin tall, the same amount
					// OnLayout reserved for it.
					Rect labelrect = new Rect(pane.Left, pane.Top, pane.Right, pane.Top + LabelFont.LineHeight + Margin);
					Paint textpaint = new Paint();
					textpaint.Color = Android.Graphics.Color.Gray;
					textpaint.SetStyle(Paint.Style.FillAndStroke);
					textpaint.SetTypeface((Typeface)LabelFont);
					textpaint.TextSize = (float)Math.Ceiling(LabelFont.Size * DrabelioApplication.DeviceDensity);
					canvas.DrawText(label, labelrect, textpaint, CanvasExtensions.Align.Center, CanvasExtensions.Align.Center);
					pane.Top += labelrect.Height();
					}
				else
					{
					pane.Top += Margin;
					}

				bool vertical = _Parent.PopupVertical();

				Size item = _Parent.PopupItemSize();
				Point origin = new Point(pane.Left, pane.Top);

				int items = _Parent.PopupItemCount(s);
				// The inner width is Columns * (item.Width + Margin) - Margin, so adding Margin
				// back and dividing gives Columns again: (216 + 8) / 56 = 4.
				int columns = (pane.Width() + Margin) / (item.Width + Margin);
				// A section with 0 items gets 0 rows, and the loop below draws nothing for it.
				int rows = (items + columns - 1) / columns;

				for ( var i = 0; i < items; i++ )
					{
					int col;
					int row;
					if ( vertical )
						{
						// In column-first order, 7 items in 2 rows put item 5 at column 2, row 1.
						// In row-first order with 4 columns, item 5 goes to row 1, column 1.
						col = i / rows;
						row = i - (col * rows);
						}
					else
						{
						row = i / columns;
						col = i - (row * columns);
						}
					Point point = new Point(origin.X + col * (item.Width + Margin), origin.Y + row * (item.Height + Margin));
					Rect rect = new Rect(point.X, point.Y, point.X + item.Width, point.Y + item.Height);
					_Parent.PopupDrawItem(s, i, rect, canvas);

					// Enlarges the hit area by half a Margin on every side, so the gaps between
					// neighbouring items are split between them and taps in a gap still count.
					rect.Inset(-Margin / 2, -Margin / 2);
					Targets.Add(new TargetNode() { Rect = rect, Section = s, Item = i });
					}

				int height = rows * (item.Height + Margin) - Margin;
				pane.Top += height;
				}
			}

		public override bool OnTouchEvent(MotionEvent e)
			{
			// Only finger-up acts; returning true consumes every other event too, so touches never
			// reach the views underneath.
			if ( e.Action == MotionEventActions.Up )
				{
				Point hit = new Point((int)e.GetX(), (int)e.GetY());
				// PaneRect includes the arrow band, so a release there counts as inside the panel.
				if ( !PaneRect.Contains(hit.X, hit.Y) )
					{
					Hide();
					}
				else
					{
					// A release inside the pane but on no target does nothing and leaves the panel
					// open.
					foreach ( TargetNode node in Targets )
						{
						if ( node.Rect.Contains(hit.X, hit.Y) )
							{
							_Parent.PopupSelectItem(node.Section, node.Item);
							Hide();
							}
						}
					}
				}
			return true;
			}
		}
	}
