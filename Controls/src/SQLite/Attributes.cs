using System;

namespace SQLite
{
	/// <summary>
	/// The column is the table's primary key.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PrimaryKeyAttribute : Attribute
	{
	}

	/// <summary>
	/// The integer primary key is given by the database on insert.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class AutoIncrementAttribute : Attribute
	{
	}

	/// <summary>
	/// The column gets an index named "&lt;table&gt;_&lt;column&gt;".
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class IndexedAttribute : Attribute
	{
	}

	/// <summary>
	/// The property is not a column.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class IgnoreAttribute : Attribute
	{
	}
}
