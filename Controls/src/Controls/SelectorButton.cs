/*
 * Toolbar button that opens a PopupPanel when clicked and acts as that panel's IPopupParent.
 * Subclasses supply the sections, labels, item counts, item drawing and selection handling. The
 * defaults cover the parent view group, anchor the arrow at the top centre of the button, use
 * ToolSize squares for items, fit columns to the width and fill rows first. The popup is created
 * on the first click, reused after that, and released in Dispose.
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
	public abstract class SelectorButton : View, PopupPanel.IPopupParent
		{
		/// <summary>
		/// View group the button sits in; the popup attaches to it, and SelectorTool passes it on
		/// to Tool.OnLayout.
		/// </summary>
		protected ViewGroup _Parent;

		public PopupPanel Popup
			{
			get;
			protected set;
			}

		protected static int ToolSize = FileEditor.ToolSize;
		protected static int Radius = FileEditor.Radius;
		protected static int Margin = FileEditor.Margin;

		protected SelectorButton(ViewGroup parent) : base(parent.Context)
			{
			_Parent = parent;

			SetBackgroundColor(Color.Transparent);

			Clickable = true;
			// Clickable must be set for Click to fire and open the popup.
			Click += OnClick;
			}

		protected override void Dispose(bool disposing)
			{
			// Releases the popup and drops both references before the base View is disposed.
			if ( Popup != null )
				{
				Popup.Dispose();
				}
			Popup = null;
			_Parent = null;

			base.Dispose(disposing);
			}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
			// Compute ideal size
			int lw = (widthMeasureSpec & 0x3FFFFFFF);
			MeasureSpecMode wm = (MeasureSpecMode)(widthMeasureSpec & unchecked((int)0xC0000000));
			int width = ToolSize;
			// Asks for a ToolSize square unless the spec forces an exact size or caps it lower,
			// for example AtMost 40 with a ToolSize of 48 gives 40.
			if ( wm == MeasureSpecMode.Exactly || (wm == MeasureSpecMode.AtMost && width > lw) )
				{
				width = lw;
				}

			int lh = (heightMeasureSpec & 0x3FFFFFFF);
			MeasureSpecMode hm = (MeasureSpecMode)(heightMeasureSpec & unchecked((int)0xC0000000));
			int height = ToolSize;
			if ( hm == MeasureSpecMode.Exactly || (hm == MeasureSpecMode.AtMost && height > lh) )
				{
				height = lh;
				}

			SetMeasuredDimension(width, height);
			}

		void OnClick(object sender, EventArgs e)
			{
			// Created once per button, because the PopupPanel constructor adds the panel to
			// PopupWindow().
			if ( Popup == null )
				{
				Popup = new PopupPanel(Context, this);
				}

			Popup.Show();
			}

		#region PopupPanel.IPopupParent

		public virtual ViewGroup PopupWindow()
			{
			return _Parent;
			}

		public virtual Android.Graphics.Point PopupAnchor()
			{
			// Top centre of the button, converted into the parent's coordinates, so the arrow tip
			// touches the button's top edge.
			Point anchor = new Point(this.GetBounds().Width() / 2, 0);
			anchor = ViewExtensions.ConvertToView(this, anchor, _Parent);
			return anchor;
			}

		public virtual Size PopupItemSize()
			{
			return new Size(ToolSize, ToolSize);
			}

		public virtual int PopupMaxColumns()
			{
			// -1 lets PopupPanel fit as many columns as the window width allows.
			return -1;
			}

		public virtual bool PopupVertical()
			{
			return false;
			}

		public abstract int PopupSectionCount();
		public abstract string PopupSectionLabel(int section);
		public abstract int PopupItemCount(int section);
		public abstract void PopupDrawItem(int section, int item, Rect rect, Android.Graphics.Canvas canvas);
		public abstract void PopupSelectItem(int section, int item);

		#endregion
		}
	}
