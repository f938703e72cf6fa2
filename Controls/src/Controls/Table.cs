/*
 * Shows a sectioned, selectable list of records as an Android control. Table adds an optional
 * caption and a TableCtrl, which stacks a TableListView, a hidden select-all toolbar and an
 * optional caller toolbar. TableAdapter flattens the data's sections into list positions: it adds
 * a HeaderView row per section, except when there is a single section or for an untitled first
 * section, and fills the other rows with Cell instances. Each TableCell forwards its clicks
 * through ICellParent to DoOnClick or DoOnLongClick, which update the data's selection, the list's
 * checked state or a subscribed handler. Edit mode switches the list between single and multiple
 * choice.
 */
using System;
using System.Linq;
using System.Drawing;
using Android.Content;
using Android.Hardware;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android;
using Android.App;
using Android.Util;
using Common;
using Global;
using Lanlavo.Locale;
using UI;
using Color = Common.Setup.Color;
using Font = Common.Setup.Font;
using Rect = Android.Graphics.Rect;
using Setup = Common.Setup;

namespace Controls {
	/// <summary>
	/// Cell must have a parameterless constructor because the adapter and the list view create
	/// cells with new Cell() and then call Init before use.
	/// </summary>
	public class Table<Cell, CellLayout, DataType>: ControlBase, ICellParent <DataType> 
			where Cell: ViewGroup, ICell<CellLayout, DataType>, new()
			where CellLayout: CellLayoutBase 
			where DataType: DataTypeBase {
		public delegate void SelectDelegate (int section, int row, DataType rec);

		public event SelectDelegate OnClick;
		public event SelectDelegate OnLongClick;
		public ITable<CellLayout, DataType> Data;
		public CellLayout CellDef;
		protected TableCtrl TableControl;

		protected Drawable HeaderBackground;

		protected Color HeaderTextColor;

		protected Setup.Font HeaderTextFont;

		protected override int SuggestedMinimumHeight {
			get { 
				return TableControl.MinimumHeight;
			}
		}

		public int SelectedSection = -1;

		public int SelectedRow = -1;

		/// <summary>
		/// Data and CellDef must be assigned before TableCtrl is built, because the TableListView
		/// constructor reads both to size itself. The caption uses the group-box font when
		/// add_group_box is true, otherwise the field label font, and it is omitted entirely when
		/// the label is null or empty.
		/// </summary>
		public Table (Context context, ITable<CellLayout, DataType> data, MenuItem[] items, bool add_group_box = true): base (context, data) {
			Data = data;
			CellDef = Data.GetCellLayout ();
			DontInterceptTouch = true;
			IsStretchable = data.CanStretch ();
			NoAutoLabelWidth = true;
			Orientation = Orientation.Vertical;
			HeaderBackground = ControlBase.CreateGradient (Constants.TableBarColor, 0.6f, false, false, false);
			HeaderTextColor = Color.ReallyDarkGray;
			HeaderTextFont = Setup.Instance.FieldLabelFont;
			string label = Data.GetLabel ();
			if (!string.IsNullOrEmpty (label)) {
				Label = new TextView (context);
				Label.Text = label;
				Label.SetTextColor((Android.Graphics.Color)Setup.Instance.FieldLabelFont.Color);
				Setup.Font label_font = add_group_box ? Setup.Instance.GroupboxFont : Setup.Instance.FieldLabelFont;
				Label.SetTextSize (ComplexUnitType.Sip, (float)label_font.Size);
				Label.SetTypeface (label_font, label_font);
				AddView (Label, -2, -2);
			}
			TableControl = new TableCtrl (context, this, items);
			AddView (TableControl, -1, -1);
			SetBackgroundColor (IsEnabled ? Constants.NormalFieldBackground : (Android.Graphics.Color)Setup.Instance.ReadonlyBackgroundColor);
		}
		public void HideEditTools ()
		{
			if (TableControl != null && TableControl._editTools != null && TableControl._editTools.Visibility == ViewStates.Visible) {
				TableControl._editTools.Visibility = ViewStates.Gone;
			}
		}
		/// <summary>
		/// Edit mode counts as on when the current activity exposes the edit menu item. Leaving it
		/// returns the list to single choice, passes -1, -1 (the same "none" values SelectedSection
		/// and SelectedRow start with) to Data.SelectRow, and redraws the rows.
		/// </summary>
		public override void EditMode_Clicked ()
		{
			bool isEdit = false;
			MenuItem btnEdit = DrabelioActivity.CurrentActivity.GetMenuItem (Resource.Id.menuEdit);
			if (btnEdit != null) {
				// currently in mode 
				isEdit = true;
			}
			if (this.RespondsToEditMode) {
				// show edit tools that allow for the selection of all records for delete 
				TableControl._editTools.Visibility = (isEdit) ? ViewStates.Visible: ViewStates.Gone;

				if (isEdit) {
					this.TableControl.SetChoiceMode (ChoiceMode.Multiple);
				} else {
					this.TableControl.SetChoiceMode (ChoiceMode.Single);
					Data.SelectRow (-1, -1);
					TableControl.ReloadData ();
				}
			}
		}
		public void ReloadData() {
			TableControl.ReloadData ();
			return;
		}
		/// <summary>
		/// While the list is in multiple choice under edit mode, the data's selection is kept so
		/// that a refresh does not drop the rows ticked so far. In every other case the selection
		/// is cleared before the rows are redrawn.
		/// </summary>
		public override bool Refresh (int level = 0) {
			bool clear_selection = true;
			if (RespondsToEditMode && TableControl != null) {
				if (this.TableControl.GetChoiceMode () == Android.Widget.ChoiceMode.Multiple) {
					clear_selection = false;
				}
			}
			if (clear_selection == true) {
				Data.ClearSelection ();
			}
			this.TableControl.ReloadData ();
			this.SetBackgroundColor (IsEnabled ? Constants.NormalFieldBackground : (Android.Graphics.Color)Setup.Instance.ReadonlyBackgroundColor);
			return base.Refresh (level);
		}
		/// <summary>
		/// In multiple choice each click toggles the record, based on its Selected flag read
		/// through IRecordTable, so Data must also implement that interface. The list's checked
		/// state is updated to match. A disabled table deselects the clicked row instead.
		/// </summary>
		public void DoOnClick (int section, int row, DataType data) {
			if (IsEnabled) {
				if (TableControl.GetChoiceMode () == ChoiceMode.Multiple) {
					if (((IRecordTable)Data).GetData (section, row).Selected) {
						Data.DeselectRow (section, row);
						TableControl.SetRowSelection (section, row, false);
					} else {
						Data.SelectRow (section, row, false);
						TableControl.SetRowSelection (section, row, true);
					}
				} else if (OnClick != null) {
					// A subscribed handler replaces the row's own selection (as in DataGridTable),
					// which would open the same record a second time.
					OnClick (section, row, data);
					TableControl.ReloadData ();
				} else {
					Data.SelectRow (section, row);
				}
			} else {
				Data.DeselectRow (section, row);
			}
			// Calling base.Refresh bypasses this class's Refresh override, which in single choice
			// would clear the selection just made.
			base.Refresh (0);
		}
		/// <summary>
		/// Without a long-click subscriber, a long press behaves like an ordinary click.
		/// </summary>
		public void DoOnLongClick (int section, int row, DataType data) {
			if (OnLongClick != null) {
				OnLongClick (section, row, data);
				return;
			}
			DoOnClick (section, row, data);
		}
		public void ScrollToRow (int section, int row) {
			TableControl.ScrollToRow (section, row);
		}
		public void DeselectRow (int section, int row) {
		}
		/// <summary>
		/// Lays out the list with weight 1 so it takes the spare height. Below it come the
		/// select-all toolbar, then the caller's toolbar, which is only added when items is
		/// non-empty.
		/// </summary>
		public class TableCtrl : Android.Widget.LinearLayout {
			protected TableAdapter _adapter;
			protected TableListView _table;

			protected Toolbar _toolbar;
			public Toolbar _editTools;
			Table<Cell, CellLayout, DataType> _Parent;

			public TableCtrl (Context context, Table<Cell, CellLayout, DataType> parent, MenuItem[] items): base (context) {
				_Parent = parent;
				Orientation = Android.Widget.Orientation.Vertical;

				ShapeDrawable background = new ShapeDrawable (new RectShape ());
				background.Paint.Color = Constants.TableBackground;
				background.Paint.SetStyle (Paint.Style.Fill);
				ShapeDrawable border = new ShapeDrawable (new RectShape ());
				border.Paint.Color = Constants.TableBorder;
				border.Paint.SetStyle (Paint.Style.Stroke);
				border.Paint.StrokeWidth = 2;
				Background = new LayerDrawable(new Drawable [] {background, border});

				SetPadding (2, 2, 2, 2);

				_adapter = new TableAdapter (parent);
				_table = new TableListView (context, parent);
				_table.Adapter = _adapter;

				LayoutParams llp = new LayoutParams (-1, _table.MinimumHeight);
				llp.Weight = 1;
				AddView (_table, llp);

				if (this._editTools == null) {
					MenuItem selectAll = new MenuItem (Res.ButtonSelectAll, (sender, item) => SelectAll ());
					MenuItem[] editItems = new MenuItem [1] { selectAll };
					_editTools = new Toolbar (context, editItems);
					_editTools.Visibility = ViewStates.Gone;
				}
				{
					LayoutParams btnlp = new LayoutParams (-1, -2);
					this.AddView (_editTools, btnlp);
				}

				if (items != null && items.Length > 0) {
					_toolbar = new Toolbar (context, items);
					llp = new LayoutParams (-1, -2);
					AddView (_toolbar, llp);
				}
			}
			/// <summary>
			/// Walks every flat list position and skips header rows (negative Row). For each record
			/// it ticks the list item and selects the record in the data. The object return type
			/// lets it serve as the MenuItem callback.
			/// </summary>
			private object SelectAll ()
			{
				int count = this._adapter.Count;
				for (int i = 0; i < count; i++) {
					TableAdapter.RecordPos position = this._adapter.GetPosition (i);
					if (position.Row < 0 || position.Section < 0) {
						// section 
					} else {
						this._table.SetItemChecked (i, true);
						this._Parent.Data.SelectRow (position.Section, position.Row, false);
					}

				}
				_adapter.NotifyDataSetChanged ();
				return null;
			}
			public ChoiceMode GetChoiceMode()
			{
				return this._table.ChoiceMode;
			}
			public void SetChoiceMode(ChoiceMode value)
			{
				this._table.ChoiceMode = value;
			}
			/// <summary>
			/// Converts the section and row to a flat list index so the ListView's checked state
			/// stays in step with the data.
			/// </summary>
			public void SetRowSelection (int section, int row, bool isSelected) {
				int pos = this._adapter.GetPosition (section, row);
				this._table.SetItemChecked (pos, isSelected);
				_adapter.NotifyDataSetChanged ();
			}
			public void SetDivider (Drawable divider, int height) {
				this._table.Divider = divider;
				this._table.DividerHeight = height;
			}


			/// <summary>
			/// Sums the minimum heights of the list, the caller's toolbar and the edit tools (the
			/// last only while visible), capped at the larger device dimension. For example, a list
			/// of 900 plus a toolbar of 120 on a 1080 by 1920 screen gives 1020.
			/// </summary>
			protected override int SuggestedMinimumHeight {
				get{
					int height = 0;
					if (this._table != null) {
						height += _table.MinimumHeight;
					}
					if (this._toolbar != null) {
						height += _toolbar.MinimumHeight;
					}
					if (this._editTools != null && this._editTools.Visibility == ViewStates.Visible) {
						height += _editTools.MinimumHeight;
					}

					height = Math.Min (height, Math.Max(DrabelioApplication.DeviceHeight, DrabelioApplication.DeviceWidth));
					return height;
				}
			}
			public override int MinimumHeight {
				get {
					return this.SuggestedMinimumHeight;
				}
			}
			public void ScrollToRow (int section, int row)
			{
				_table.SmoothScrollToPosition (_adapter.GetPosition (section, row));
			}
			/// <summary>
			/// Notifying the adapter can move the page that holds this table, so the page's scroll
			/// offsets are saved first and restored if they changed.
			/// </summary>
			public void ReloadData() {
				if (this._Parent != null && this._Parent.Page != null) {
					int currX = this._Parent.Page.ScrollX;
					int currY = this._Parent.Page.ScrollY;
					_adapter.NotifyDataSetChanged ();
					if (this._Parent.Page.ScrollX != currX || this._Parent.Page.ScrollY != currY) {
						// page scrolled, scroll it back 
						this._Parent.Page.ScrollTo (currX, currY);
					}
				} else {
					_adapter.NotifyDataSetChanged ();
				}
				this._table.RefreshDrawableState ();
				this._table.Invalidate ();
			}
		}
		/// <summary>
		/// The minimum height is one cell's height times the row count the data asks for, capped at
		/// 90% of the larger device dimension.
		/// </summary>
		public class TableListView: ListView {
			int cell_height;
			int min_height;
			public TableListView(Context context, Table<Cell, CellLayout, DataType> parent): base (context) {
				// A fixed layout is measured once on a sample cell with no data. Variable layouts
				// fall back to 100 per row. For example, 80 per row times 30 rows gives 2400,
				// which a 1920 screen caps to 1728.
				if (parent.CellDef != null && !parent.CellDef.IsVariableLayout) {
					Cell cell = new Cell ();
					cell.Init (parent, parent.CellDef);
					cell_height = (int)cell.CellHeight (null, parent.CellDef, 0, 0);
				} else {
					cell_height = 100;
				}

				min_height = cell_height * parent.Data.GetTableHeight ();
				min_height = Math.Min (min_height, Math.Max(DrabelioApplication.DeviceHeight, DrabelioApplication.DeviceWidth) * 9 / 10);
			}
			protected override int SuggestedMinimumHeight {
				get {
					return min_height;
				}
			}
			public override int MinimumHeight {
				get {
					return this.SuggestedMinimumHeight;
				}
			}
			/// <summary>
			/// Layout exceptions are written to the console and dropped, so a failed layout pass
			/// leaves the list as it was instead of propagating.
			/// </summary>
			protected override void LayoutChildren () {
				try {
					base.LayoutChildren ();
				} catch (Exception x) {
					System.Console.WriteLine ("**** Ignoring ListView.LayoutChildren error: " + x.Message);
				}
			}
		}

		public class TableAdapter : BaseAdapter {
			private Table<Cell, CellLayout, DataType> _parent;
			public TableAdapter (Table<Cell, CellLayout, DataType> parent) {
				_parent = parent;
			}

			public class RecordPos {
				public int Section;
				public int Row;
				public RecordPos (int section, int row) {
					Section = section;
					Row = row;
				}
			}
			/// <summary>
			/// Maps a flat list index to a section and row, where Row -1 marks a section header.
			/// With zero or one section the index is the row. Otherwise every section takes one
			/// header slot plus its rows, except an untitled section 0, which has no header.
			/// Example with titled sections of 3 and 2 rows: index 5 leaves 5 after section 0 (5
			/// &gt; 3), subtracts 4 to get 1, and lands on section 1, row 0. An index past the end
			/// returns null.
			/// </summary>
			public RecordPos GetPosition(int index)
			{
				int remaining = index;
				int sections = this._parent.Data.NumberOfSections();
				if (sections <= 1) {
					return new TableAdapter.RecordPos (0, index);
				}
				for (int section = 0; section < sections; section++) {
					int rows = this._parent.Data.RowsInSection(section);
					if (string.IsNullOrEmpty(this._parent.Data.TitleOfSection(section)) && section == 0) {
						if (remaining < rows) {
							return new TableAdapter.RecordPos(section, remaining);
						}
						remaining -= rows;
					} else {
						if (remaining == 0) {
							return new TableAdapter.RecordPos(section, -1);
						}
						if (remaining <= rows) {
							return new TableAdapter.RecordPos(section, remaining - 1);
						}
						remaining -= rows + 1;
					}
				}
				return null;
			}
			/// <summary>
			/// This is the inverse of GetPosition(int). With titled sections of 3 and 2 rows,
			/// section 1 row 0 starts at 1, adds 3, then adds 1, giving 5. If section 0 is
			/// untitled, one is subtracted for it, giving 4.
			/// </summary>
			public int GetPosition(int section, int row) {
				int pos;
				if (this._parent.Data.NumberOfSections () == 1) {
					return row;
				}
				pos = section;
				for (int i = 0; i < section; i++) {
					if (string.IsNullOrEmpty (this._parent.Data.TitleOfSection (i)) && i == 0) {
						pos -= 1;
					}
					pos += this._parent.Data.RowsInSection (i);
				}
				pos += row + 1;
				if (section == 0 && string.IsNullOrEmpty (this._parent.Data.TitleOfSection (0))) {
					pos -= 1;
				}
				return pos;
			}
			/// <summary>
			/// The count is one header per section plus all rows, minus one when section 0 is
			/// untitled. A single section counts only its rows, since no header is shown.
			/// </summary>
			public override int Count
			{
				get
				{
					int sections = this._parent.Data.NumberOfSections();
					if (sections == 1)
					{
						return this._parent.Data.RowsInSection(0);
					}
					if (sections == 0)
					{
						return 0;
					}
					int count = sections;
					for (int i = 0; i < sections; i++)
					{
						if (string.IsNullOrEmpty(this._parent.Data.TitleOfSection(i)) && i == 0)
						{
							count--;
						}
						count += this._parent.Data.RowsInSection(i);
					}
					return count;
				}
			}
			/// <summary>
			/// Headers and record cells use separate view types so the ListView never passes a
			/// HeaderView for recycling as a cell, or the reverse.
			/// </summary>
			public override int ViewTypeCount {
				get {
					return 2;
				}
			}
			public override bool AreAllItemsEnabled()
			{
				return false;
			}
			/// <summary>
			/// Header rows and positions beyond the data are disabled, so the list does not treat
			/// them as clickable.
			/// </summary>
			public override bool IsEnabled(int index) {
				RecordPos recordpos = this.GetPosition (index);
				if (recordpos == null || recordpos.Row < 0) {
					return false;
				}
				return true;
			}
			public override int GetItemViewType (int index) {
				if (!this.IsEnabled (index)) {
					return 0;
				}
				return 1;
			}
			/// <summary>
			/// Recycled views are reused when they have the right type. A recycled Cell is not
			/// initialised again; only SetData receives the current layout. Any exception is shown
			/// in a message box, and whatever view was built so far is returned.
			/// </summary>
			public override View GetView(int index, View oldview, ViewGroup parent) {
				View view = oldview;
				try {
					RecordPos position = this.GetPosition (index);
					if (position == null) {
						return null;
					}
					if (position.Row < 0) {
						string label = this._parent.Data.TitleOfSection (position.Section);
						if (view as HeaderView == null) {
							view = new HeaderView (this._parent, label);
						}
						((HeaderView)view).Set (label);
					} else {
						DataType data = this._parent.Data.GetData (position.Section, position.Row);
						Cell cell = default(Cell);
						if (oldview as Cell != null) {
							cell = (Cell)oldview;
						}
						CellLayout cell_layout = this._parent.Data.GetCellLayout (position.Section, position.Row);
						if (cell == null) {
							// create a new one
							cell = new Cell ();
							cell.Init (_parent, cell_layout);
						}
						cell.SetData (data, cell_layout, position.Section, position.Row);
						view = cell;

					}
				} catch (Exception x) {
					MessageBox.Show (x);
				}
				return view;
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return position;
			}

			public override long GetItemId(int position)
			{
				return (long)position;
			}
			/// <summary>
			/// Notifying right after an observer registers makes the attached ListView read the
			/// current count straight away.
			/// </summary>
			public override void RegisterDataSetObserver (Android.Database.DataSetObserver observer) {
				base.RegisterDataSetObserver (observer);
				this.NotifyDataSetChanged ();
			}
		}
		/// <summary>
		/// Every header is given the same HeaderBackground Drawable instance from the parent table.
		/// </summary>
		public class HeaderView : TextView {

			public HeaderView (Table<Cell, CellLayout, DataType> parent, string label) : base (parent.Context) {
				this.Background = parent.HeaderBackground;
				this.Text = label;
				this.SetTextColor((Android.Graphics.Color)parent.HeaderTextColor);
				this.SetTextSize (ComplexUnitType.Sip, (float)parent.HeaderTextFont.Size);
				this.SetTypeface(parent.HeaderTextFont, parent.HeaderTextFont);
				this.Gravity = GravityFlags.CenterHorizontal;
			}
			public void Set (string label) {
				this.Text = label;
			}
		}
	}
	/// <summary>
	/// Default cell: it keeps the last section, row and record passed to SetData, so that a
	/// recycled cell reports its current row when clicked.
	/// </summary>
	public class TableCell<CellLayout, DataType>: LinearLayout, ICell<CellLayout, DataType> {
		ICellParent <DataType> _Parent;
		DataType _Data;
		int _Section;
		int _Row;
		public TableCell () : base (DrabelioActivity.CurrentActivity) {
			SetBackgroundColor (Android.Graphics.Color.White);
			SetPadding (2, 2, 2, 2);
			Click += HandleClick;
			LongClick += HandleLongClick;
		}
		/// <summary>
		/// Returns the view's current Height, which is only meaningful after the cell has been laid
		/// out.
		/// </summary>
		public virtual float CellHeight (DataType data, CellLayout cell_layout, int section, int row) {
			return Height;
		}
		/// <summary>
		/// parent must implement ICellParent; otherwise the cast throws.
		/// </summary>
		public virtual void Init (object parent, CellLayout cell_layout) {
			_Parent	= (ICellParent <DataType>)parent;
		}
		protected virtual void HandleLongClick (object sender, LongClickEventArgs e)
		{
			_Parent.DoOnLongClick (_Section, _Row, _Data);
		}
		protected virtual void HandleClick (object sender, EventArgs e)
		{
			_Parent.DoOnClick (_Section, _Row, _Data);
		}
		public virtual void SetData(DataType data, CellLayout cell_layout, int section, int row) {
			_Data = data;
			_Section = section;
			_Row = row;
		}
	}
}
