using System;
using SQLite.SQLite3;

namespace SQLite
{
	/// <summary>
	/// A statement or the database failed; Result is SQLite's code.
	/// </summary>
	public class SQLiteException : Exception
	{
		public Result Result { get; private set; }

		public SQLiteException(Result result, string message) : base(message)
		{
			Result = result;
		}
	}
}
