using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SQLite.SQLite3;

namespace SQLite
{
	/// <summary>
	/// A connection to one database file, keyed with SQLCipher when a key is given. Parameters
	/// are bound positionally to the "?" marks. Calls from several threads take turns.
	/// Transactions nest: an inner one is a savepoint, and only the outermost commit ends the
	/// transaction.
	/// </summary>
	public class SQLiteConnection : IDisposable
	{
		private DroidDatabase Db;
		private readonly object Sync = new object();
		private int TransactionDepth = 0;

		public SQLiteConnection(string path, string key)
		{
			Db = new DroidDatabase(path, key);
		}

		public bool IsInTransaction
		{
			get { return TransactionDepth > 0; }
		}

		#region Statements

		/// <summary>
		/// Runs the statement to its end and returns the number of rows it changed.
		/// </summary>
		public int Execute(string sql, params object[] args)
		{
			lock (Sync)
			{
				Statement stmt = Prepare(sql, args);
				try
				{
					while (StepRow(stmt, sql))
					{
					}
					return Db.Changes();
				}
				finally
				{
					stmt.FinalizeStmt();
				}
			}
		}

		/// <summary>
		/// The first column of the first row, or default(T) when there is no row or it is NULL.
		/// </summary>
		public T ExecuteScalar<T>(string sql, params object[] args)
		{
			List<T> list = Query(sql, args, 1, stmt => ToType<T>(ReadColumn(stmt, 0, typeof(T))));
			return list.Count > 0 ? list[0] : default(T);
		}

		/// <summary>
		/// The first column of every row.
		/// </summary>
		public List<T> ExecuteList<T>(string sql, params object[] args)
		{
			return Query(sql, args, int.MaxValue, stmt => ToType<T>(ReadColumn(stmt, 0, typeof(T))));
		}

		/// <summary>
		/// A new T for each row, its columns set by name from the mapping; result columns the
		/// mapping lacks are skipped.
		/// </summary>
		public List<T> Select<T>(TableMapping map, string sql, params object[] args) where T : new()
		{
			return Query(sql, args, int.MaxValue, stmt => ReadRow<T>(stmt, map));
		}

		/// <summary>
		/// The row with this primary key, with the mapping's columns; throws when there is none.
		/// </summary>
		public T Get<T>(TableMapping map, object pk) where T : new()
		{
			TableMapping.Column key = PrimaryKey(map);
			string sql = "select " + ColumnList(map.Columns) + " from \"" + map.TableName + "\" where \"" + key.Name + "\" = ?";
			List<T> list = Query(sql, new object[] { pk }, 1, stmt => ReadRow<T>(stmt, map));
			if (list.Count == 0)
			{
				throw new InvalidOperationException("No row in " + map.TableName + " with " + key.Name + " " + pk);
			}
			return list[0];
		}

		/// <summary>
		/// Inserts the object as a new row; an auto-increment key is set from the database.
		/// </summary>
		public int Insert(object obj, TableMapping map)
		{
			TableMapping.Column[] cols = map.Columns.Where(c => !c.IsAutoInc).ToArray();
			string sql = "insert into \"" + map.TableName + "\"(" + ColumnList(cols) + ") values (" + string.Join(",", cols.Select(c => "?")) + ")";
			lock (Sync)
			{
				int count = Execute(sql, cols.Select(c => c.GetValue(obj)).ToArray());
				TableMapping.Column autoinc = map.Columns.FirstOrDefault(c => c.IsAutoInc);
				if (autoinc != null)
				{
					autoinc.SetValue(obj, System.Convert.ChangeType(Db.LastInsertRowid(), autoinc.ColumnType, CultureInfo.InvariantCulture));
				}
				return count;
			}
		}

