namespace Common
{
    /// <summary>
    /// Marks a class that serves rows to a table control.
    /// </summary>
    public interface ITableBase
    {
    }

    /// <summary>
    /// The rows of a table control, in sections, with their cell layout and selection.
    /// </summary>
    public interface ITable<CellLayout, DataType> : IControlData
    {
        int GetTableHeight();
        bool CanStretch();
        int NumberOfSections();
        string TitleOfSection(int section);
        int RowsInSection(int section);
        DataType GetData(int section, int row);
        CellLayout GetCellLayout();
        CellLayout GetCellLayout(int section, int row);
        bool SelectRow(int section, int row);
        bool SelectRow(int section, int row, bool showRecord);
        void DeselectRow(int section, int row);
        void ClearSelection();
        DataType GetSelection();
    }

    /// <summary>
    /// A table of cache records laid out by a list cell definition, whose row icons run actions.
    /// </summary>
    public interface IRecordTable : ITable<Listview.LScript.CellDef, Cache.Record>
    {
        void ExecuteIconAction(Listview.LScript.CellDef.IconObj icon, int section, int row);
    }

    /// <summary>
    /// One row view of a table control.
    /// </summary>
    public interface ICell<CellLayout, DataType>
    {
        void Init(object parent, CellLayout layout);
        float CellHeight(DataType data, CellLayout layout, int section, int row);
        void SetData(DataType data, CellLayout layout, int section, int row);
    }

    /// <summary>
    /// The table control a row view reports its taps to.
    /// </summary>
    public interface ICellParent<DataType>
    {
        void DoOnClick(int section, int row, DataType data);
        void DoOnLongClick(int section, int row, DataType data);
    }

    /// <summary>
    /// The items of a grid control, in sections, with their item size.
    /// </summary>
    public interface IGrid<DataType> : IControlData
    {
        int GetItemWidth();
        int GetItemHeight();
        int NumberOfSections();
        string TitleOfSection(int section);
        int ItemsInSection(int section);
        DataType GetData(int section, int item);
        bool SelectItem(int section, int item);
        bool ResetItem(int section, int item);
    }

    /// <summary>
    /// One item view of a grid control.
    /// </summary>
    public interface IGridCell<DataType>
    {
        void SetData(object parent, object grid, DataType data, int section, int row);
    }

    /// <summary>
    /// Marks the grid control an item view reports its taps to.
    /// </summary>
    public interface IGridCellParent<DataType>
    {
    }
}
