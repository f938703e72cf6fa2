/*
 * Wraps one prepared statement handle from the native sqlcipher_android library and forwards each
 * call to the matching SQLite C function through P/Invoke. The handle given to the constructor is
 * the only state, and every member passes it unchanged to native code. The usual order is to bind
 * parameters, call Step repeatedly and read columns while a row is current, then finalize. Text
 * and name conversions go through DroidDatabase helpers, and text and blob values are copied
 * across the managed and native boundary.
 */
using System;
using SQLite.SQLite3;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Runtime.ConstrainedExecution;

namespace SQLite.SQLite3
{
    public class DroidStatement : Statement
    {
        /// <summary>
        /// Native statement handle. It is set once in the constructor and never changed or cleared.
        /// </summary>
        private IntPtr stmt;
        /// <summary>
        /// SQLite's SQLITE_TRANSIENT destructor value, which makes SQLite copy bound text or blob
        /// data before the bind call returns. Managed buffers can therefore be freed or unpinned
        /// right after binding.
        /// </summary>
        private static IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        public DroidStatement(DroidDatabase database, IntPtr s) : base(database)
        {
            this.stmt = s;
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_step")]
        static extern Result InternalStep(IntPtr stmt);

        /// <summary>
        /// The returned Result tells whether a row is available or the statement has finished. The
        /// column readers below apply to the current row.
        /// </summary>
        public override Result Step()
        {
            return InternalStep(stmt);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_finalize")]
        static extern Result InternalFinalize(IntPtr stmt);

        /// <summary>
        /// The stmt field is not cleared here, so no other member of this instance may be called
        /// after finalizing.
        /// </summary>
        public override Result FinalizeStmt()
        {
            return InternalFinalize(stmt);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_parameter_index")]
        static extern int InternalBindParameterIndex(IntPtr stmt, byte[] name);

        /// <summary>
        /// The name is sent as a byte array built by StrToAnsi. SQLite returns 0 when no parameter
        /// has that name, and the bind methods use 1-based indices.
        /// </summary>
        public override int BindParameterIndex(string name)
        {
            var nameBytes = DroidDatabase.StrToAnsi(name);
            return InternalBindParameterIndex(stmt, nameBytes);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_null")]
        static extern int InternalBindNull(IntPtr stmt, int index);

        public override int BindNull(int index)
        {
            return InternalBindNull(stmt, index);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_int")]
        static extern int InternalBindInt(IntPtr stmt, int index, int val);

        public override int BindInt(int index, int val)
        {
            return InternalBindInt(stmt, index, val);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_int64")]
        static extern int InternalBindInt64(IntPtr stmt, int index, long val);

        public override int BindInt64(int index, long val)
        {
            return InternalBindInt64(stmt, index, val);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_double")]
        static extern int InternalBindDouble(IntPtr stmt, int index, double val);

        public override int BindDouble(int index, double val)
        {
            return InternalBindDouble(stmt, index, val);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_text16")]
        static extern int InternalBindText(IntPtr stmt, int index, IntPtr val, int n, IntPtr free);

        /// <summary>
        /// Text is bound as UTF-16. The length argument is in bytes, so "abc" is passed with n = 6.
        /// Because of SQLITE_TRANSIENT, SQLite has already copied the string when the call returns,
        /// which is why the unmanaged copy can be freed on the next line.
        /// </summary>
        public override int BindText(int index, string val)
        {
            var valPtr = Marshal.StringToHGlobalUni(val);
            var r = InternalBindText(stmt, index, valPtr, val.Length * 2, SQLITE_TRANSIENT);
            Marshal.FreeHGlobal(valPtr);
            return r;
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_bind_blob")]
        static extern int InternalBindBlob(IntPtr stmt, int index, byte[] val, int n, IntPtr free);

        /// <summary>
        /// The byte array is marshalled for the duration of the call only. SQLITE_TRANSIENT makes
        /// SQLite keep its own copy, and an empty array binds a zero-length blob.
        /// </summary>
        public override int BindBlob(int index, byte[] val)
        {
            return InternalBindBlob(stmt, index, val, val.Length, SQLITE_TRANSIENT);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_count")]
        static extern int InternalColumnCount(IntPtr stmt);

        public override int ColumnCount()
        {
            return InternalColumnCount(stmt);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_name16")]
        static extern IntPtr InternalColumnName(IntPtr stmt, int index);

        /// <summary>
        /// SQLite owns the returned UTF-16 pointer, so UnicodeToStr must copy it into a managed
        /// string before the statement steps again or is finalized.
        /// </summary>
        public override string ColumnName(int index)
        {
            return DroidDatabase.UnicodeToStr(InternalColumnName(stmt, index));
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_type")]
        static extern ColType InternalColumnType(IntPtr stmt, int index);

        public override ColType ColumnType(int index)
        {
            return InternalColumnType(stmt, index);
        }
        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_int")]
        static extern int InternalColumnInt(IntPtr stmt, int index);

        public override int ColumnInt(int index)
        {
            return InternalColumnInt(stmt, index);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_int64")]
        static extern long InternalColumnInt64(IntPtr stmt, int index);

        public override long ColumnInt64(int index)
        {
            return InternalColumnInt64(stmt, index);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_double")]
        static extern double InternalColumnDouble(IntPtr stmt, int index);

        public override double ColumnDouble(int index)
        {
            return InternalColumnDouble(stmt, index);
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_text16")]
        static extern IntPtr InternalColumnText(IntPtr stmt, int index);

        /// <summary>
        /// Same ownership rule as ColumnName: the native text is copied into a managed string right
        /// away.
        /// </summary>
        public override string ColumnText(int index)
        {
            return DroidDatabase.UnicodeToStr(InternalColumnText(stmt, index));
        }

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_bytes")]
        static extern int InternalColumnBytes(IntPtr stmt, int index);

        [DllImport("sqlcipher_android", EntryPoint = "sqlite3_column_blob")]
        static extern IntPtr InternalColumnBlob(IntPtr stmt, int index);

        /// <summary>
        /// The byte count comes first and sizes the managed array.
        /// </summary>
        public override byte[] ColumnBlob(int index)
        {
            int length = InternalColumnBytes(stmt, index);
            IntPtr buffer = InternalColumnBlob(stmt, index);

            byte[] result = new byte[length];

            // For a zero-length blob the copy is skipped, and an empty array is returned rather
            // than null.
            if (length > 0)
            {
                Marshal.Copy(buffer, result, 0, length);
            }

            return result;
        }
    }
}