		/// <summary>
		/// Writes every column of the object to the row with its primary key.
		/// </summary>
		public int Update(object obj, TableMapping map)
		{
			TableMapping.Column key = PrimaryKey(map);
			TableMapping.Column[] cols = map.Columns.Where(c => c != key).ToArray();
			if (cols.Length == 0)
			{
				return 0;
			}
			string sql = "update \"" + map.TableName + "\" set " + string.Join(",", cols.Select(c => "\"" + c.Name + "\" = ?")) + " where \"" + key.Name + "\" = ?";
			List<object> args = cols.Select(c => c.GetValue(obj)).ToList();
			args.Add(key.GetValue(obj));
			return Execute(sql, args.ToArray());
		}

		#endregion

		#region Tables

		public TableMapping GetMapping(Type type, string table_name)
		{
			return new TableMapping(type, table_name);
		}

		/// <summary>
		/// Creates the table when it is missing and adds the columns it lacks, then the indexes of
		/// the indexed columns.
		/// </summary>
		public void CreateTable(TableMapping map)
		{
			lock (Sync)
			{
				Execute("create table if not exists \"" + map.TableName + "\"(" + string.Join(",", map.Columns.Select(c => c.Declaration())) + ")");

				HashSet<string> existing = new HashSet<string>(
					Query("pragma table_info(\"" + map.TableName + "\")", new object[0], int.MaxValue, stmt => stmt.ColumnText(1)),
					StringComparer.OrdinalIgnoreCase);
				foreach (TableMapping.Column col in map.Columns)
				{
					if (!existing.Contains(col.Name))
					{
						Execute("alter table \"" + map.TableName + "\" add column " + col.Declaration());
					}
				}

				foreach (TableMapping.Column col in map.Columns.Where(c => c.IsIndexed))
				{
					Execute("create index if not exists \"" + map.TableName + "_" + col.Name + "\" on \"" + map.TableName + "\"(\"" + col.Name + "\")");
				}
			}
		}

		#endregion

		#region Transactions

		public void BeginTransaction()
		{
			lock (Sync)
			{
				Execute(TransactionDepth == 0 ? "begin transaction" : "savepoint S" + TransactionDepth);
				TransactionDepth++;
			}
		}

		/// <summary>
		/// Ends the innermost transaction; outside a transaction it does nothing.
		/// </summary>
		public void Commit()
		{
			lock (Sync)
			{
				if (TransactionDepth == 0)
				{
					return;
				}
				TransactionDepth--;
				Execute(TransactionDepth == 0 ? "commit" : "release S" + TransactionDepth);
			}
		}

		/// <summary>
		/// Undoes the innermost transaction; outside a transaction it does nothing.
		/// </summary>
		public void Rollback()
		{
			lock (Sync)
			{
				if (TransactionDepth == 0)
				{
					return;
				}
				TransactionDepth--;
				if (TransactionDepth == 0)
				{
					Execute("rollback");
				}
				else
				{
					Execute("rollback to S" + TransactionDepth);
					Execute("release S" + TransactionDepth);
				}
			}
		}

		#endregion

		public void Close()
		{
			lock (Sync)
			{
				if (Db != null)
				{
					Db.Close();
					Db = null;
				}
			}
		}

		public void Dispose()
		{
			Close();
		}

		#region Helpers

		private Statement Prepare(string sql, object[] args)
		{
			if (Db == null)
			{
				throw new InvalidOperationException("The database is closed");
			}
			Statement stmt = Db.Prepare(sql);
			try
			{
				for (int i = 0; args != null && i < args.Length; i++)
				{
					int r = Bind(stmt, i + 1, args[i]);
					if (r != (int)Result.OK)
					{
						throw new SQLiteException((Result)r, Db.ErrorMessage() + " binding parameter " + (i + 1) + " of: " + sql);
					}
				}
			}
			catch
			{
				stmt.FinalizeStmt();
				throw;
			}
			return stmt;
		}

