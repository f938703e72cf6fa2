// Stand-in for Android.Database: a cursor over rows held in memory, and the adapters' data-set observer.
using System;
using System.Collections.Generic;

namespace Android.Database
{
    public partial interface ICursor : IDisposable
    {
        int Count { get; }
        int GetColumnIndex(string columnName);
        bool MoveToFirst();
        string GetString(int columnIndex);
        void Close();
    }

    public partial class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] columns;
        private readonly List<object[]> rows;
        private int position = -1;

        public MatrixCursor(string[] columnNames, List<object[]> rows) { columns = columnNames; this.rows = rows; }

        public int Count => rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public bool MoveToFirst() { position = 0; return rows.Count > 0; }
        /// <summary>
        /// A read before MoveToFirst, at position -1, throws .NET's ArgumentOutOfRangeException
        /// from the list, where Android's MatrixCursor throws CursorIndexOutOfBoundsException.
        /// </summary>
        public string GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
        public void Close() { }
    }

    public abstract partial class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged() { }
    }
}
