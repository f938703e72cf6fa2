namespace SQLite.SQLite3
{
	/// <summary>
	/// One prepared statement of a database: bind its parameters (from 1), step through its rows
	/// and read their columns (from 0), then finalize it.
	/// </summary>
	public abstract class Statement
	{
		public DroidDatabase Database { get; private set; }

		protected Statement(DroidDatabase database)
		{
			Database = database;
		}

		public abstract Result Step();
		public abstract Result FinalizeStmt();

		public abstract int BindParameterIndex(string name);
		public abstract int BindNull(int index);
		public abstract int BindInt(int index, int val);
		public abstract int BindInt64(int index, long val);
		public abstract int BindDouble(int index, double val);
		public abstract int BindText(int index, string val);
		public abstract int BindBlob(int index, byte[] val);

		public abstract int ColumnCount();
		public abstract string ColumnName(int index);
		public abstract ColType ColumnType(int index);
		public abstract int ColumnInt(int index);
		public abstract long ColumnInt64(int index);
		public abstract double ColumnDouble(int index);
		public abstract string ColumnText(int index);
		public abstract byte[] ColumnBlob(int index);
	}
}
