/*
 * Shows sectioned data as a scrolling list in which each section is a header row followed by one
 * row of cells that wraps into columns. Grid builds a bordered GridCtrl holding a GridListView and
 * an optional toolbar; the list's GridAdapter maps list positions to section headers and section
 * bodies. For each body, the adapter fills a GridSection that creates one Cell per item, and each
 * cell gets the Grid as its parent. Clicks select or reset an item through Data and then reload
 * the adapter. GridSection measures and lays out its cells with the same column arithmetic, so the
 * two methods must change together.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Common;
using Global;
using UI;
using Views.Util;

namespace Controls
{
	public class Grid<Cell, DataType> : ControlBase, IGridCellParent<DataType>
		where Cell : ViewGroup, IGridCell<DataType>, new()
		where DataType : DataTypeBase
	{
		/// <summary>
		/// Source of sections, titles and items; the adapter and every GridSection read it
		/// directly, so a reload always reflects its current state.
		/// </summary>
		public IGrid<DataType> Data;

		/// <summary>
		/// Width each cell column is planned for when GridSection works out how many columns fit;
		/// ItemHeight is also the list's minimum height.
		/// </summary>
		public int ItemWidth { get; protected set; }
		public int ItemHeight { get; protected set; }
		
		protected GridCtrl GridControl;

		/// <summary>
		/// Header styling, read by each HeaderView only in its constructor, so changes after a
		/// header is created do not reach it.
		/// </summary>
		protected Drawable HeaderBackground;
		protected Setup.Color HeaderTextColor;
		protected Setup.Font HeaderTextFont;
		protected int HeaderTextSize;
		
		//----------------------------------------------------------------------

		protected override int SuggestedMinimumHeight
		{
			// Forwards to the inner control, which sums list and toolbar heights.
			get { return GridControl.MinimumHeight; }
		}

		public Grid(Context context, IGrid<DataType> data, MenuItem[] items, float tablet_scale, Android.Graphics.Color background_color, Android.Graphics.Color header_background)
			: base(context, data)
		{
			Data = data;
			DontInterceptTouch = true;
			IsStretchable = true;
			
			NoAutoLabelWidth = true;
			Orientation = Orientation.Vertical;

			HeaderBackground = CreateGradient(header_background, 0.6f, false, false, false);
			HeaderTextColor = Common.Setup.Color.ReallyDarkGray;
			HeaderTextFont = Setup.Instance.GridHeaderFont;
			HeaderTextSize = HeaderTextFont.Size;
			
			// Only the header text is scaled on tablets; cell size comes from Data unchanged.
			if (DrabelioApplication.IsTablet)
			{
				HeaderTextSize = (int)(HeaderTextSize * tablet_scale);
			}
			
			ItemWidth = data.GetItemWidth();
			ItemHeight = data.GetItemHeight();
			
			// The label is added before GridControl, so it sits above the grid in this vertical
			// layout, and only when the title is non-empty.
			var s = Data.GetLabel();
			if (!string.IsNullOrEmpty(s))
			{
				Label = new TextView(context);
				Label.Text = s;
				Label.SetTextColor(Setup.Instance.FieldLabelFont.Color);
				Label.SetTextSize(Android.Util.ComplexUnitType.Sp, (float)Setup.Instance.GroupboxFont.Size);
				Label.SetTypeface(Setup.Instance.GroupboxFont, Setup.Instance.GroupboxFont);
				AddView(Label, LayoutParams.WrapContent, LayoutParams.WrapContent);
			}
			GridControl = new GridCtrl(context, this, items, background_color);
			AddView(GridControl, LayoutParams.MatchParent, LayoutParams.MatchParent);
			SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);
		}
	
		//----------------------------------------------------------------------

		public void ReloadData()
		{
			GridControl.ReloadData();
		}
		
		public override bool Refresh(int level = 0)
		{
			GridControl.ReloadData();
			SetBackgroundColor(IsEnabled ? Constants.NormalFieldBackground : Setup.Instance.ReadonlyBackgroundColor);		
			return base.Refresh(level);
		}
		
		/// <summary>
		/// Does nothing while the control is disabled; otherwise selects the item, rebuilds the
		/// list and refreshes.
		/// </summary>
		public void DoOnClick(int section, int row, DataType data)
		{
			if (!IsEnabled) 
			{
				return;
			}
			Data.SelectItem(section, row);
			GridControl.ReloadData();
			// Calls the base Refresh directly, so this class's override does not reload the list a
			// second time.
			base.Refresh();
		}
		
		public void DoOnLongClick(int section, int row, DataType data)
		{
			if (!IsEnabled) 
			{
				return;
			}
			// Long press clears the item instead of selecting it, with the same disabled check and
			// refresh order as DoOnClick.
			Data.ResetItem(section, row);
			GridControl.ReloadData();
			base.Refresh();
		}

		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
		//----------------------------------------------------------------------
	
		public class GridCtrl : LinearLayout
		{
			/// <summary>
			/// Bordered container that stacks the list above an optional toolbar.
			/// </summary>
			protected GridListView _Grid;
			protected Toolbar _toolbar;
			
			//----------------------------------------------------------------------
		
			protected override int SuggestedMinimumHeight
			{
				get 
				{
					var h = 0;
					if (_Grid != null)
					{
						h += _Grid.MinimumHeight;
					}
					if (_toolbar != null)
					{
						h += _toolbar.MinimumHeight;
					}
					// The summed height is capped at the larger device dimension, so a tall grid
					// never asks for more than one screen.
					h = Math.Min(h, Math.Max(DrabelioApplication.DeviceHeight, DrabelioApplication.DeviceWidth));
					return h;
				}
			}
		
			public override int MinimumHeight {
				get { return SuggestedMinimumHeight; }
			}

			public GridCtrl(Context context, Grid<Cell, DataType> parent, MenuItem[] items, Color background_color)
				: base(context)
			{
				Orientation = Orientation.Vertical;
				ShapeDrawable fill = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
				fill.Paint.Color = background_color;
				fill.Paint.SetStyle(Paint.Style.Fill);
				
				ShapeDrawable border = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
				border.Paint.Color = Constants.TableBorder;
				border.Paint.SetStyle(Paint.Style.Stroke);
				border.Paint.StrokeWidth = 2;
				
				// Fill layered under a 2-pixel stroke; the 2-pixel padding below keeps the
				// children from covering the border.
				Background = new LayerDrawable(new Drawable[] { fill, border });
				SetPadding(2,2,2,2);

				_Grid = new GridListView(context, parent);
				// Weight 1 lets the list take the height left over after the toolbar, which wraps
				// its content.
				var p = new LayoutParams(LayoutParams.MatchParent, _Grid.MinimumHeight);
				p.Weight = 1;
				AddView(_Grid, p);
				// The toolbar exists only when menu items are given; otherwise _toolbar stays null
				// and adds nothing to the minimum height.
				if (items != null && items.Length > 0)
				{
					_toolbar = new Toolbar(context, items, 0);
					p = new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
					AddView(_toolbar, p);
				}
			}
			
			public void ReloadData()
			{
				_Grid.Reload();
			}
		}
		
		//----------------------------------------------------------------------
		
		public class GridListView : ListView
		{
			Grid<Cell, DataType> _Parent;
			GridAdapter _Adapter;
		
			protected override int SuggestedMinimumHeight
			{
				get { return _Parent.ItemHeight; }
			}
		
			public override int MinimumHeight {
				get { return SuggestedMinimumHeight; }
			}

			public GridListView(Context context, Grid<Cell, DataType> parent)
				: base(context)
			{
				_Parent = parent;
				_Adapter = new GridAdapter(parent);
				Adapter = _Adapter;
				DividerHeight = 0;
				// A transparent selector hides the list's own press highlight.
				this.SetSelector(Android.Resource.Color.Transparent);
			}
			
			public void Reload()
			{
				_Adapter.Reload();
				RefreshDrawableState();
				Invalidate();
			}
		}

		public class GridAdapter : BaseAdapter
		{
			Grid<Cell, DataType> _parent;
			
			bool no_first_header; /// if the first section has no header
			int section_count;

			public GridAdapter(Grid<Cell, DataType> parent)
			{
				_parent = parent;
				Reload(false);
			}
			
			/// <summary>
			/// Re-reads the section count and whether section 0 has a title; the constructor passes
			/// false because no observer is registered yet.
			/// </summary>
			public void Reload(bool notify = true)
			{
				section_count = _parent.Data.NumberOfSections();
				if (section_count >= 1)
				{
					var title = _parent.Data.TitleOfSection(0);
					no_first_header = string.IsNullOrEmpty(title);
				}
				else
				{
					no_first_header = false;
				}
				if (notify)
				{
					NotifyDataSetChanged();
				}
			}
			
			public override int Count
			{
				get 
				{
					// Each section takes two positions, header then body; an untitled first
					// section drops its header, e.g. 3 sections with no first title give 5
					// positions.
					var tmp = section_count * 2;
					if (no_first_header)
					{
						tmp--;
					}
					return tmp;
				}
			}

			public override int ViewTypeCount
			{
				get { return 2; }
			}

			/// <summary>
			/// Header positions are disabled, so only section bodies react to taps.
			/// </summary>
			public override bool AreAllItemsEnabled ()
			{
				return false;
			}
			
			/// <summary>
			/// Shifts by one when the first header is missing, so position 0 maps to the body of
			/// section 0.
			/// </summary>
			int Section(int index)
			{
				if (no_first_header)
				{
					index++;
				}
				return index / 2;
			}
			
			public override bool IsEnabled (int index)
			{
				if (no_first_header)
				{
					index++;
				}
				// After the shift, even positions are headers and odd positions are bodies.
				return (index % 2 != 0);
			}

			public override int GetItemViewType(int index)
			{
				// Type 0 is header and type 1 is body, matching ViewTypeCount, so the list only
				// hands back a recycled view of the same kind.
				return IsEnabled(index) ? 1 : 0;
			}
			
			public override View GetView (int index, View oldview, ViewGroup parent)
			{
				View view = oldview;
				try
				{
					var section = Section(index);
					if (!IsEnabled(index))
					{
						var title = _parent.Data.TitleOfSection(section);
						
						// A recycled view of the right type is reused and only retitled; otherwise
						// a new one is built.
						if (!(view is HeaderView))
						{
							view = new HeaderView(_parent, title);
						}
						
						((HeaderView)view).Set(title);
					}
					else
					{
						if (!(view is GridSection))
						{
							view = new GridSection(_parent, section);
						}
						
						((GridSection)view).Set(section);
					}
				}
				catch (Exception ex)
				{
					// Errors are shown to the user and the recycled view, possibly null, is
					// returned as is.
					MessageBox.Show(ex);
				}
				return view;
			}

			public override Java.Lang.Object GetItem (int position)
			{
				return position;
			}

			public override long GetItemId (int position)
			{
				return position;
			}

			public override void RegisterDataSetObserver (Android.Database.DataSetObserver observer)
			{
				base.RegisterDataSetObserver (observer);
				// Notifying right after registration makes a newly attached list pick up the
				// current data.
				NotifyDataSetChanged();
			}
		}

		public class HeaderView : TextView
		{
			public HeaderView( Grid<Cell, DataType> parent, string label)
				: base(parent.Context)
			{
				Background = parent.HeaderBackground;
				
				Text = label;
				SetTextColor(parent.HeaderTextColor);
				SetTextSize(Android.Util.ComplexUnitType.Sp, parent.HeaderTextSize);
				SetTypeface(parent.HeaderTextFont, parent.HeaderTextFont);
				Gravity = GravityFlags.Center;
			}
			
			public void Set(string label)
			{
				Text = label;	
			}		
		}

		/// <summary>
		/// One section body: a ViewGroup that places its cells left to right and wraps them into
		/// rows.
		/// </summary>
		public class GridSection : ViewGroup
		{
			private Grid<Cell, DataType> _Parent;
			private int Section;
			private int CellWidth;
			private const int PAD_H = 2;
			private const int PAD_V = 2;
			int mHeight;
			
			List<Cell> Cells = new List<Cell>();
			
			public GridSection(Grid<Cell, DataType> parent, int section)
				: base(parent.Context)
			{
				_Parent = parent;
				CellWidth = _Parent.ItemWidth;
				
				SetBackgroundColor(Color.Transparent);
			}
		
			public void Set(int section)
			{
				Section = section;
				// Every Set drops all existing cells and creates new ones from Data, so recycled
				// sections never keep stale cells.
				Cells.Clear();
				RemoveAllViews();
				var count = _Parent.Data.ItemsInSection(Section);
				for (var i = 0; i < count; i++)
				{
					var d = _Parent.Data.GetData(Section, i);
					var c = new Cell();
					c.SetData(_Parent.Data, _Parent, d, Section, i);
					AddView(c);
				}
			}
			
			protected override void  OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
			{
				var width = MeasureSpec.GetSize(widthMeasureSpec) - PaddingLeft - PaddingRight;
				var height = MeasureSpec.GetSize(heightMeasureSpec) - PaddingTop - PaddingBottom;
				
				// E.g. width 500 and CellWidth 100 give (502)/(102) = 4 columns and extraH = 100
				// pixels of leftover width to spread between them.
				var columnCount = Math.Max(1, (width + PAD_H) / (CellWidth + PAD_H));
				var extraH = Math.Max(0, width - (columnCount * (CellWidth)));
				
				var count = ChildCount;
				var left = PaddingLeft;
				var vertPos = PaddingTop;
				
				int heightSpec;
				// Cells are limited to the available height only when the parent is AtMost;
				// otherwise they size freely.
				if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.AtMost)
				{
					heightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost);
				}
				else
				{
					heightSpec = MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
				}
				mHeight = 0;
				var addedPaddingH = 0;
				var colNum = 0;
				for (var i = 0; i < count; i++)
				{
					var child = GetChildAt(i);
					if (child.Visibility != ViewStates.Gone)
					{
						child.Measure(
								MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost),
								heightSpec);
		
						var childw = child.MeasuredWidth;
						
						// Row pitch is the tallest cell measured so far plus PAD_V, and OnLayout
						// reuses it for every row.
						mHeight = Math.Max(mHeight, child.MeasuredHeight + PAD_V);
	
						// A cell that would pass the right edge starts a new row and resets the
						// gap bookkeeping.
						if (left + childw > width)
						{
							colNum = 0;
							addedPaddingH = 0;
							left = PaddingLeft;
							vertPos += mHeight;
						}
						
						colNum++;
						// Gaps are computed as cumulative shares, so rounding does not drift: with
						// extraH 100 over 3 gaps they come out 33, 33, 34 and the last column ends
						// at the right edge.
						var paddingH = columnCount > 1 ? extraH * colNum / (columnCount - 1) - addedPaddingH : 0;

						left += (childw + paddingH);
						addedPaddingH += paddingH;
					}
				}
				
				// Unspecified takes the content height, AtMost takes the smaller of content and
				// limit, and Exactly keeps the given height.
				if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Unspecified)
				{
					height = vertPos + mHeight;
				}
				else if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.AtMost)
				{
					if (vertPos + mHeight < height)
					{
						height = vertPos + mHeight;
					}
				}
				
				SetMeasuredDimension(width, height);
			}
			
			
			/// <summary>
			/// Repeats the measure pass's column and gap arithmetic, placing each cell at its
			/// measured size.
			/// </summary>
			protected override void  OnLayout(bool changed, int l, int t, int r, int b)
			{
				var width = r - l - PaddingLeft - PaddingRight;
				var left = PaddingLeft;
				var vertPos = PaddingTop;
	
				var columnCount = Math.Max(1, (width + PAD_H) / (CellWidth + PAD_H));
				var extraH = Math.Max(0, width - (columnCount * (CellWidth)));
				
				var addedPaddingH = 0;
				var colNum = 0;
				var count = ChildCount;
				for (var i = 0; i < count; i++)
				{
					var child = GetChildAt(i);
					if (child.Visibility != ViewStates.Gone)
					{
						var childw = child.MeasuredWidth;
						var childh = child.MeasuredHeight;
	
						if (left + childw > width)
						{
							colNum = 0;
							addedPaddingH = 0;
							left = PaddingLeft;
							// Uses mHeight from the last OnMeasure, so layout depends on measure
							// having run first.
							vertPos += mHeight;
						}
						
						child.Layout(left, vertPos, left + childw, vertPos + childh);						
						
						colNum++;
						var paddingH = columnCount > 1 ? extraH * colNum / (columnCount - 1) - addedPaddingH : 0;
						
						left += (childw + paddingH);
						addedPaddingH += paddingH;
					}
				}
			}
		}
	}
}
