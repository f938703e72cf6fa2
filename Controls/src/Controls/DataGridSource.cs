using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Cache;
using Common;
using DataGridCommon;
using Syncfusion.Data;
using Syncfusion.SfDataGrid;
using static Listview.LScript;

namespace Controls
{
	/// <summary>
	/// What a data grid keeps over its rebuilds: the top row, the selected row and the selection
	/// mode, for the grid whose id is GridId.
	/// </summary>
	public class GridState
	{
		public int GridId;
		public int FirstVisibleRowIndex;
		public int SelectedIndex;
		public SelectionMode SelectionMode;
	}

	/// <summary>
	/// The items of a data grid: one DataGridItem per record of the table, section by section,
	/// holding the record's column texts, colours, icons and status.
	/// </summary>
	public class DataGridSource : IEnumerable<DataGridItem>
	{
		private readonly List<DataGridItem> Items = new List<DataGridItem>();
		// Width in dp of an icon that sets none.
		private readonly float RowHeight;
		private readonly float Density;

		public DataGridSource(float rowHeight, float density)
		{
			RowHeight = rowHeight;
			Density = density;
		}

		public int Count
		{
			get { return Items.Count; }
		}

		/// <summary>
		/// Groups by the cell's group field and sorts by its sort field, then its secondary sort
		/// fields; each is a column of the grid, named by its field's label.
		/// </summary>
		public void SetupGroupingAndSorting(SfDataGrid grid, CellDef cellDef)
		{
			grid.GroupColumnDescriptions.Clear();
			grid.SortColumnDescriptions.Clear();
			if (cellDef.GroupField != null)
			{
				string group = DataGridItem.MappingNameForColumn(cellDef.GroupField.Label);
				grid.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = group });
				if (cellDef.ReverseGroup)
					grid.SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = group, SortDirection = ListSortDirection.Descending });
			}
			if (cellDef.SortField != null)
				AddSort(grid, cellDef.SortField, cellDef.ReverseSort);
			if (cellDef.SecondarySort != null)
			{
				foreach (Field field in cellDef.SecondarySort)
				{
					if (field != cellDef.SortField)
						AddSort(grid, field, cellDef.ReverseSecondary);
				}
			}
		}

		private static void AddSort(SfDataGrid grid, Field field, bool reverse)
		{
			string column = DataGridItem.MappingNameForColumn(field.Label);
			if (grid.SortColumnDescriptions.Any(n => n.ColumnName == column))
				return;
			grid.SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = column, SortDirection = reverse ? ListSortDirection.Descending : ListSortDirection.Ascending });
		}

		/// <summary>
		/// Reads every row of the table again.
		/// </summary>
		public void Refresh(Common.IRecordTable table, int gridId)
		{
			Items.Clear();
			CellDef cell = table.GetCellLayout();
			for (int section = 0; section < table.NumberOfSections(); section++)
			{
				for (int row = 0; row < table.RowsInSection(section); row++)
				{
					Record rec = table.GetData(section, row);
					if (rec != null)
						Items.Add(MakeItem(cell, rec, section, row));
				}
			}
		}

		private DataGridItem MakeItem(CellDef cell, Record rec, int section, int row)
		{
			var item = new DataGridItem(rec);
			item.OriginalSection = section;
			item.OriginalRow = row;
			item.Status = rec.Status;
			item.Colors = cell.Colors.Filter(rec, true);
			foreach (CellDef.ColumnObj column in cell.Columns.Filter(rec, true))
			{
				string text;
				try
				{
					// As in the record list: a formatting failure shows in the cell.
					text = rec.InsertValues(column.Format, true);
					text = rec.Table.Conn.ConvertSpecial(null, text);
				}
				catch (Exception ex)
				{
					text = "(ERROR: " + ex.GetMessage() + ")";
				}
				item.Columns[column.Header] = text;
			}

			float max_width = Global.Constants.SmallIconSize / Density;
			foreach (CellDef.IconObj icon in cell.Icons.Filter(rec, true))
			{
				var holder = new IconHolder(icon, RowHeight);
				if (icon.IsLeft)
					item.ActiveLeftIcons.Add(holder);
				else
					item.ActiveRightIcons.Add(holder);
				max_width = Math.Max(max_width, holder.iconWidth);
			}
			// Icons are drawn square, so the tallest is the widest.
			item.maxIconHeight = max_width * Density;
			return item;
		}

		/// <summary>
		/// The index of the item of the table's row, or -1.
		/// </summary>
		public int TranslatedRowIndex(int section, int row)
		{
			return Items.FindIndex(n => n.OriginalSection == section && n.OriginalRow == row);
		}

		public DataGridItem GetItem(int index)
		{
			return (index >= 0 && index < Items.Count) ? Items[index] : null;
		}

		public float GetMaxIconHeight(int index)
		{
			DataGridItem item = GetItem(index);
			return item == null ? 0 : item.maxIconHeight;
		}

		public void ClearData()
		{
			Items.Clear();
		}

		public IEnumerator<DataGridItem> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// The grid's view over a DataGridSource.
	/// </summary>
	public class QueryableViewExt : QueryableCollectionView
	{
		public QueryableViewExt(DataGridSource source, SfDataGrid grid)
			: base(source)
		{
		}
	}

	/// <summary>
	/// Sorts column texts as numbers where both are numbers, numbers before text, and otherwise as
	/// text.
	/// </summary>
	public class NumberComparer : IComparer<object>
	{
		public int Compare(object x, object y)
		{
			string a = Convert.ToString(x, CultureInfo.CurrentCulture) ?? "";
			string b = Convert.ToString(y, CultureInfo.CurrentCulture) ?? "";
			bool a_num = double.TryParse(a, NumberStyles.Any, CultureInfo.CurrentCulture, out double da);
			bool b_num = double.TryParse(b, NumberStyles.Any, CultureInfo.CurrentCulture, out double db);
			if (a_num && b_num)
				return da.CompareTo(db);
			if (a_num != b_num)
				return a_num ? -1 : 1;
			return string.Compare(a, b, StringComparison.CurrentCulture);
		}
	}
}
