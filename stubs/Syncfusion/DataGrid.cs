// Stand-in for Syncfusion's data grid for Android (Syncfusion.SfDataGrid, Syncfusion.SfDataGrid.Android):
// a plain view, nothing is drawn. It keeps the columns, sort and group descriptions, comparers,
// renderers, style and selection it is given, and shows its items as rows of cell views (a header
// row, a caption row per group, a row per item, selected ones marked so), sorted and grouped. Tapping a header sorts by its
// column; tapping, double tapping and long pressing a row raise the grid's events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Syncfusion.Data;
using Syncfusion.GridCommon.ScrollAxis;
using Syncfusion.StandIn;

namespace Syncfusion.SfDataGrid.Android
{
    /// <summary>The grid library's own drawables.</summary>
    public static partial class Resource
    {
        public static partial class Drawable
        {
            public const int Ascending = 0x7f0a0001;
        }
    }
}

namespace Syncfusion.SfDataGrid
{
    public enum ColumnSizer { None = 0, AutoLastColumnFill = 1, Star = 2 }

    public enum SelectionMode { None = 0, Single = 1, Multiple = 2 }

    public enum ScrollToPosition { Start = 0, MakeVisible = 1, Center = 2, End = 3 }

    public enum VerticalOverScrollMode { Bounce = 0, None = 1 }

    public enum GridLinesVisibility { None = 0, Horizontal = 1, Vertical = 2, Both = 3 }

    public partial struct Thickness
    {
        public Thickness(double uniformLength) { Left = Top = Right = Bottom = uniformLength; }
        internal double Left;
        internal double Top;
        internal double Right;
        internal double Bottom;
    }

