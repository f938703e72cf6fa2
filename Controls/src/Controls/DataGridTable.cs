/*
 * Specializes the generic data grid for record tables, responding to edit mode only when the
 * table's cell layout allows multiple selection.
 */
using UI;

namespace Controls
{
    public class DataGridTable : DataGrid<RecordTable.RecordCell, Listview.LScript.CellDef, Cache.Record>
    {
        public DataGridTable(DrabelioFragment fragment, Common.IRecordTable data, MenuItem[] items, bool add_group_box)
            : base(fragment, data, items, add_group_box)
        {
            RespondsToEditMode = data.GetCellLayout().AllowMultiSelect;
        }
    }
}
