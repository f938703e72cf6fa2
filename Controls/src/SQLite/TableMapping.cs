using System;
using System.Collections.Generic;
using System.Reflection;

namespace SQLite
{
	/// <summary>
	/// How objects of a type are stored in one table: a column for each public read-write
	/// property without [Ignore], then the extra columns given, whose values the object keeps
	/// itself (IFieldObject).
	/// </summary>
	public class TableMapping
	{
		/// <summary>
		/// An object that holds the values of its table's extra columns.
		/// </summary>
		public interface IFieldObject
		{
			void SetFieldValue(Column col, object value);
			object GetFieldValue(Column col);
		}

		/// <summary>
		/// One column: a property of the mapped type.
		/// </summary>
		public class Column
		{
			public string Name { get; private set; }

			internal Type ColumnType { get; private set; }
			internal int MaxLength { get; private set; }
			internal bool IsPK { get; private set; }
			internal bool IsAutoInc { get; private set; }
			internal bool IsIndexed { get; private set; }

			private PropertyInfo Property;

			protected Column(string name, Type type, int size, bool indexed)
			{
				Name = name;
				ColumnType = type;
				MaxLength = size;
				IsIndexed = indexed;
			}

			internal Column(PropertyInfo prop) : this(prop.Name, prop.PropertyType, 0, prop.IsDefined(typeof(IndexedAttribute), true))
			{
				Property = prop;
				IsPK = prop.IsDefined(typeof(PrimaryKeyAttribute), true);
				IsAutoInc = prop.IsDefined(typeof(AutoIncrementAttribute), true);
			}

			internal virtual object GetValue(object obj)
			{
				return Property.GetValue(obj);
			}

			/// <summary>
			/// A null (a NULL column) leaves a value-type property as it is.
			/// </summary>
			internal virtual void SetValue(object obj, object value)
			{
				if (value != null || !Property.PropertyType.IsValueType)
				{
					Property.SetValue(obj, value);
				}
			}

			/// <summary>
			/// The column's definition in create table.
			/// </summary>
			internal string Declaration()
			{
				string decl = "\"" + Name + "\" " + SqlType();
				if (IsPK)
				{
					decl += " primary key";
					if (IsAutoInc)
					{
						decl += " autoincrement";
					}
					decl += " not null";
				}
				return decl;
			}

			private string SqlType()
			{
				Type t = Nullable.GetUnderlyingType(ColumnType) ?? ColumnType;
				if (t == typeof(int) || t == typeof(bool) || t == typeof(short) || t == typeof(byte) || t.IsEnum)
				{
					return "integer";
				}
				if (t == typeof(long))
				{
					return "bigint";
				}
				if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
				{
					return "float";
				}
				if (t == typeof(byte[]))
				{
					return "blob";
				}
				return MaxLength > 0 ? "varchar(" + MaxLength + ")" : "varchar";
			}
		}

		/// <summary>
		/// An extra column, read and written through the object's IFieldObject.
		/// </summary>
		public class FieldColumn : Column
		{
			public FieldColumn(string name, Type type, int size, bool indexed) : base(name, type, size, indexed)
			{
			}

			internal override object GetValue(object obj)
			{
				return ((IFieldObject)obj).GetFieldValue(this);
			}

			internal override void SetValue(object obj, object value)
			{
				((IFieldObject)obj).SetFieldValue(this, value);
			}
		}

		public string TableName { get; private set; }
		public Column[] Columns { get; private set; }

		internal Column PK { get; private set; }

		private Dictionary<string, Column> ByName = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

		public TableMapping(Type type, string table_name, Column[] extra_columns = null)
		{
			TableName = table_name;

			List<Column> columns = new List<Column>();
			foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0 && !prop.IsDefined(typeof(IgnoreAttribute), true))
				{
					columns.Add(new Column(prop));
				}
			}
			if (extra_columns != null)
			{
				columns.AddRange(extra_columns);
			}
			Columns = columns.ToArray();

			foreach (Column col in Columns)
			{
				ByName[col.Name] = col;
				if (col.IsPK)
				{
					PK = col;
				}
			}
		}

		internal Column FindColumn(string name)
		{
			Column col;
			return ByName.TryGetValue(name, out col) ? col : null;
		}
	}
}