    public partial class GridColumn
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        /// <summary>The width in dp; NaN (at start) lets the column sizer choose it.</summary>
        public double Width { get; set; } = double.NaN;
        public bool AllowSorting { get; set; } = true;
        public Thickness TextMargin { get; set; } = new Thickness(4);
        public bool LoadUIView { get; set; }
        /// <summary>The GridCell type whose view shows this column's cells (null for text).</summary>
        public Type UserCellType { get; set; }
        internal double ActualWidth;
    }

    public partial class GridTextColumn : GridColumn
    {
    }

    public partial class GridColumnCollection : ObservableCollection<GridColumn>
    {
    }

    /// <summary>The data of one cell: the row's item and the column's value in it.</summary>
    public partial class DataColumnBase
    {
        internal DataColumnBase(object rowData, object cellValue)
        {
            RowData = rowData;
            CellValue = cellValue;
        }

        public object RowData { get; }
        public object CellValue { get; }
    }

    public partial class GridCellRendererBase
    {
        public SfDataGrid DataGrid { get; internal set; }
    }

    /// <summary>Shows a cell's value in a text view; subclasses dress the view.</summary>
    public partial class GridCellTextViewRenderer : GridCellRendererBase
    {
        public virtual void OnInitializeDisplayView(DataColumnBase dataColumn, TextView view)
        {
            view.Text = dataColumn.CellValue == null ? "" : Convert.ToString(dataColumn.CellValue, CultureInfo.CurrentCulture);
        }

        protected virtual void OnLayout(RowColumnIndex rowColumnIndex, View view, int left, int top, int right, int bottom) { }

        internal void LayoutCell(RowColumnIndex rowColumnIndex, View view) { OnLayout(rowColumnIndex, view, view.Left, view.Top, view.Right, view.Bottom); }
    }

    /// <summary>The cell renderers by the kind of cell they render ("TextView" for text cells).</summary>
    public partial class GridCellRendererCollection
    {
        private readonly Dictionary<string, GridCellRendererBase> renderers = new Dictionary<string, GridCellRendererBase>();
        private readonly SfDataGrid grid;

        internal GridCellRendererCollection(SfDataGrid grid)
        {
            this.grid = grid;
            Add("TextView", new GridCellTextViewRenderer());
        }

        public void Add(string key, GridCellRendererBase renderer)
        {
            if (renderers.ContainsKey(key))
                throw new ArgumentException("A renderer for '" + key + "' is already there.");
            renderer.DataGrid = grid;
            renderers.Add(key, renderer);
        }

        public bool Remove(string key) { return renderers.Remove(key); }

        public void Clear() { renderers.Clear(); }

        internal GridCellRendererBase Find(string key)
        {
            renderers.TryGetValue(key, out var renderer);
            return renderer;
        }
    }

    /// <summary>A cell shown by a view of the column's own type (GridColumn.UserCellType).</summary>
    public partial class GridCell : ViewGroup
    {
        public GridCell(Context context) : base(context) { }

        public DataColumnBase DataColumn { get; internal set; }

        /// <summary>The grid calls UnLoad when it drops the cell's row.</summary>
        public bool CanRendererUnload { get; set; }

        protected virtual void UnLoad() { }

        internal void Unload() { UnLoad(); }

        protected override void OnLayout(bool changed, int l, int t, int r, int b) { }
    }

    /// <summary>One row of the grid: its cell views side by side.</summary>
    public partial class VirtualizingCellsControl : LinearLayout
    {
        internal VirtualizingCellsControl(Context context, int rowIndex) : base(context)
        {
            RowIndex = rowIndex;
            Orientation = Orientation.Horizontal;
        }

        internal int RowIndex { get; }
        internal object RowData;
        internal readonly List<KeyValuePair<RowColumnIndex, TextView>> TextCells = new List<KeyValuePair<RowColumnIndex, TextView>>();
        internal GridCellTextViewRenderer Renderer;

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (Renderer != null)
            {
                foreach (var cell in TextCells)
                    Renderer.LayoutCell(cell.Key, cell.Value);
            }
        }
    }

    public partial class DataGridStyle
    {
        public virtual int GetHeaderSortIndicatorUp() { return Android.Resource.Drawable.Ascending; }
        public virtual Color GetHeaderBackgroundColor() { return Color.Argb(255, 245, 245, 245); }
        public virtual Color GetHeaderForegroundColor() { return Color.Argb(255, 0, 0, 0); }
        public virtual Color GetRecordBackgroundColor() { return Color.Argb(255, 255, 255, 255); }
        public virtual Color GetRecordForegroundColor() { return Color.Argb(255, 0, 0, 0); }
        public virtual Color GetCaptionSummaryRowBackgroundColor() { return Color.Argb(255, 232, 232, 232); }
        public virtual Color GetCaptionSummaryRowForegroundColor() { return Color.Argb(255, 51, 51, 51); }
        public virtual Color GetAlternatingRowBackgroundColor() { return GetRecordBackgroundColor(); }
        public virtual GridLinesVisibility GetGridLinesVisibility() { return GridLinesVisibility.Horizontal; }
        public virtual Color GetSelectionBackgroundColor() { return Color.Argb(255, 227, 227, 227); }
        public virtual Color GetSelectionForegroundColor() { return Color.Argb(255, 0, 0, 0); }
        public virtual Color GetBorderColor() { return Color.Argb(255, 180, 180, 180); }
        public virtual Color GetLoadMoreViewBackgroundColor() { return Color.Argb(255, 255, 255, 255); }
        public virtual Color GetLoadMoreViewForegroundColor() { return Color.Argb(255, 0, 0, 0); }
    }

    public partial class GridTappedEventArgs : EventArgs
    {
        internal GridTappedEventArgs(RowColumnIndex index, object rowData) { RowColumnIndex = index; RowData = rowData; }
        public RowColumnIndex RowColumnIndex { get; }
        public object RowData { get; }
    }

    public partial class GridDoubleTappedEventArgs : EventArgs
    {
        internal GridDoubleTappedEventArgs(RowColumnIndex index, object rowData) { RowColumnIndex = index; RowData = rowData; }
        public RowColumnIndex RowColumnIndex { get; }
        public object RowData { get; }
    }

    public partial class GridLongPressedEventArgs : EventArgs
    {
        internal GridLongPressedEventArgs(RowColumnIndex index, object rowData) { RowColumnIndex = index; RowData = rowData; }
        public RowColumnIndex RowColumnIndex { get; }
        public object RowData { get; }
    }

    public partial class GridLoadedEventArgs : EventArgs
    {
    }

    public partial class QueryRowHeightEventArgs : EventArgs
    {
        internal QueryRowHeightEventArgs(int rowIndex, double height) { RowIndex = rowIndex; Height = height; }
        public int RowIndex { get; }
        public double Height { get; set; }
        public bool Handled { get; set; }
    }

    public partial class DataGridSortColumnsChangedEventArgs : EventArgs
    {
        internal DataGridSortColumnsChangedEventArgs(IList<SortColumnDescription> added) { AddedItems = added; }

        public IList<SortColumnDescription> AddedItems { get; }
    }

    public static partial class GridIndexResolver
    {
        /// <summary>The header row comes first.</summary>
        public static int GetHeaderIndex(SfDataGrid dataGrid) { return 0; }
    }

    public static partial class SfDataGridHelpers
    {
        /// <summary>The height a row needs: the row height for each line of its tallest text.</summary>
        public static double GetRowHeight(SfDataGrid dataGrid, int rowIndex)
        {
            // Only text lines are counted here, so a row of one-line text gives RowHeight, and
            // GridCell views add nothing, whereas Syncfusion's helper measures the cells' content.
            var row = dataGrid.FindRow(rowIndex);
            if (row == null)
                return 0;
            int lines = 1;
            foreach (var cell in row.TextCells)
                lines = Math.Max(lines, (cell.Value.Text ?? "").Split('\n').Length);
            return dataGrid.RowHeight * lines;
        }
    }

    /// <summary>Sizes the columns whose width is not set, as the grid's ColumnSizer says.</summary>
    public partial class GridColumnSizer
    {
        private readonly SfDataGrid grid;

        public GridColumnSizer(SfDataGrid dataGrid) { grid = dataGrid ?? throw new ArgumentNullException(nameof(dataGrid)); }

        public void Refresh(bool resetColumnWidths)
        {
            grid.SizeColumns();
            grid.RequestLayout();
        }
    }

    public partial class SfDataGrid : FrameLayout
    {
        private const double DefaultColumnWidth = 100;

        private readonly LinearLayout _Rows;
        private readonly List<VirtualizingCellsControl> _RowViews = new List<VirtualizingCellsControl>();
        private readonly Dictionary<int, double> _RowHeights = new Dictionary<int, double>();
        private readonly TapTracker _Taps = new TapTracker();
        private object _ItemsSource;
        private SelectionMode _SelectionMode = SelectionMode.None;
        private bool _Loaded;
        private int _TopRowIndex = 1;

        public SfDataGrid(Context context) : base(context)
        {
            _Rows = new LinearLayout(context) { Orientation = Orientation.Vertical };
            AddView(_Rows, new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
            CellRenderers = new GridCellRendererCollection(this);
            Columns.CollectionChanged += DescriptionsChanged;
            SortColumnDescriptions.CollectionChanged += DescriptionsChanged;
            GroupColumnDescriptions.CollectionChanged += DescriptionsChanged;
            SortComparers.CollectionChanged += DescriptionsChanged;
            SelectedItems.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                    Restyle(null);
                else
                {
                    var changed = new HashSet<object>();
                    if (e.NewItems != null) foreach (object item in e.NewItems) changed.Add(item);
                    if (e.OldItems != null) foreach (object item in e.OldItems) changed.Add(item);
                    Restyle(changed);
                }
            };
        }

        public event EventHandler<GridTappedEventArgs> GridTapped;
        public event EventHandler<GridDoubleTappedEventArgs> GridDoubleTapped;
        public event EventHandler<GridLongPressedEventArgs> GridLongPressed;
        public event EventHandler<GridLoadedEventArgs> GridLoaded;
        public event EventHandler<QueryRowHeightEventArgs> QueryRowHeight;
        public event EventHandler<DataGridSortColumnsChangedEventArgs> SortColumnsChanged;

        public DataGridStyle GridStyle { get; set; } = new DataGridStyle();
        /// <summary>A group's caption: "{Key}" and "{ItemsCount}" are filled in.</summary>
        public string GroupCaptionTextFormat { get; set; } = "{Key} : {ItemsCount}";
        public GridCellRendererCollection CellRenderers { get; }
        public ColumnSizer ColumnSizer { get; set; } = ColumnSizer.None;
        /// <summary>
        /// Nothing in this stub generates columns, whatever this is set to, so only the columns
        /// added to Columns are shown, whereas Syncfusion's grid creates a column for each public
        /// property of the items when this is true.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;
        public GridColumnCollection Columns { get; } = new GridColumnCollection();
        /// <summary>In pixels.</summary>
        public double RowHeight { get; set; } = 50;
        public double HeaderRowHeight { get; set; } = 50;
        public ObservableCollection<SortComparer> SortComparers { get; } = new ObservableCollection<SortComparer>();
        public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = new ObservableCollection<SortColumnDescription>();
        public ObservableCollection<GroupColumnDescription> GroupColumnDescriptions { get; } = new ObservableCollection<GroupColumnDescription>();
        public bool AllowSorting { get; set; }
        public bool AllowTriStateSorting { get; set; }
        public bool AllowMultiSorting { get; set; }
        public VerticalOverScrollMode VerticalOverScrollMode { get; set; }
        public Type SourceType { get; set; }
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();
        /// <summary>The row index of the item selected last, or -1.</summary>
        public int SelectedIndex { get; private set; } = -1;

        public SelectionMode SelectionMode
        {
            get { return _SelectionMode; }
            set
            {
                _SelectionMode = value;
                if (value == SelectionMode.None)
                    SelectedItems.Clear();
                else if (value == SelectionMode.Single)
                {
                    while (SelectedItems.Count > 1)
                        SelectedItems.RemoveAt(0);
                }
            }
        }

        /// <summary>The view over the items (null without items).</summary>
        public QueryableCollectionView View { get; private set; }

        /// <summary>The items: a QueryableCollectionView, or any enumerable, which is given one.</summary>
        public object ItemsSource
        {
            get { return _ItemsSource; }
            set
            {
                if (View != null)
                    View.Grid = null;
                _ItemsSource = value;
                View = value as QueryableCollectionView ?? (value is IEnumerable items ? new QueryableCollectionView(items) : null);
                if (value != null && View == null)
                    throw new ArgumentException("ItemsSource must be enumerable.");
                if (View != null)
                    View.Grid = this;
                SelectedItems.Clear();
                SelectedIndex = -1;
                RefreshRows();
            }
        }

        public void ScrollToRowIndex(int rowIndex, ScrollToPosition position)
        {
            // This only records the top row that PointToCellRowColumnIndex counts from: nothing
            // scrolls and position is ignored, whereas Syncfusion's grid scrolls the row into view
            // at the given position.
            _TopRowIndex = Math.Max(1, Math.Min(rowIndex, Math.Max(1, _RowViews.Count - 1)));
        }

        /// <summary>The row and column at a point of the grid (pixels; -1 where there is none).</summary>
        public RowColumnIndex PointToCellRowColumnIndex(System.Drawing.Point point)
        {
            int row = -1;
            if (point.Y >= 0 && point.Y < HeaderRowHeight)
                row = 0;
            else if (point.Y >= HeaderRowHeight)
            {
                double y = HeaderRowHeight;
                for (int i = _TopRowIndex; i < _RowViews.Count; i++)
                {
                    y += _RowHeights.TryGetValue(i, out double h) ? h : RowHeight;
                    if (point.Y < y)
                    {
                        row = i;
                        break;
                    }
                }
            }
            int column = -1;
            double x = 0;
            for (int i = 0; i < Columns.Count && row >= 0; i++)
            {
                x += Columns[i].ActualWidth;
                if (point.X < x)
                {
                    column = i;
                    break;
                }
            }
            return new RowColumnIndex(row, column);
        }

        internal VirtualizingCellsControl FindRow(int rowIndex)
        {
            return rowIndex >= 0 && rowIndex < _RowViews.Count ? _RowViews[rowIndex] : null;
        }

        private void DescriptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (View != null && !View.IsDeferred)
                RefreshRows();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ClearRows();
            base.Dispose(disposing);
        }

        // ---- the rows ----

        private void ClearRows()
        {
            foreach (var row in _RowViews)
            {
                for (int i = row.ChildCount - 1; i >= 0; i--)
                {
                    if (row.GetChildAt(i) is GridCell cell && cell.CanRendererUnload)
                        cell.Unload();
                }
            }
            _RowViews.Clear();
            _RowHeights.Clear();
            _Rows.RemoveAllViews();
        }

        internal void SizeColumns()
        {
            double total = Width > 0 ? Width / Math.Max(0.1, Resources?.DisplayMetrics?.Density ?? 1) : 0;
            double fixedWidth = 0;
            var open = new List<GridColumn>();
            foreach (var column in Columns)
            {
                if (double.IsNaN(column.Width))
                    open.Add(column);
                else
                    fixedWidth += column.Width;
            }
            foreach (var column in Columns)
                column.ActualWidth = double.IsNaN(column.Width) ? DefaultColumnWidth : column.Width;
            double left = Math.Max(0, total - fixedWidth);
            if (ColumnSizer == ColumnSizer.Star && open.Count > 0 && total > 0)
            {
                foreach (var column in open)
                    column.ActualWidth = left / open.Count;
            }
            else if (ColumnSizer == ColumnSizer.AutoLastColumnFill && open.Count > 0 && total > 0)
            {
                double used = DefaultColumnWidth * (open.Count - 1);
                open[open.Count - 1].ActualWidth = Math.Max(DefaultColumnWidth, left - used);
            }
        }

        /// <summary>Builds the rows again from the view's items.</summary>
        internal void RefreshRows()
        {
            ClearRows();
            SizeColumns();
            if (View == null)
                return;

            var items = new List<object>();
            foreach (object item in View)
                items.Add(item);

            AddHeaderRow();
            // A row view is built for every item at once, with nothing virtualized, whereas
            // Syncfusion's grid creates views only for the rows in sight and reuses them.
            AddItems(items, 0);
            if (_TopRowIndex >= _RowViews.Count)
                _TopRowIndex = 1;
            Restyle(null);

            if (!_Loaded)
            {
                _Loaded = true;
                GridLoaded?.Invoke(this, new GridLoadedEventArgs());
            }
        }

        private void AddItems(List<object> items, int groupLevel)
        {
            if (groupLevel < GroupColumnDescriptions.Count)
            {
                string groupColumn = GroupColumnDescriptions[groupLevel].ColumnName;
                var groups = new List<KeyValuePair<object, List<object>>>();
                foreach (object item in items)
                {
                    object key = Resolve(item, groupColumn);
                    var group = groups.Find(g => Equals(g.Key, key));
                    if (group.Value == null)
                    {
                        group = new KeyValuePair<object, List<object>>(key, new List<object>());
                        groups.Add(group);
                    }
                    group.Value.Add(item);
                }
                var direction = ListSortDirection.Ascending;
                foreach (var sort in SortColumnDescriptions)
                {
                    if (sort.ColumnName == groupColumn)
                        direction = sort.SortDirection;
                }
                groups.Sort((a, b) => Compare(groupColumn, a.Key, b.Key, direction));
                foreach (var group in groups)
                {
                    AddCaptionRow(group.Key, group.Value.Count);
                    AddItems(group.Value, groupLevel + 1);
                }
                return;
            }

            var sorted = new List<KeyValuePair<int, object>>();
            for (int i = 0; i < items.Count; i++)
                sorted.Add(new KeyValuePair<int, object>(i, items[i]));
            sorted.Sort((a, b) =>
            {
                foreach (var sort in SortColumnDescriptions)
                {
                    int c = Compare(sort.ColumnName, Resolve(a.Value, sort.ColumnName), Resolve(b.Value, sort.ColumnName), sort.SortDirection);
                    if (c != 0)
                        return c;
                }
                return a.Key.CompareTo(b.Key);
            });
            foreach (var pair in sorted)
                AddItemRow(pair.Value);
        }

        private int Compare(string columnName, object x, object y, ListSortDirection direction)
        {
            int c;
            var comparer = SortComparers.FirstOrDefault(s => s.PropertyName == columnName);
            if (comparer?.Comparer != null)
                c = comparer.Comparer.Compare(x, y);
            else if (x == null || y == null)
                c = x == null ? (y == null ? 0 : -1) : 1;
            else if (x is string sx && y is string sy)
                c = string.Compare(sx, sy, StringComparison.CurrentCulture);
            else if (x is IComparable cx && x.GetType() == y.GetType())
                c = cx.CompareTo(y);
            else
                c = string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
            return direction == ListSortDirection.Descending ? -c : c;
        }

        private VirtualizingCellsControl NewRow(object rowData)
        {
            var row = new VirtualizingCellsControl(Context, _RowViews.Count) { RowData = rowData };
            double height = row.RowIndex == 0 ? HeaderRowHeight : RowHeight;
            _RowViews.Add(row);
            _Rows.AddView(row, new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)height));
            return row;
        }

        private LinearLayout.LayoutParams CellParams(GridColumn column)
        {
            float density = Resources?.DisplayMetrics?.Density ?? 1;
            return new LinearLayout.LayoutParams((int)Math.Round(column.ActualWidth * density), LinearLayout.LayoutParams.MatchParent);
        }

        private void AddHeaderRow()
        {
            var row = NewRow(null);
            foreach (var column in Columns)
            {
                var header = new TextView(Context) { Text = column.HeaderText ?? column.MappingName ?? "" };
                if (column.Width == 0)
                    header.Visibility = ViewStates.Gone;
                var sortColumn = column;
                header.Click += (s, e) => SortBy(sortColumn);
                row.AddView(header, CellParams(column));
            }
        }

        private void AddCaptionRow(object key, int count)
        {
            var row = NewRow(null);
            // Only {Key} and {ItemsCount} are filled in here, so a {ColumnName} placeholder, which
            // Syncfusion's grid also fills, stays as written.
            string text = (GroupCaptionTextFormat ?? "{Key}")
                .Replace("{Key}", key == null ? "" : Convert.ToString(key, CultureInfo.CurrentCulture))
                .Replace("{ItemsCount}", count.ToString(CultureInfo.CurrentCulture));
            row.AddView(new TextView(Context) { Text = text }, new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent));
        }

        private void AddItemRow(object item)
        {
            var row = NewRow(item);
            var renderer = CellRenderers.Find("TextView") as GridCellTextViewRenderer;
            row.Renderer = renderer;
            for (int c = 0; c < Columns.Count; c++)
            {
                var column = Columns[c];
                var index = new RowColumnIndex(row.RowIndex, c);
                var data = new DataColumnBase(item, Resolve(item, column.MappingName));
                global::Android.Views.View view;
                if (column.UserCellType != null)
                {
                    var cell = (GridCell)Activator.CreateInstance(column.UserCellType, Context);
                    cell.DataColumn = data;
                    view = cell;
                }
                else
                {
                    var text = new TextView(Context) { Text = data.CellValue == null ? "" : Convert.ToString(data.CellValue, CultureInfo.CurrentCulture) };
                    text.SetPadding((int)column.TextMargin.Left, (int)column.TextMargin.Top, (int)column.TextMargin.Right, (int)column.TextMargin.Bottom);
                    row.TextCells.Add(new KeyValuePair<RowColumnIndex, TextView>(index, text));
                    view = text;
                }
                if (column.Width == 0)
                    view.Visibility = ViewStates.Gone;
                view.Click += (s, e) => Tap(row, index);
                view.LongClick += (s, e) => GridLongPressed?.Invoke(this, new GridLongPressedEventArgs(index, item));
                row.AddView(view, CellParams(column));
            }
            row.Click += (s, e) => Tap(row, new RowColumnIndex(row.RowIndex, -1));
            row.LongClick += (s, e) => GridLongPressed?.Invoke(this, new GridLongPressedEventArgs(new RowColumnIndex(row.RowIndex, -1), item));

            // Only item rows are asked here, once each as the rows are built, and header and
            // caption rows keep their fixed heights, whereas Syncfusion's grid also raises
            // QueryRowHeight for the header row.
            var query = new QueryRowHeightEventArgs(row.RowIndex, RowHeight);
            QueryRowHeight?.Invoke(this, query);
            double height = query.Handled && query.Height > 0 ? query.Height : RowHeight;
            _RowHeights[row.RowIndex] = height;
            row.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)Math.Round(height));
        }

        /// <summary>
        /// Colours the rows (all, or those of the given items) from the style; text cells are then
        /// dressed by the renderer.
        /// </summary>
        private void Restyle(ISet<object> only)
        {
            var style = GridStyle ?? new DataGridStyle();
            var renderer = CellRenderers.Find("TextView") as GridCellTextViewRenderer;
            int record = 0;
            foreach (var row in _RowViews)
            {
                if (row.RowIndex == 0)
                {
                    for (int i = 0; i < row.ChildCount; i++)
                    {
                        var header = (TextView)row.GetChildAt(i);
                        header.SetBackgroundColor(style.GetHeaderBackgroundColor());
                        header.SetTextColor(style.GetHeaderForegroundColor());
                    }
                }
                else if (row.RowData == null)
                {
                    var caption = (TextView)row.GetChildAt(0);
                    caption.SetBackgroundColor(style.GetCaptionSummaryRowBackgroundColor());
                    caption.SetTextColor(style.GetCaptionSummaryRowForegroundColor());
                }
                else if (only != null && !only.Contains(row.RowData))
                    record++;
                else
                {
                    bool selected = row.Selected = SelectedItems.Contains(row.RowData);
                    Color back = selected ? style.GetSelectionBackgroundColor() : (record % 2 == 1 ? style.GetAlternatingRowBackgroundColor() : style.GetRecordBackgroundColor());
                    Color fore = selected ? style.GetSelectionForegroundColor() : style.GetRecordForegroundColor();
                    row.SetBackgroundColor(back);
                    foreach (var cell in row.TextCells)
                    {
                        cell.Value.SetBackgroundColor(back);
                        cell.Value.SetTextColor(fore);
                        var column = Columns[cell.Key.ColumnIndex];
                        var data = new DataColumnBase(row.RowData, Resolve(row.RowData, column.MappingName));
                        if (renderer != null)
                            renderer.OnInitializeDisplayView(data, cell.Value);
                        else
                            cell.Value.Text = data.CellValue == null ? "" : Convert.ToString(data.CellValue, CultureInfo.CurrentCulture);
                    }
                    record++;
                }
            }
        }

        // ---- gestures ----

        private void Tap(VirtualizingCellsControl row, RowColumnIndex index)
        {
            object item = row.RowData;
            if (SelectionMode == SelectionMode.Single)
            {
                SelectedItems.Clear();
                SelectedItems.Add(item);
                SelectedIndex = row.RowIndex;
            }
            else if (SelectionMode == SelectionMode.Multiple)
            {
                if (!SelectedItems.Remove(item))
                {
                    SelectedItems.Add(item);
                    SelectedIndex = row.RowIndex;
                }
                else if (SelectedItems.Count == 0)
                    SelectedIndex = -1;
            }
            bool isDouble = _Taps.IsDoubleTap(item);
            GridTapped?.Invoke(this, new GridTappedEventArgs(index, item));
            if (isDouble)
                GridDoubleTapped?.Invoke(this, new GridDoubleTappedEventArgs(index, item));
        }

        private void SortBy(GridColumn column)
        {
            if (!AllowSorting || !column.AllowSorting)
                return;
            string name = column.MappingName;
            var added = new List<SortColumnDescription>();
            SortColumnDescription current = null;
            foreach (var sort in SortColumnDescriptions)
            {
                if (sort.ColumnName == name)
                    current = sort;
            }
            View?.BeginInit(false);
            if (!AllowMultiSorting)
            {
                foreach (var sort in new List<SortColumnDescription>(SortColumnDescriptions))
                {
                    if (sort != current)
                        SortColumnDescriptions.Remove(sort);
                }
            }
            if (current == null)
            {
                var sort = new SortColumnDescription { ColumnName = name, SortDirection = ListSortDirection.Ascending };
                SortColumnDescriptions.Add(sort);
                added.Add(sort);
            }
            else
            {
                int at = SortColumnDescriptions.IndexOf(current);
                SortColumnDescriptions.Remove(current);
                if (current.SortDirection == ListSortDirection.Ascending || !AllowTriStateSorting)
                {
                    var sort = new SortColumnDescription
                    {
                        ColumnName = name,
                        SortDirection = current.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending,
                    };
                    SortColumnDescriptions.Insert(at, sort);
                    added.Add(sort);
                }
            }
            View?.EndInit();
            RefreshRows();
            SortColumnsChanged?.Invoke(this, new DataGridSortColumnsChangedEventArgs(added));
        }

        // ---- values by mapping name: "Name", "Name.Inner", "Name[key]" ----

        internal static object Resolve(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path))
                return null;
            object value = item;
            foreach (string part in path.Split('.'))
            {
                if (value == null)
                    return null;
                string name = part;
                string key = null;
                int open = part.IndexOf('[');
                if (open >= 0 && part.EndsWith("]", StringComparison.Ordinal))
                {
                    name = part.Substring(0, open);
                    key = part.Substring(open + 1, part.Length - open - 2);
                }
                if (name.Length > 0)
                {
                    var type = value.GetType();
                    var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    if (property != null)
                        value = property.GetValue(value);
                    else
                    {
                        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                        if (field == null)
                            return null;
                        value = field.GetValue(value);
                    }
                }
                if (key != null && value != null)
                {
                    if (value is IDictionary dictionary)
                        value = dictionary.Contains(key) ? dictionary[key] : null;
                    else if (value is IList list && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at))
                        value = at >= 0 && at < list.Count ? list[at] : null;
                    else
                    {
                        var indexer = value.GetType().GetProperty("Item", new[] { typeof(string) });
                        if (indexer == null)
                            return null;
                        value = indexer.GetValue(value, new object[] { key });
                    }
                }
            }
            return value;
        }
    }
}