		private List<T> Query<T>(string sql, object[] args, int max_rows, Func<Statement, T> read)
		{
			List<T> list = new List<T>();
			lock (Sync)
			{
				Statement stmt = Prepare(sql, args);
				try
				{
					while (list.Count < max_rows && StepRow(stmt, sql))
					{
						list.Add(read(stmt));
					}
				}
				finally
				{
					stmt.FinalizeStmt();
				}
			}
			return list;
		}

		/// <summary>
		/// True when a row is ready, false when the statement is done; throws on errors.
		/// </summary>
		private bool StepRow(Statement stmt, string sql)
		{
			Result r = stmt.Step();
			if (r == Result.Row)
			{
				return true;
			}
			if (r == Result.Done)
			{
				return false;
			}
			throw new SQLiteException(r, Db.ErrorMessage() + " in: " + sql);
		}

		private static int Bind(Statement stmt, int index, object value)
		{
			if (value == null)
			{
				return stmt.BindNull(index);
			}
			if (value is string s)
			{
				return stmt.BindText(index, s);
			}
			if (value is byte[] bytes)
			{
				return stmt.BindBlob(index, bytes);
			}
			if (value is bool b)
			{
				return stmt.BindInt(index, b ? 1 : 0);
			}
			if (value is int || value is short || value is byte || value is sbyte || value is ushort || value is Enum)
			{
				return stmt.BindInt(index, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
			}
			if (value is long || value is uint || value is ulong)
			{
				return stmt.BindInt64(index, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
			}
			if (value is double || value is float || value is decimal)
			{
				return stmt.BindDouble(index, System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
			}
			return stmt.BindText(index, System.Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The column's value as the given type, or null for a NULL.
		/// </summary>
		private static object ReadColumn(Statement stmt, int index, Type type)
		{
			ColType col_type = stmt.ColumnType(index);
			if (col_type == ColType.Null)
			{
				return null;
			}
			Type t = Nullable.GetUnderlyingType(type) ?? type;
			if (t == typeof(string)) return stmt.ColumnText(index);
			if (t == typeof(int)) return stmt.ColumnInt(index);
			if (t == typeof(bool)) return stmt.ColumnInt(index) != 0;
			if (t == typeof(long)) return stmt.ColumnInt64(index);
			if (t == typeof(double)) return stmt.ColumnDouble(index);
			if (t == typeof(float)) return (float)stmt.ColumnDouble(index);
			if (t == typeof(decimal)) return (decimal)stmt.ColumnDouble(index);
			if (t == typeof(short)) return (short)stmt.ColumnInt(index);
			if (t == typeof(byte)) return (byte)stmt.ColumnInt(index);
			if (t == typeof(byte[])) return stmt.ColumnBlob(index);
			if (t.IsEnum) return Enum.ToObject(t, stmt.ColumnInt(index));
			switch (col_type)
			{
			case ColType.Integer: return stmt.ColumnInt64(index);
			case ColType.Float: return stmt.ColumnDouble(index);
			case ColType.Blob: return stmt.ColumnBlob(index);
			default: return stmt.ColumnText(index);
			}
		}

		private static T ToType<T>(object value)
		{
			return value == null ? default(T) : (T)value;
		}

		private static T ReadRow<T>(Statement stmt, TableMapping map) where T : new()
		{
			T obj = new T();
			int count = stmt.ColumnCount();
			for (int i = 0; i < count; i++)
			{
				TableMapping.Column col = map.FindColumn(stmt.ColumnName(i));
				if (col != null)
				{
					col.SetValue(obj, ReadColumn(stmt, i, col.ColumnType));
				}
			}
			return obj;
		}

		private static TableMapping.Column PrimaryKey(TableMapping map)
		{
			if (map.PK == null)
			{
				throw new NotSupportedException("Table " + map.TableName + " has no primary key");
			}
			return map.PK;
		}

		private static string ColumnList(IEnumerable<TableMapping.Column> cols)
		{
			return string.Join(",", cols.Select(c => "\"" + c.Name + "\""));
		}

		#endregion
	}
}
