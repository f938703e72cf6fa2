/*
 * Shows a table of records in an SfDataGrid, stacked in a vertical layout above an optional edit
 * bar (Select All) and an optional toolbar. PlaceHolderCtrl owns one DataGridCtrl at a time; it
 * throws away and rebuilds the whole grid and its bars when its size changes, when the edit bar is
 * shown or hidden, and when the fragment resumes. DataGridCtrl builds the columns from the table's
 * CellDef, feeds rows through a DataGridSource, and sends taps and long presses back to the outer
 * DataGrid. The outer DataGrid then raises OnClick/OnLongClick or selects rows in Data. Scroll
 * position, selected index and selection mode survive each rebuild in the shared GridState: the
 * old grid saves them before it is destroyed, and the new grid restores them after it is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;
using Global;
using static Listview.LScript;
using Cache;
using Syncfusion.SfDataGrid;
using UI;
using Activity = Android.App.Activity;
using DataGridCommon;
using Syncfusion.GridCommon.ScrollAxis;
using System.Collections;
using System.ComponentModel;

namespace Controls
{
	/// <summary>
	/// Flexible datagrid.
	/// </summary>
	public partial class DataGrid<Cell, CellLayout, DataType> : ControlBase, Common.ICellParent<DataType>, UI.DrabelioFragment.IFragNotify
		where Cell : Android.Views.ViewGroup, Common.ICell<CellLayout, DataType>, new()
		where CellLayout : Common.CellLayoutBase
		where DataType : Common.DataTypeBase
	{
		/// <summary>
		/// Vertical container whose children are the grid, the edit bar and the toolbar, in that
		/// order; it draws a filled background with a 2-pixel border around them.
		/// </summary>
		public class PlaceHolderCtrl : LinearLayout
		{
			/// <summary>
			/// Makes each save-destroy-add-restore cycle in Do_DataGrid_Reloading finish before
			/// another can start.
			/// </summary>
			private object reloadLock = new object();
			private DataGrid<Cell, CellLayout, DataType> _Parent;
			private int min_height;

			public DataGridCtrl DataGridControl;

			protected Toolbar _toolbar;
			public Toolbar _editTools;
			/// <summary>
			/// Edit-bar visibility seen at the last layout change, so onLayoutChange can tell when
			/// the bar was shown or hidden.
			/// </summary>
			ViewStates editToolsViewState;
			private Context context;
			private int ToolbarHeight;

			public PlaceHolderCtrl(Context context, DataGrid<Cell, CellLayout, DataType> parent)
				: base(context)
			{
				this.context = context;
				this._Parent = parent;
				this.Orientation = Orientation.Vertical;

				// Row height of 40 and toolbar height of 50 in density-independent units. For
				// example, at density 2 with a table height of 5 rows: 80 * 5 + 100 = 500 pixels.
				// A table height of 0 or 1 still reserves 2 rows (260 pixels).
				float em_height = (float)(40) * UI.DrabelioApplication.DeviceDensity;
				float toolbar_height = (float)(50) * UI.DrabelioApplication.DeviceDensity;
				min_height = (int)(em_height * System.Math.Max(parent.Data.GetTableHeight(), 2)) + (int)(toolbar_height);
				// Caps the minimum at 90% of the larger screen side, so on a 1920-pixel display a
				// very long table asks for at most 1728 pixels.
				min_height = System.Math.Min(min_height, System.Math.Max(UI.DrabelioApplication.DeviceHeight, UI.DrabelioApplication.DeviceWidth) * 9 / 10);

				// Black border
				var backGround = new Android.Graphics.Drawables.ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
				backGround.Paint.Color = Global.Constants.TableBackground;
				backGround.Paint.SetStyle(Android.Graphics.Paint.Style.Fill);

				var borderSquare = new Android.Graphics.Drawables.ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
				borderSquare.Paint.Color = Global.Constants.TableBorder;
				borderSquare.Paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
				borderSquare.Paint.StrokeWidth = 2;

				// The fill layer is drawn first and the stroke on top; the 2-pixel padding keeps
				// child views inside the border.
				this.Background = new LayerDrawable(new Drawable[] { backGround, borderSquare });

				this.SetPadding(2, 2, 2, 2);

				this.LayoutChange += (sender, e) => onLayoutChange((View)sender, e);
			}

			/// <summary>
			/// Rebuilds the grid, keeping its data, when the width, height or edit-bar visibility
			/// differs from the previous layout. A later layout with the same size and visibility
			/// leaves changed false, so the rebuild is not repeated.
			/// </summary>
			public void onLayoutChange(View v, View.LayoutChangeEventArgs e)
			{
				bool changed = false;

				int oldWidth = e.OldRight - e.OldLeft;
				if (v.Width != oldWidth)
				{
					changed = true;
				}

				int oldHight = e.OldBottom - e.OldTop;
				if (v.Height != oldHight)
				{
					changed = true;
				}

				if (_editTools != null)
				{
					if (_editTools.Visibility != editToolsViewState)
					{
						changed = true;
						// Records the new visibility so the same show or hide triggers only one
						// rebuild.
						editToolsViewState = _editTools.Visibility;
					}
				}

				// Layouts with zero height, for example before the view is measured, do not
				// rebuild.
				if (changed && v.Height > 0)
				{
					Do_DataGrid_Reloading(false);
				}
			}

			/// <summary>
			/// Ensure a minimum of 2 line of control (or the row count if larger).
			/// </summary>
			/// <value>The height of the suggested minimum.</value>
			protected override int SuggestedMinimumHeight
			{
				get
				{
					// Starts from the table-based minimum and adds the toolbar, and the edit bar
					// only while it is visible. The total is capped at the full larger screen
					// side, a looser cap than the 90% used in the constructor.
					int height = min_height;

					if (_toolbar != null)
						height += this._toolbar.MinimumHeight;

					if (_editTools != null && _editTools.Visibility == ViewStates.Visible)
						height += this._editTools.MinimumHeight;

					height = System.Math.Min(height, System.Math.Max(UI.DrabelioApplication.DeviceHeight, UI.DrabelioApplication.DeviceWidth));

					return height;
				}
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (DataGridControl != null)
					{
						DataGridControl.Dispose();
						DataGridControl = null;
					}
				}

				base.Dispose(disposing);
			}

			/// <summary>
			/// Used by AddDataGridAndToolbar as the grid's own layout height, so the grid gets the
			/// whole minimum including the bars' share.
			/// </summary>
			public override int MinimumHeight
			{
				get
				{
					return SuggestedMinimumHeight;
				}
			}

			/// <summary>
			/// Order matters: the selection is cleared, the toolbar is created, and then the grid
			/// is added with weight 1 and filled with data. The edit bar is added after the grid,
			/// and the toolbar is added last so it sits at the bottom.
			/// </summary>
			private void AddDataGridAndToolbar()
			{
				_Parent.Data.ClearSelection();

				if (_Parent.toolbar_items != null && _Parent.toolbar_items.Length > 0)
				{
					_toolbar = new Toolbar(context, _Parent.toolbar_items, 0);
					ToolbarHeight = _toolbar.MinimumHeight + _toolbar.PaddingTop + _toolbar.PaddingBottom;
				}

				DataGridControl = new DataGridCtrl(context, _Parent);

				// MinimumHeight here already includes the toolbar created just above.
				LinearLayout.LayoutParams PHC_Layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, this.MinimumHeight);
				PHC_Layout.Weight = 1;
				// Make data grid above toolbar
				this.AddView(this.DataGridControl.DataGrid, PHC_Layout);

				// If loading data throws, the error is written to the console and the bars are
				// still laid out, leaving the grid empty.
				try
				{
					DataGridControl.ReloadData();
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}

				// The edit bar is created once and reused across rebuilds, because
				// DestroyDataGridAndToolbar only detaches it; only Cleanup disposes it. It starts
				// hidden.
				if (_editTools == null)
				{
					MenuItem miSelectAll = new MenuItem(Lanlavo.Locale.Res.ButtonSelectAll, delegate
						{
							SelectAll();
						});
					MenuItem[] mia = new MenuItem[] { miSelectAll };
					_editTools = new Toolbar(context, mia, 0);

					editToolsViewState = ViewStates.Gone;
					_editTools.Visibility = editToolsViewState;
				}
				LinearLayout.LayoutParams TB2_Layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);
				this.AddView(_editTools, TB2_Layout);

				if (_toolbar != null)
					ToolbarHeight = _toolbar.MinimumHeight + _toolbar.PaddingTop + _toolbar.PaddingBottom;

				// Toolbar
				if (_toolbar != null)
				{
					LinearLayout.LayoutParams TB_Layout = new LinearLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);

					this.AddView(_toolbar, TB_Layout);
				}
			}

			/// <summary>
			/// Called from the Select All bar item; DataGridCtrl.SelectAll acts only while the grid
			/// is in multiple selection mode.
			/// </summary>
			private void SelectAll()
			{
				DataGridControl.SelectAll();
			}

			/// <summary>
			/// Methode to clean up the control tree
			/// </summary>
			public void DestroyDataGridAndToolbar(bool destroyData)
			{
				// Does nothing when no grid exists, so the second of two calls in a row (OnPause
				// then OnStop) returns at once. destroyData controls whether the row source's data
				// is cleared as well.
				if (DataGridControl != null)
				{
					this.RemoveView(DataGridControl.DataGrid);

					if (_toolbar != null)
					{
						this.RemoveView(_toolbar);
					}
					if (_editTools != null)
					{
						this.RemoveView(_editTools);
					}

					DataGridControl.DestroyDataGrid(destroyData);
					DataGridControl = null;

					// Workaround in 4.11 (Android 4.1.1.4) to reap the unmanaged memory
					// See: http://forums.xamarin.com/discussion/comment/2276/#Comment_2276
					System.GC.Collect();
					Console.WriteLine("Memory = " + (GC.GetTotalMemory(false) / 1024) + "K");
				}
			}

			/// <summary>
			/// Disposes the grid, toolbar and edit bar without detaching them from the layout, and
			/// nulls each so a repeat call does nothing.
			/// </summary>
			public void Cleanup()
			{
				if (DataGridControl != null)
				{
					DataGridControl.Dispose();
					DataGridControl = null;
				}

				if (_toolbar != null)
				{
					_toolbar.Dispose();
					_toolbar = null;
				}

				if (_editTools != null)
				{
					_editTools.Dispose();
					_editTools = null;
				}
			}

			/// <summary>
			/// The old grid's state must be saved before it is destroyed, and it can only be
			/// restored once AddDataGridAndToolbar has made the new grid. forceRefresh is passed
			/// through to clear the old source data.
			/// </summary>
			public void Do_DataGrid_Reloading(bool forceRefresh)
			{
				lock (reloadLock)
				{
					if (DataGridControl != null)
					{
						DataGridControl.SaveGridState();
					}

					// Handle orientation change (Android 4.0, we are using returned values of width and height)
					DestroyDataGridAndToolbar(forceRefresh);

					AddDataGridAndToolbar();

					DataGridControl.RestoreGridState();
				}
			}


		} // PlaceHolderCtrl

		/// <summary>
		/// Supplies sections, rows, the cell layout and the selection; every selection change in
		/// this control goes through it.
		/// </summary>
		public Common.ITable<CellLayout, DataType> Data;
		public CellLayout CellDef;

		protected PlaceHolderCtrl DataGridContainer;

		// ViewGroup.LayoutParams
		protected Drawable HeaderBackground;
		protected Common.Setup.Color HeaderTextColor;
		protected Common.Setup.Font HeaderTextFont;

		public Drawable StatusBlank;
		public Drawable StatusGreenUp;
		public Drawable StatusRed;
		public Drawable StatusYellow;

		/// <summary>
		/// Set as the SfDataGrid's Id; SaveGridState and RestoreGridState act only when it equals
		/// GridState.GridId.
		/// </summary>
		public int dataGridPseudoIdentifier = 0;
		public GridState GridState = null;

		private Context context;
		MenuItem[] toolbar_items;
		public const int MinGridRows = 2;

		public void OnStart()
		{
		}

		/// <summary>
		/// Returning to the fragment rebuilds the grid and clears the previous grid's data.
		/// </summary>
		public void OnResume()
		{
			DataGridContainer.Do_DataGrid_Reloading(true);
		}

		/// <summary>
		/// Leaving the fragment tears down the grid and its data; a later OnResume builds it again.
		/// </summary>
		public void OnPause()
		{
			DataGridContainer.DestroyDataGridAndToolbar(true);
		}

		public void OnStop()
		{
			DataGridContainer.DestroyDataGridAndToolbar(true);
		}

		/// <summary>
		/// Does nothing before the grid is built or after it is torn down.
		/// </summary>
		public void ReloadData()
		{
			if (DataGridContainer != null && DataGridContainer.DataGridControl != null)
				DataGridContainer.DataGridControl.ReloadData();
		}

		public void ClearData()
		{
			if (DataGridContainer != null && DataGridContainer.DataGridControl != null)
				DataGridContainer.DataGridControl.ClearData();
		}

		/// <summary>
		/// Adds up the rows of every section, for example sections of 3 and 4 rows give 7; a table
		/// with no sections gives 0.
		/// </summary>
		private int GetRecordCount()
		{
			int records = 0;
			for (int i = 0; i < Data.NumberOfSections(); i++)
			{
				records += Data.RowsInSection(i);
			}
			return records;
		}

		public override bool Refresh(int level = 0)
		{
			if (DataGridContainer != null && DataGridContainer.DataGridControl != null)
				DataGridContainer.DataGridControl.ReloadData();

			return base.Refresh(level);
		}

		protected override int SuggestedMinimumHeight
		{
			get
			{
				// Before the container exists, the control asks for no minimum height.
				if (DataGridContainer != null)
				{
					return DataGridContainer.MinimumHeight;
				}
				else
					return 0;
			}
		}

		public delegate void SelectDelegate(int section, int row, DataType rec);

		public event SelectDelegate OnClick;
		public event SelectDelegate OnLongClick;

		public void DoOnClick(int section, int row, DataType data) => DoOnClick(section, row, data, true);
		/// <summary>
		/// A subscribed OnClick handler replaces the default behaviour. Without one, the row is
		/// selected in Data only while the control is enabled, and showRecord is passed on to
		/// SelectRow.
		/// </summary>
		public void DoOnClick(int section, int row, DataType data, bool showRecord)
		{
			if (OnClick != null)
				OnClick(section, row, data);
			else
			{
				if (IsEnabled)
				{
					Data.SelectRow(section, row, showRecord);
				}
			}
		}

		/// <summary>
		/// Without an OnLongClick subscriber, a long press acts like a click that shows the record.
		/// </summary>
		public void DoOnLongClick(int section, int row, DataType data)
		{
			if (OnLongClick != null)
				OnLongClick(section, row, data);
			else
				DoOnClick(section, row, data);
		}

		public void ScrollToRow(int section, int row)
		{
			if (DataGridContainer != null && DataGridContainer.DataGridControl != null)
				DataGridContainer.DataGridControl.ScrollToRow(section, row);
		}

		/// <summary>
		/// Clears the whole selection, whatever section and row are passed.
		/// </summary>
		public void DeselectRow(int section, int row)
		{
			Data.ClearSelection();
		}

		/// <summary>
		/// Unregisters from the fragment's notifications before tearing down the grid; if there is
		/// no fragment, it only logs a warning.
		/// </summary>
		public override void Cleanup()
		{
			if (Page != null && Page._Fragment != null)
			{
				Page._Fragment.RemoveNotify(this);
			}
			else
			{
				Console.WriteLine("{0}.Cleanup - Warning: notifiers may be leaking since underlying fragment was null.", GetType().Name);
			}

			// Destroy the DataGrid
			if (DataGridContainer != null)
			{
				DataGridContainer.Cleanup();
			}

			base.Cleanup();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (DataGridContainer != null)
				{
					DataGridContainer.Dispose();
				}
				this.HeaderBackground.Dispose();
				this.StatusRed.Dispose();
				this.StatusBlank.Dispose();
				this.StatusYellow.Dispose();
				this.StatusGreenUp.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Edit mode is on when the current activity's menu contains menu_edit_on.
		/// </summary>
		public override void EditMode_Clicked()
		{
			// Editing the grid is only managed through the "Opts" menu.
			bool editing = false;
			if (DrabelioActivity.CurrentActivity.GetMenuItem(Resource.Id.menu_edit_on) != null)
				editing = true;

			if (RespondsToEditMode)
			{
				// The selection mode is set on the live grid, then copied into GridState, so the
				// rebuild that follows the edit-bar visibility change restores the same mode.
				DataGridContainer.DataGridControl.DataGrid.SelectionMode = (editing) ? SelectionMode.Multiple : SelectionMode.Single;

				DataGridContainer.DataGridControl.SaveGridState();

				DataGridContainer._editTools.Visibility = editing ? ViewStates.Visible : ViewStates.Gone;

				// Leaving edit mode passes -1, -1 to SelectRow.
				if (!editing)
					Data.SelectRow(-1, -1);
			}
		}

		/// <summary>
		/// Hides the edit bar only if it exists and is visible.
		/// </summary>
		public void HideEditTools()
		{
			if (DataGridContainer != null && DataGridContainer._editTools != null && DataGridContainer._editTools.Visibility == ViewStates.Visible)
			{
				DataGridContainer._editTools.Visibility = ViewStates.Gone;
			}
		}

		#region "data grid container"

		/// <summary>
		/// Owns one SfDataGrid and its DataGridSource for a single build of the grid;
		/// PlaceHolderCtrl makes a new instance on every rebuild.
		/// </summary>
		public class DataGridCtrl
		{
			private DataGrid<Cell, CellLayout, DataType> _Parent;
			private SfDataGrid Ctrl;
			private CustomDataGridStyle dataGridStyle;
			private CustomGridCell customGridCell;
			private GridColumnSizer gridColumnSizer;
			private DataGridSource CtrlSource;

			private string groupFieldCaptionFormat;
			private Context _Context;
			private List<double> originalColumnWidths = new List<double>();

			#region Constructor and Dispose
			public DataGridCtrl(Context context, DataGrid<Cell, CellLayout, DataType> parent)
			{
				this._Context = context;
				this._Parent = parent;

				this.CreateDataGrid();
			}

			/// <summary>
			/// Same as DestroyDataGrid(true); after a destroy has run, Ctrl is null and this does
			/// nothing.
			/// </summary>
			public void Dispose()
			{
				DestroyDataGrid(true);
			}
			#endregion

			public SfDataGrid DataGrid
			{
				get
				{
					return this.Ctrl;
				}
			}

			/// <summary>
			/// Columns are added in a fixed order: StatusIcon, RecordStatus (zero width), LeftIcon
			/// if any icons sit on the left, one column per CellDef column, RightIcon if any sit on
			/// the right, and GroupingColumn (zero width).
			/// </summary>
			private void SetupColumns(CellDef cellDef)
			{
				int countLeftIcon = 0;
				double widthLeftIcon = 0;
				int countRightIcon = 0;
				double widthRightIcon = 0;
				double iconWidth = 0;

				this.Ctrl.AutoGenerateColumns = false;

				foreach (CellDef.IconObj icon in cellDef.Icons)
				{
					if (icon.Width > 0)
					{
						iconWidth = icon.Width;
					}
					else
					{
						// An icon without its own width gets the larger of the row height and the
						// large-font line height, divided by the device density.
						iconWidth = System.Math.Max((float)this.Ctrl.RowHeight, (float)Common.Setup.Instance.TableLargeFont.LineHeight) / DrabelioApplication.DeviceDensity;
					}

					if (icon.IsLeft)
					{
						countLeftIcon++;
						widthLeftIcon += iconWidth;
					}
					else
					{
						countRightIcon++;
						widthRightIcon += iconWidth;
					}
				}

				GridTextColumn column = new GridTextColumn();
				column.UserCellType = typeof(CustomIconCell);
				column.MappingName = "StatusIcon";
				column.HeaderText = "";
				float IconWidth = (float)Global.Constants.SmallIconSize / DrabelioApplication.DeviceDensity;
				// Fits one small icon with padding on both sides.
				column.Width = IconWidth + CustomIconCell.PaddingUnscaled * 2;
				column.AllowSorting = false;
				column.TextMargin = new Thickness(0);
				this.Ctrl.Columns.Add(column);

				// RecordStatus
				column = new GridTextColumn();
				column.MappingName = "RecordStatus";
				column.HeaderText = "";
				column.Width = 0;
				column.AllowSorting = false;
				this.Ctrl.Columns.Add(column);

				if (countLeftIcon > 0)
				{
					column = new GridTextColumn();
					column.UserCellType = typeof(CustomIconCell);
					column.LoadUIView = true;
					column.MappingName = "LeftIcon";
					column.HeaderText = "";
					column.TextMargin = new Thickness(0);

					if (widthLeftIcon > 0)
					{
						// size dependent on the icon mapped to the column
						column.Width = widthLeftIcon + (CustomIconCell.PaddingUnscaled * (countLeftIcon + 1));
					}

					column.AllowSorting = false;
					this.Ctrl.Columns.Add(column);
				}

				foreach (CellDef.ColumnObj header in cellDef.Columns)
				{
					string columnName = DataGridItem.MappingNameForColumn(header.Header);

					// The sort field is found by matching its label to the column header. Numeric
					// fields get a NumberComparer, so 10 sorts after 9 rather than before it.
					Cache.Field fld = cellDef.SortFields.Find(delegate(Cache.Field item)
					{
						return item.Label.Equals(header.Header);
					}
					);

					if (fld != null && !fld.IsString)
						this.Ctrl.SortComparers.Add(new Syncfusion.Data.SortComparer { PropertyName = columnName, Comparer = new NumberComparer() });

					column = new GridTextColumn();
					column.MappingName = columnName;
					column.HeaderText = header.Header;
					column.LoadUIView = true;
					column.TextMargin = new Thickness(2);

					this.Ctrl.Columns.Add(column);
				}

				if (countRightIcon > 0)
				{
					column = new GridTextColumn();
					column.UserCellType = typeof(CustomIconCell);
					column.MappingName = "RightIcon";
					column.HeaderText = "";

					if (widthRightIcon > 0)
					{
						// size dependent on the icon mapped to the column
						column.Width = widthRightIcon + (CustomIconCell.PaddingUnscaled * (countRightIcon + 1));
					}

					column.TextMargin = new Thickness(0);

					column.AllowSorting = false;
					this.Ctrl.Columns.Add(column);
				}

				column = new GridTextColumn();
				column.MappingName = "GroupingColumn";
				column.HeaderText = "";
				// Zero width, so this column takes no visible space.
				column.Width = 0;
				column.LoadUIView = true;

				this.Ctrl.Columns.Add(column);


				// take the original column widths here, before any other adjustments, ensures a proper reset value.
				this.originalColumnWidths.Clear();
				for (int i = 0; i < this.Ctrl.Columns.Count; i++)
				{
					this.originalColumnWidths.Add(this.Ctrl.Columns[i].Width);
				}


			}

			/// <summary>
			/// Builds the grid only once per instance; a second call only logs.
			/// </summary>
			public void CreateDataGrid()
			{
				if (this.Ctrl == null)
				{
					this.Ctrl = new SfDataGrid(this._Context);
					this.Ctrl.Id = this._Parent.dataGridPseudoIdentifier;

					CellDef cellDef = this._Parent.Data.GetCellLayout() as CellDef;

					// very custom datagrid style/appearance
					this.dataGridStyle = new CustomDataGridStyle();
					this.Ctrl.GridStyle = this.dataGridStyle;

					// groupfield caption
					this.groupFieldCaptionFormat = "{Key} ({ItemsCount})";
					this.Ctrl.GroupCaptionTextFormat = this.groupFieldCaptionFormat;


					// custom cell renderer
					this.customGridCell = new CustomGridCell();

					// Replaces the grid's TextView renderer with the custom cell renderer.
					this.Ctrl.CellRenderers.Remove("TextView");
					this.Ctrl.CellRenderers.Add("TextView", this.customGridCell);


					// Handle column sizing mode
					string columnSizingMode = cellDef.Attrs["columnsizing"].Replace(" ", String.Empty);
					if (String.IsNullOrEmpty(columnSizingMode))
						this.Ctrl.ColumnSizer = ColumnSizer.AutoLastColumnFill; // default to AutoLastColumnFill
					else
					{
						Common.Setup.DataGrid.ColumnSizerType type = (Common.Setup.DataGrid.ColumnSizerType)Enum.Parse(typeof(Common.Setup.DataGrid.ColumnSizerType), columnSizingMode);
						switch (type)
						{
							case Common.Setup.DataGrid.ColumnSizerType.AutoFitToContent:
								this.Ctrl.ColumnSizer = ColumnSizer.AutoLastColumnFill;
								break;
							case Common.Setup.DataGrid.ColumnSizerType.EqualColumnWidths:
								this.Ctrl.ColumnSizer = ColumnSizer.Star;
								break;
							default:
								this.Ctrl.ColumnSizer = ColumnSizer.AutoLastColumnFill;
								break;
						}
					}

					// Load the ColumnSizer
					this.gridColumnSizer = new GridColumnSizer(this.Ctrl);
					this.SetupColumns(cellDef);

					if (this.CtrlSource == null)
					{
						// The row height is converted to density-independent units, and the
						// density is passed alongside it.
						float rowHeight = System.Math.Max((float)this.Ctrl.RowHeight, (float)Common.Setup.Instance.TableLargeFont.LineHeight) / DrabelioApplication.DeviceDensity;
						this.CtrlSource = new DataGridSource(rowHeight, DrabelioApplication.DeviceDensity);
					}

					// Runs after SetupColumns, so the columns it works with already exist.
					this.CtrlSource.SetupGroupingAndSorting(this.Ctrl, cellDef);


					this.Ctrl.AllowSorting = true;
					this.Ctrl.AllowTriStateSorting = true;
					this.Ctrl.AllowMultiSorting = true;

					this.Ctrl.SelectionMode = SelectionMode.Single;

					// Each handler subscribed here is unsubscribed in DestroyDataGrid; the two
					// lists must stay in step.
					this.Ctrl.GridTapped += DataGrid_GridTapped;
					this.Ctrl.GridDoubleTapped += DataGrid_GridDoubleTapped;
					this.Ctrl.GridLongPressed += DataGrid_GridLongPressed;
					this.Ctrl.GridLoaded += DataGrid_GridLoaded;
					this.Ctrl.QueryRowHeight += DataGrid_QueryRowHeight;
					this.Ctrl.SortColumnsChanged += DataGrid_SortColumnsChanged;
					this.SetupSwipeGestures();


					this.Ctrl.VerticalOverScrollMode = VerticalOverScrollMode.None;

					// The grid reads its rows from CtrlSource through QueryableViewExt, as
					// DataGridItem objects.
					this.Ctrl.ItemsSource = new QueryableViewExt(this.CtrlSource, this.Ctrl);
					this.Ctrl.SourceType = typeof(DataGridItem);          
				}
				else {
					System.Console.WriteLine(string.Format("{0}.CreateDataGrid({1}) - skipping create - datagrid already created.",
					                                       GetType().Name, _Parent.dataGridPseudoIdentifier));
				}
			}

			/// <summary>
			/// Saves the grid state first, while the grid still exists, then unhooks the handlers,
			/// clears everything and disposes the grid. The source is cleared and dropped only when
			/// destroyData is true.
			/// </summary>
			public void DestroyDataGrid(bool destroyData)
			{
				if (this.Ctrl != null)
				{
					this.SaveGridState();

					this.Ctrl.GridTapped -= DataGrid_GridTapped;
					this.Ctrl.GridDoubleTapped -= DataGrid_GridDoubleTapped;
					this.Ctrl.GridLongPressed -= DataGrid_GridLongPressed;
					this.Ctrl.GridLoaded -= DataGrid_GridLoaded;
					this.Ctrl.QueryRowHeight -= DataGrid_QueryRowHeight;
					this.Ctrl.SortColumnsChanged -= DataGrid_SortColumnsChanged;

					this.Ctrl.SortColumnDescriptions.Clear();
					this.Ctrl.GroupColumnDescriptions.Clear();
					this.Ctrl.SortComparers.Clear();
					this.Ctrl.Columns.Clear();
					this.Ctrl.CellRenderers.Clear();
					this.Ctrl.ItemsSource = null;

					this.Ctrl.Dispose();
					this.Ctrl = null;

					if (destroyData)
					{
						this.CtrlSource.ClearData();
						this.CtrlSource = null;
					}
				}
			}

			#region Private Methods

			private void SetupSwipeGestures()
			{
			}

			/// <summary>
			/// Ignored while the grid is hidden or when the index is at or past the row count.
			/// </summary>
			private void ScrollToRowIndex(int rowIndex)
			{
				if ((this.Ctrl != null) && (this.Ctrl.Visibility == ViewStates.Visible))
				{
					if (rowIndex < this.CtrlSource.Count)
					{
						this.Ctrl.ScrollToRowIndex(rowIndex, ScrollToPosition.Start);
					}
				}
			}

			private void RefreshDataGrid(bool forceDataRefresh)
			{
				// Casting through object lets the generic table be treated as an IRecordTable.
				Common.IRecordTable table = (Common.IRecordTable)(object)this._Parent.Data;

				if (this.CtrlSource == null)
				{
					// This only happens once
					this.CtrlSource = new DataGridSource((float)this.Ctrl.RowHeight, 1);
					forceDataRefresh = true;
				}

				// refresh the _ctrlSource with the latest data
				if (forceDataRefresh)
				{
					// Rebuilds the items from the current table contents.
					this.CtrlSource.Refresh(table, this._Parent.dataGridPseudoIdentifier);
				}
			}

			public void ScrollToRow(int section, int row)
			{
				if (this.CtrlSource != null)
				{
					// Converts a section and row pair into the grid's flat row index.
					int rowIndex = this.CtrlSource.TranslatedRowIndex(section, row);
					this.ScrollToRowIndex(rowIndex);
				}
				else
                    Console.WriteLine(string.Format("{0}.ScrollToRow({1}) - operation pending", GetType().Name, _Parent.dataGridPseudoIdentifier));
			}

			public void SelectAll()
			{
				// Only in multiple selection mode: the grid's selection is replaced with every
				// item, and each record is marked selected in Data.
				if (this.Ctrl != null && this.Ctrl.SelectionMode == SelectionMode.Multiple)
				{
					this.Ctrl.SelectedItems.Clear();
					foreach (DataGridItem item in this.CtrlSource)
					{
						this.Ctrl.SelectedItems.Add(item);
						// Don't refresh all existing records 
						this._Parent.Data.SelectRow(item.OriginalSection, item.OriginalRow, false);
					}
				}
			}
			#endregion

			#region Events
			/// <summary>
			/// Called when the data grid is clicked
			/// </summary>
			/// <param name="e"></param>
			private void DataGrid_GridTapped(object sender, GridTappedEventArgs e)
			{
				// In single selection mode a tap acts as a click. In multiple selection mode it
				// toggles the record's Selected flag in Data; the grid's SelectedItems is not
				// changed here.
				if (e.RowData is DataGridItem)
				{
					// Call the object handler for the click if the object is enabled
					if (this.Ctrl.SelectionMode != SelectionMode.Multiple)
					{
						RowColumnIndex rowColIndex = e.RowColumnIndex;
						int rowIndex = rowColIndex.RowIndex;
						// Call the object handler for the click
						DataGridItem item = (DataGridItem)e.RowData;
						DataType data = this._Parent.Data.GetData(item.OriginalSection, item.OriginalRow);
						this._Parent.DoOnClick(item.OriginalSection, item.OriginalRow, data, true);
					}
					else {
						DataGridItem dgi = (DataGridItem)e.RowData;
						Cache.Record rec = ((Common.IRecordTable)(object)this._Parent.Data).GetData(dgi.OriginalSection, dgi.OriginalRow);
						if (!rec.Selected)
						{
							this._Parent.Data.SelectRow(dgi.OriginalSection, dgi.OriginalRow, false);
						}
						else {
							this._Parent.Data.DeselectRow(dgi.OriginalSection, dgi.OriginalRow);
						}
					}
				}
			}

			private void DataGrid_GridDoubleTapped(object sender, GridDoubleTappedEventArgs e)
			{
				// In multiple selection mode, a double tap does what a single tap does in single
				// selection mode.
				if (this.Ctrl.SelectionMode == SelectionMode.Multiple && e.RowData is DataGridItem)
				{
					RowColumnIndex rowColIndex = e.RowColumnIndex;
					int rowIndex = rowColIndex.RowIndex;
					DataGridItem item = (DataGridItem)e.RowData;
					DataType data = this._Parent.Data.GetData(item.OriginalSection, item.OriginalRow);
					this._Parent.DoOnClick(item.OriginalSection, item.OriginalRow, data, true);
				}
			}

			private void DataGrid_GridLongPressed(object sender, GridLongPressedEventArgs e)
			{
				if (e.RowData is DataGridItem)
				{
					RowColumnIndex rowColIndex = e.RowColumnIndex;
					int rowIndex = rowColIndex.RowIndex;
					DataGridItem item = (DataGridItem)e.RowData;
					int colIndex = e.RowColumnIndex.ColumnIndex;

					DataType rec = this._Parent.Data.GetData(item.OriginalSection, item.OriginalRow);

					// Separate the call to onload so we get out of the long press loop and perform a full refresh
					_Parent.Post(delegate()
					{
						this._Parent.DoOnLongClick(item.OriginalSection, item.OriginalRow, rec);
					}
					);
				}
			}

			private void DataGrid_GridLoaded(object sender, GridLoadedEventArgs e)
			{
			}

			private void DataGrid_QueryRowHeight(object sender, QueryRowHeightEventArgs e)
			{
				// The header row keeps the grid's default height.
				if (e.RowIndex != GridIndexResolver.GetHeaderIndex(this.Ctrl))
				{
					try
					{
						// Falls back to the grid's RowHeight when the helper gives 0 or less, then
						// grows to the tallest icon in the row. For example, a result of 0 with
						// RowHeight 48 and a 64-high icon gives 64. RowIndex - 1 accounts for the
						// header row.
						e.Height = SfDataGridHelpers.GetRowHeight(this.Ctrl, e.RowIndex);
						if (e.Height <= 0)
							e.Height = this.Ctrl.RowHeight;

						float maxIconHeight = this.CtrlSource.GetMaxIconHeight(e.RowIndex - 1);
						if (e.Height < maxIconHeight)
							e.Height = maxIconHeight;

						e.Handled = true;
					}
					catch (System.Exception)
					{
						// On error, the event is left unhandled, so the grid uses its own height.
						e.Handled = false;
					}
				}
			}

			private void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
			{
				CellDef cellDef = this._Parent.Data.GetCellLayout() as CellDef;

				// Only the first added sort column is written back to the CellDef. SortField
				// becomes null if no field's mapping name matches it.
				if (e.AddedItems.Count > 0)
				{
					string columnName = e.AddedItems[0].ColumnName;
					cellDef.SortField = cellDef.SortFields.Find(delegate(Field item)
					{
						return columnName.Equals(DataGridItem.MappingNameForColumn(item.Label));
					}
					);

					cellDef.ReverseSort = (e.AddedItems[0].SortDirection == ListSortDirection.Descending);
				}
				else {
					// Reset sort to first field
					cellDef.SortField = null;
					cellDef.ReverseSort = false;
				}
			}
			#endregion

			public void SaveGridState()
			{
				if (this.Ctrl.Id == this._Parent.GridState.GridId)
				{
					Console.WriteLine("- - - - - - - - - - SaveGridState (Multiple = {0}) - - - - - - - - - -", this.Ctrl.SelectionMode == SelectionMode.Multiple);

					// The cell just below the header at the left edge gives the first visible row.
					RowColumnIndex gridCell = Ctrl.PointToCellRowColumnIndex(new Point(0, (int)this.Ctrl.HeaderRowHeight));
					this._Parent.GridState.FirstVisibleRowIndex = gridCell.RowIndex;

					this._Parent.GridState.SelectedIndex = this.Ctrl.SelectedIndex;
					this._Parent.GridState.SelectionMode = this.Ctrl.SelectionMode;
				}
				else
					Console.WriteLine("- - - - - - - - - - SaveGridState Id Mismatch - - - - - - - - - -");
			}

			public void RestoreGridState()
			{
				if (this.Ctrl != null)
				{
					if (this.Ctrl.Id == this._Parent.GridState.GridId)
					{
						Console.WriteLine("- - - - - - - - - - RestoreGridState (Multiple = {0}) - - - - - - - - - -", this._Parent.GridState.SelectionMode == SelectionMode.Multiple);

						// Scrolls to the saved first visible row if there is one, otherwise to the
						// saved selection; then restores the selection mode.
						if (this._Parent.GridState.FirstVisibleRowIndex >= 0)
						{
							this.ScrollToRowIndex(this._Parent.GridState.FirstVisibleRowIndex);
						}
						else if (this._Parent.GridState.SelectedIndex >= 0)
						{
							this.ScrollToRowIndex(this._Parent.GridState.SelectedIndex);
						}

						this.Ctrl.SelectionMode = this._Parent.GridState.SelectionMode;
					}
					else
						Console.WriteLine("- - - - - - - - - - RestoreGridState Id Mismatch - - - - - - - - - -");
				}
			}

			public void ResetColumnSizes()
			{
				DisplayMetrics metrics = new DisplayMetrics();
				Activity act = DrabelioActivity.CurrentActivity as Activity;
				act.WindowManager.DefaultDisplay.GetMetrics(metrics);

				if (this.Ctrl != null && this.gridColumnSizer != null)
				{
					// Recomputes the column widths only when both the grid and its sizer exist.
					this.gridColumnSizer.Refresh(true);
				}
			}

			public void ReloadData()
			{
				if (this.Ctrl != null)
				{
					if (this.Ctrl.View != null)
					{
						// The data refresh is wrapped in BeginInit and EndInit so the view takes
						// the change as one batch, then refreshes. Nothing happens if the view is
						// not ready.
						this.Ctrl.View.BeginInit(true);
						this.RefreshDataGrid(true);
						this.Ctrl.View.EndInit();
						this.Ctrl.View.Refresh();
					}
				}
			}

			/// <summary>
			/// Clear any resources pertaining to the current data
			/// </summary>
			public void ClearData()
			{
				this._Parent.Data.ClearSelection();
				this.CtrlSource.ClearData();
			}

			/// <summary>
			/// Deselects a row from the data grid.
			/// </summary>
			/// <param name="section"></param>
			/// <param name="row"></param>
			public void DeselectRow(int section, int row)
			{
				// Deselects the record in Data, then removes the matching item from the grid's
				// selection if the translated index maps to an item.
				this._Parent.Data.DeselectRow(section, row);

				int rowIndex = this.CtrlSource.TranslatedRowIndex(section, row);
				DataGridItem dgItem = this.CtrlSource.GetItem(rowIndex);
				if (dgItem != null)
				{
					this.Ctrl.SelectedItems.Remove(dgItem);
				}
			}

		}

		#endregion
	} // DataGrid<Cell, CellLayout, DataType>
} // Controls
