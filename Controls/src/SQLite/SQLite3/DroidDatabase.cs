using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SQLite.SQLite3
{
	/// <summary>
	/// One open database file of the SQLCipher build of SQLite. With a key the file is encrypted.
	/// On a device the library is the app's own "sqlcipher_android"; elsewhere that name is
	/// mapped to the system's SQLCipher library (Debian's libsqlcipher0).
	/// </summary>
	public class DroidDatabase : IDisposable
	{
		private const string Library = "sqlcipher_android";

		private static readonly string[] SystemLibraries = { "libsqlcipher.so.0", "libsqlcipher.so", "sqlcipher" };

		private const int SQLITE_OPEN_READWRITE = 0x00000002;
		private const int SQLITE_OPEN_CREATE = 0x00000004;
		private const int SQLITE_OPEN_FULLMUTEX = 0x00010000;

		private IntPtr db;

		static DroidDatabase()
		{
			NativeLibrary.SetDllImportResolver(typeof(DroidDatabase).Assembly, ResolveLibrary);
		}

		private static IntPtr ResolveLibrary(string name, Assembly assembly, DllImportSearchPath? search_path)
		{
			IntPtr handle;
			if (name == Library)
			{
				if (NativeLibrary.TryLoad(name, assembly, search_path, out handle))
				{
					return handle;
				}
				foreach (string system_name in SystemLibraries)
				{
					if (NativeLibrary.TryLoad(system_name, out handle))
					{
						return handle;
					}
				}
			}
			return IntPtr.Zero;
		}

		[DllImport(Library, EntryPoint = "sqlite3_open_v2")]
		static extern Result InternalOpen(byte[] filename, out IntPtr db, int flags, IntPtr vfs);

		[DllImport(Library, EntryPoint = "sqlite3_key")]
		static extern Result InternalKey(IntPtr db, byte[] key, int length);

		[DllImport(Library, EntryPoint = "sqlite3_close_v2")]
		static extern Result InternalClose(IntPtr db);

		[DllImport(Library, EntryPoint = "sqlite3_prepare16_v2")]
		static extern Result InternalPrepare(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int length, out IntPtr stmt, IntPtr tail);

		[DllImport(Library, EntryPoint = "sqlite3_errmsg16")]
		static extern IntPtr InternalErrorMessage(IntPtr db);

		[DllImport(Library, EntryPoint = "sqlite3_changes")]
		static extern int InternalChanges(IntPtr db);

		[DllImport(Library, EntryPoint = "sqlite3_last_insert_rowid")]
		static extern long InternalLastInsertRowid(IntPtr db);

		/// <summary>
		/// Opens or creates the file. A non-empty key is set before anything is read, so every
		/// page is encrypted with it; a wrong key fails at the first statement.
		/// </summary>
		public DroidDatabase(string path, string key)
		{
			Result r = InternalOpen(StrToAnsi(path), out db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX, IntPtr.Zero);
			if (r != Result.OK)
			{
				string msg = db == IntPtr.Zero ? r.ToString() : ErrorMessage();
				Close();
				throw new SQLiteException(r, "Could not open database " + path + ": " + msg);
			}
			if (!string.IsNullOrEmpty(key))
			{
				byte[] key_bytes = Encoding.UTF8.GetBytes(key);
				r = InternalKey(db, key_bytes, key_bytes.Length);
				if (r != Result.OK)
				{
					string msg = ErrorMessage();
					Close();
					throw new SQLiteException(r, "Could not key database " + path + ": " + msg);
				}
			}
		}

		public Statement Prepare(string sql)
		{
			IntPtr stmt;
			Result r = InternalPrepare(db, sql, -1, out stmt, IntPtr.Zero);
			if (r != Result.OK)
			{
				throw new SQLiteException(r, ErrorMessage() + " in: " + sql);
			}
			return new DroidStatement(this, stmt);
		}

		public string ErrorMessage()
		{
			return UnicodeToStr(InternalErrorMessage(db));
		}

		public int Changes()
		{
			return InternalChanges(db);
		}

		public long LastInsertRowid()
		{
			return InternalLastInsertRowid(db);
		}

		public void Close()
		{
			if (db != IntPtr.Zero)
			{
				InternalClose(db);
				db = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// The text as a NUL-terminated UTF-8 C string.
		/// </summary>
		public static byte[] StrToAnsi(string s)
		{
			return Encoding.UTF8.GetBytes(s + "\0");
		}

		/// <summary>
		/// Reads a NUL-terminated UTF-16 string; a null pointer gives null.
		/// </summary>
		public static string UnicodeToStr(IntPtr p)
		{
			return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
		}
	}
}
