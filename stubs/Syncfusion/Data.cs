// Stand-in for Syncfusion's data layer (Syncfusion.Data) and grid coordinates
// (Syncfusion.GridCommon.ScrollAxis) under the data grid stand-in: the view over the grid's items,
// and the descriptions of its sorting and grouping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Syncfusion.GridCommon.ScrollAxis
{
    public partial struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
    }
}

namespace Syncfusion.Data
{
    /// <summary>
    /// Sorts the column whose mapping name is PropertyName with Comparer, which is given the two rows'
    /// values of that column (ascending order; the grid reverses it for a descending sort).
    /// </summary>
    public partial class SortComparer
    {
        public string PropertyName { get; set; }
        public IComparer<object> Comparer { get; set; }
    }

    public partial class SortColumnDescription
    {
        public string ColumnName { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public partial class GroupColumnDescription
    {
        public string ColumnName { get; set; }
    }

    /// <summary>
    /// The grid's view over its items: the grid shows the source's items, grouped and sorted as the
    /// grid's descriptions say, each time the view is refreshed.
    /// </summary>
    public partial class QueryableCollectionView : IEnumerable
    {
        private int deferLevel;

        public QueryableCollectionView(IEnumerable source)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public IEnumerable Source { get; }

        internal Syncfusion.SfDataGrid.SfDataGrid Grid { get; set; }

        internal bool IsDeferred { get { return deferLevel > 0; } }

        /// <summary>Holds back refreshes until EndInit.</summary>
        public void BeginInit(bool keepSelection)
        {
            deferLevel++;
        }

        public void EndInit()
        {
            if (deferLevel > 0)
                deferLevel--;
        }

        /// <summary>Shows the source's items again in the grid.</summary>
        public void Refresh()
        {
            if (!IsDeferred)
                Grid?.RefreshRows();
        }

        public IEnumerator GetEnumerator() { return Source.GetEnumerator(); }
    }
}
