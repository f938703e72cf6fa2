/*
 * Keeps one row of a table cached in memory and stores it in a local SQLite database, which is
 * kept in step with a remote server through XML commands. Field values are loaded in field sets
 * through Load and Unload and edited through Set. The first pre-edit value of each changed field
 * is kept, and HasChanged, UndoChanges and Save all rely on it. Save writes the row to the data
 * table and, for rows that already exist, first copies the stored row into the orig table.
 * ServerInsert and ServerUpdate later send the row to the server, use that orig copy to build old
 * and new field pairs, and set Status from the reply. The class also expands {…} templates against
 * fields, related records and variables, and evaluates test clauses against a record or a
 * connection.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Common;
using Global;
using SQLite;
using XmlLib;
using Lanlavo.Locale;

namespace Cache {
	/// <summary>
	/// Status, Modified and ErrorMsg are the header columns that UpdateHeader writes apart from the
	/// values. Fields is the set of fields currently loaded, and Get and Set only check field
	/// membership while Fields is non-null.
	/// </summary>
	public class Record : DataTypeBase, IDisposable, IRecord {

		// Data cache

		public Table Table { get; private set; }
		/// <summary>
		/// Primary key of the row in the local data and orig tables. ServerInsert replaces it when
		/// the server answers with a different id.
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Unix time from DateTimeUtilities; the constructor fills in the current UTC time when
		/// given 0. ServerUpdate sets it to 0 on a WARNING reply or when no orig row exists, and
		/// Overwrite reads 0 together with WARNING as a status to keep.
		/// </summary>
		public int Modified { get; private set; }
		public StatusEnum Status { get; private set; }
		public string ErrorMsg { get; private set; }
		/// <summary>
		/// False for records that exist only in memory; Save writes those only when promote is
		/// true, and Delete clears the flag.
		/// </summary>
		public bool Persistent { get; private set; }
		public FieldMap Fields { get; private set; }

		/// <summary>
		/// Current values keyed by internal column name. Besides plain fields this also holds the
		/// attachment-data and diary columns that Set, SetAttachment and Diary read.
		/// </summary>
		private ValueMap Values;
		/// <summary>
		/// The value each column had before its first change since the last flush. A later change
		/// to the same column never overwrites it, so UndoChanges always returns to the loaded
		/// value.
		/// </summary>
		private ValueMap OldValues;
		/// <summary>
		/// Cached copy of the orig-table row, read by Get with orig set. It is filled on first use
		/// and dropped by FlushChanges, UndoChanges and Overwrite.
		/// </summary>
		private ValueMap OrigDataValues;

		/// <summary>
		/// Field set saved by the outermost LoadAll and restored by the matching final UnloadAll.
		/// </summary>
		private FieldMap UnloadFields;
		/// <summary>
		/// Nesting depth of LoadAll calls; it never goes below zero because UnloadAll ignores calls
		/// at zero.
		/// </summary>
		private int LoadAllCount;

		/// <summary>
		/// Offsets and sizes in BackgroundLoadAttachment count hex characters, two per byte.
		/// Dividing by this value therefore gives the progress counter in units of 2097152
		/// characters, which is 1048576 bytes.
		/// </summary>
		private const int MegabyteHex = 2097152;

		public bool Selected { get; set; }

		/// <summary>
		/// Resolved through Table on every access. After Dispose has set Table to null, any use of
		/// the database throws.
		/// </summary>
		public SQLiteConnection Database { get { return Table.Conn.Database; } }
		
		/// <summary>
		/// Per-record variables read by {&amp;…} templates through FindMapping. The map is created
		/// on the first SetVariable.
		/// </summary>
		private StringMap Variables;

		// Current data

		public bool HasChanged {
			// Walks only the columns recorded in OldValues, skipping fields marked no-save, and
			// reports true on the first column whose current value differs by CompareObj. A field
			// changed from "a" to "b" and back to "a" counts as unchanged, because OldValues still
			// holds "a".
			get {
				// Nothing loaded or nothing edited since the last flush means no change.
				if (OldValues == null || Values == null) {
					return false;
				}
				foreach (KeyValuePair<string, object> pair in OldValues) {
					Field field = Fields.FindInternal(pair.Key);
					if (field != null && field.SpecialField != null && field.SpecialField is Field.SpecialFieldNoSave) {
						continue;
					}
					object cur = Values[pair.Key];
					if (!Field.CompareObj(pair.Value, cur)) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// True if any loaded value differs from null by CompareObj. An unloaded record or an empty
		/// map gives false.
		/// </summary>
		public bool HasData {
			get {
				if (Values == null) {
					return false;
				}
				foreach (KeyValuePair<string, object> pair in Values) {
					if (!Field.CompareObj(pair.Value, null)) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns false for a null field, for a no-save field, and for a field never recorded in
		/// OldValues. Otherwise it compares the first recorded value with the current one.
		/// </summary>
		public bool HasFieldChanged(Field f) {
			bool changed = false;
			if (f == null || (f.SpecialField != null && f.SpecialField is Field.SpecialFieldNoSave)) {
				return false;
			}
			if (OldValues != null && Values != null && OldValues.ContainsKey(f.InternalName)) {
				object cur = Values[f.InternalName];
				if (!Field.CompareObj(OldValues[f.InternalName], cur)) {
					return true;
				}
			}
			return changed;
		}
		
		/// <summary>
		/// Returns field labels, not internal names, of the recorded columns whose value differs
		/// now. The result is null when nothing is loaded or edited, and an empty array when every
		/// edit was set back. Recorded columns that FindInternal does not map to a field are
		/// skipped.
		/// </summary>
		public string[] ChangedFields() {
			if (OldValues == null || Values == null) {
				return null;
			}
			List<string> ret = new List<string>();
			foreach (KeyValuePair<string, object> pair in OldValues) {
				Field field = Fields.FindInternal(pair.Key);
				if (field == null) {
					continue;
				}
				if (field.SpecialField != null && field.SpecialField is Field.SpecialFieldNoSave) {
					continue;
				}
				object cur = Values[pair.Key];
				if (!Field.CompareObj(pair.Value, cur)) {
					ret.Add(field.Label);
				}
			}
			return ret.ToArray();
		}

		/// <summary>
		/// NEW and MODIFIED wait for a server insert or update. The _ERROR variants mean the server
		/// refused it, and SUCCESS and WARNING mean the server accepted it.
		/// </summary>
		public enum StatusEnum {
			NEW,
			NEW_ERROR,
			MODIFIED,
			MODIFIED_ERROR,
			SUCCESS,
			WARNING,
			ADDED
		}

		/// <summary>
		/// Only a clean NEW row is sent as an insert; NEW_ERROR first goes back to NEW through
		/// Save.
		/// </summary>
		public bool NeedInsert {
			get {
				return (Status == StatusEnum.NEW);
			}
		}

		/// <summary>
		/// Only a clean MODIFIED row is sent as an update; Save turns MODIFIED_ERROR back into
		/// MODIFIED.
		/// </summary>
		public bool NeedUpdate {
			get {
				return (Status == StatusEnum.MODIFIED);
			}
		}

		public bool HasError {
			get {
				return (Status == StatusEnum.NEW_ERROR || Status == StatusEnum.MODIFIED_ERROR);
			}
		}
		
		/// <summary>
		/// CanFlush and CanReset are exact opposites: a row can be flushed only after the server
		/// accepted it, with or without a warning.
		/// </summary>
		public bool CanFlush {
			get {
				return (Status == StatusEnum.SUCCESS || Status == StatusEnum.WARNING);
			}
		}
		
		public bool CanReset {
			get {
				return (Status != StatusEnum.SUCCESS && Status != StatusEnum.WARNING);
			}
		}

		/// <summary>
		/// Covers both the clean and the refused state of an update, just as IsNew does for
		/// inserts.
		/// </summary>
		public bool IsModified {
			get {
				return (Status == StatusEnum.MODIFIED || Status == StatusEnum.MODIFIED_ERROR);
			}
		}

		public bool IsNew {
			get {
				return (Status == StatusEnum.NEW || Status == StatusEnum.NEW_ERROR);
			}
		}

		/// <summary>
		/// Counts WARNING as active, unlike CanFlush, so a row accepted with a warning still shows
		/// as pending.
		/// </summary>
		public bool IsActive {
			get {
				return (Status != StatusEnum.SUCCESS);
			}
		}

		public override string ToString ()
		{
			return string.Format("Record: {0}/{1}", Table.TableName, Key);
		}

		// Manage data

		public Record GetRecord() {
			return this;
		}

		public void SetReadOnly(Field field, bool state) {
		}

 		/// <summary>
 		/// Main constructor. Values may be null, which marks the record as not loaded so that Get
 		/// throws until Load or Set runs. A modified value of 0 is replaced with the current time.
 		/// </summary>
 		public Record(Table table, string key, bool persistent, FieldMap fields, int modified, ValueMap values, StatusEnum status, string errormsg) {
			Table = table;
			Key = key;
			Persistent = persistent;
			Fields = fields;
			Modified = modified;
			if (Modified == 0) {
				Modified = DateTimeUtilities.DateTimeToUnixTime(DateTime.UtcNow);
			}
			Values = values;
			Status = status;
			ErrorMsg = errormsg;
		}

		/// <summary>
		/// Creates a persistent record in status NEW with no field set and no values loaded.
		/// </summary>
		public Record(Table table, string key) : this(table, key, true, null, 0, null, StatusEnum.NEW, null) {
		}

		public Record(Table table, string key, bool persistent) : this(table, key, persistent, null, 0, null, StatusEnum.NEW, null) {
		}
		
		/// <summary>
		/// Builds a record from a stored row. With copy_values false, the row's values are cut down
		/// to the given field set by FilterData; with true, the row's map object itself is used.
		/// </summary>
		public Record(Table table, FieldMap fields, DataTable data, bool copy_values) {
			Table = table;
			Persistent = true;
			Fields = fields;
			Key = data.Key;
			Modified = data.Modified;
			Status = (StatusEnum) data.Status;
			ErrorMsg = data.ErrorMsg;
			if (copy_values) {
				Values = data.Values;
			} else {
				Values = Fields.FilterData(data.Values);
			}
		}

		~Record() {
		}

		/// <summary>
		/// Empties the value maps instead of dropping them, so any other holder of the same map
		/// objects also sees them empty. Table and Fields become null, after which the database
		/// cannot be reached.
		/// </summary>
		public void Dispose() {
			Table = null;
			Fields = null;
			if (Values != null) {
				Values.Clear();
			}
			if (OldValues != null) {
				OldValues.Clear();
			}
			OrigDataValues = null;
		}

		// Load record from database into memory

		public void Load(FieldMap new_fields) {
			// pre_fields remembers the field set before this call; it chooses the first-load path
			// below and tells the merge which fields are new. A null request loads the table's
			// header fields.
			FieldMap pre_fields = Fields;
			if (new_fields == null) {
				new_fields = Table.HeaderMap;
			}
			// The first load simply adopts the requested set. Later calls only ever widen the set,
			// and they return early when it already covers everything requested.
			if (Fields == null) {
				Fields = new_fields;
			} else {
				// reload for new fields, but not if we already have all the fields
				// or the new fields are a subset of the current fields
				if (Fields == Table.Fields || Fields.Count == Table.Fields.Count) {
					return;
				}
				if (new_fields == Fields) {
					return;
				}
				if (new_fields.Count == 0) {
					return;
				}
				if (Fields.Contains(new_fields)) {
					return;
				}
				if (!new_fields.Contains(Fields)) {
					// Neither set contains the other, so the union is loaded. For example, a
					// current set {A,B} and a request for {B,C} become {A,B,C}; a request for
					// {A,B,C} that already contains {A,B} is taken as it is.
					Fields = new_fields.Union(Fields);
				} else {
					Fields = new_fields;
				}
				// Swapping in the Table.Fields object itself lets later identity checks, here and
				// in Overwrite, see that every field is loaded.
				if (Fields.Count == Table.Fields.Count) {
					Fields = Table.Fields;
				}
			}
			DataTable data = null;
			// A row missing from the data table makes Get throw. It is replaced with a fresh
			// DataTable built from this record, so loading a brand-new record never fails.
			try {
				data = Database.Get<DataTable>(Fields.DataTableMap, Key);
			} catch (Exception) {
				data = new DataTable(this);
			}
			// The first load also takes the header columns from the row. Later loads touch only
			// the values.
			if (pre_fields == null) {
				Key = data.Key;
				Modified = data.Modified;
				Status = (StatusEnum) data.Status;
				ErrorMsg = data.ErrorMsg;
				Values = data.Values;
			} else {
				// Merge rules. With nothing loaded, the row's values are taken whole. With every
				// field loaded and no unsaved edits, they are also replaced whole. Otherwise only
				// the fields that were not in pre_fields are copied in, so unsaved edits to fields
				// already loaded survive.
				if (Values == null || Values.Count == 0) {
					Values = data.Values;
				} else if (Fields.Count == Table.Fields.Count && !HasChanged) {
					Values = data.Values;
				} else {
					foreach (Field f in Fields) {
						if (!pre_fields.Contains(f)) {
							f.CopyValue(data.Values, Values);
						}	
					}
				}
			}
		}

		// Unload fields from memory
		public void Unload(FieldMap newfields) {
			// Collects the field-column names of the current and the target mapping. remove and
			// add hold ListExtensions.Left's result for each order of the two lists: names in
			// remove are dropped from Values and OldValues, and a non-empty add triggers a load.
			string[] fields = (from n in Fields.DataTableMap.Columns where n is SQLite.TableMapping.FieldColumn select n.Name).ToArray();
			string[] newarr = (from n in newfields.DataTableMap.Columns where n is SQLite.TableMapping.FieldColumn select n.Name).ToArray<string>();
			string[] remove = ListExtensions.Left<string>(fields, newarr).ToArray();
			string[] add = ListExtensions.Left<string>(newarr, fields).ToArray();

			Fields = newfields;
			foreach (string f in remove) {
				if (Values.ContainsKey(f)) {
					Values.Remove(f);
				}
				// Dropping the recorded old value too keeps HasChanged from comparing against a
				// column that is no longer in Values.
				if (OldValues != null && OldValues.ContainsKey(f)) {
					OldValues.Remove(f);
				}
			}

			// Fields is set to temp, which starts from newfields.Filter() and gains each field of
			// newfields whose internal name is not in add. Load(newfields) then sees pre_fields =
			// temp, so it copies just the missing fields from the database and keeps the current
			// edits.
			if (add.Length > 0) {
				FieldMap temp = newfields.Filter();
				foreach (Field f in newfields) {
					if (!add.Contains(f.InternalName)) {
						temp.Add(f);
					}
				}
				Fields = temp;
				Load(newfields);
			}
		}

		// Load/Unload all fields
		public void LoadAll() {
			// Calls can nest, and only the outermost call remembers the field set. For example,
			// LoadAll, LoadAll, UnloadAll and UnloadAll unload only on the last call, back to the
			// set saved by the first.
			if (LoadAllCount == 0) {
				UnloadFields = Fields;
			}
			LoadAllCount++;
			Load(Table.Fields);
		}
		
		public void UnloadAll() {
			// An UnloadAll without a matching LoadAll is ignored.
			if (LoadAllCount <= 0) {
				return;
 			}
			LoadAllCount--;
			if (LoadAllCount == 0) {
				Unload(UnloadFields);
			}
		}

		/// <summary>
		/// Clearing Values and Fields sends Load down its first-load path. The header and the
		/// values are read again from the stored row for the same field set, replacing whatever was
		/// in memory.
		/// </summary>
		public void Reload() {
			FieldMap fields = Fields;
			Values = null;
			Fields = null;
			Load(fields);
		}

		// Get and set values
		public object Get(ValueMap values, Field f, Type type, bool convert_null = false) {
			// Raw lookup by internal name, optionally converted by Field.Convert; convert_null is
			// passed through to that conversion.
			object ret = values[f.InternalName];
			if (type != null) {
				ret = Field.Convert(ret, type, convert_null);
			}
			return ret;
		}

		/// <summary>
		/// With orig set, the value comes from the orig-table copy when that row has the column,
		/// then from OldValues, and last from the current values. A missing orig row caches an
		/// empty map, so the database is not asked again until the cache is cleared.
		/// </summary>
		public object Get(Field f, Type type, bool orig = false, bool convert_null = false) {
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			if (orig) {
				if (OrigDataValues == null) {
					try {
						DataTable data = Database.Get<DataTable>(Table.Fields.OrigTableMap, Key);
						OrigDataValues = data.Values;
					} catch (Exception) {
						OrigDataValues = new ValueMap();
					}
				}
				if (OrigDataValues.ContainsKey(f.InternalName)) {
					return Get(OrigDataValues, f, type, convert_null);
				}
				if (OldValues != null && OldValues.ContainsKey(f.InternalName)) {
					return Get(OldValues, f, type, convert_null);
				}
			}
			return Get(Values, f, type, convert_null);
		}

		public object Get(Field f, bool orig = false, bool convert_null = false) {
			return Get (f, f.GetFieldType(), orig, convert_null);
		}

		/// <summary>
		/// A null value becomes an empty string; Real, Int and Bool likewise fall back to 0.0, 0
		/// and false.
		/// </summary>
		public string Str(Field f, bool orig = false) {
			return (string) (Get(f, typeof(string), orig) ?? "");
		}

		public string Str(int id, bool orig = false) {
			return Str(Table.Fields.Find(id), orig);
		}

		public string Str(string name, bool orig = false) {
			return Str(Table.Fields.Find(name), orig);
		}
		
		/// <summary>
		/// Dates stored as integers are formatted with date_format, while Julian dates always use
		/// "d". Keyword fields show the option's display text when FindValue finds one. An empty or
		/// null value is returned unchanged, so this can return null where Str returns "".
		/// </summary>
		public string StrFormatted(Field f, string date_format, bool orig = false) {
			string ret = (string) Get(f, typeof(string), orig);
			if (!string.IsNullOrEmpty(ret)) {
				if (f.Datatype == Field.DatatypeEnum.DATATYPE_DATE) {
					ret = Field.ConvertDate((int) Field.Convert(ret, typeof(int), true), date_format);
				} else if (f.Datatype == Field.DatatypeEnum.DATATYPE_JULIANDATE) {
					ret = Field.ConvertJulian((int) Field.Convert(ret, typeof(int), true), "d");
				} else if (f.Datatype == Field.DatatypeEnum.DATATYPE_KEYWORDNUM || f.Datatype == Field.DatatypeEnum.DATATYPE_KEYWORD) {
					OptionList.OptionValue ov = f.Options.FindValue(ret);
					if (ov != null) {
						ret = ov.Display;
					}
				}
			}
			return ret;
		}

		public string StrFormatted(Field f, bool orig = false) {
			return StrFormatted(f, "g", orig);
		}

		
		public string StrFormatted(int id, bool orig = false) {
			return StrFormatted(Table.Fields.Find(id), "g", orig);
		}

		public string StrFormatted(string name, bool orig = false) {
			return StrFormatted(Table.Fields.Find(name), "g", orig);
		}

		public double Real(Field f) {
			return (double) (Get(f, typeof(Double)) ?? 0.0d);
		}

		public double Real(int id) {
			return Real(Table.Fields.Find(id));
		}
		public double Real(string name) {
			return Real(Table.Fields.Find(name));
		}

		public int Int(Field f) {
			return (int) (Get(f, typeof(int)) ?? 0);
		}

		public int Int(int id) {
			return Int(Table.Fields.Find(id));
		}

		public int Int(string name) {
			return Int(Table.Fields.Find(name));
		}

		public bool Bool(Field f) {
			return (bool) (Get(f, typeof(bool)) ?? false);
		}

		public bool Bool(int id) {
			return Bool(Table.Fields.Find(id));
		}

		public bool Bool(string name) {
			return Bool(Table.Fields.Find(name));
		}

		// Manage values

		public bool Set(Field f, object val) {
			// Set works before any Load: it creates Values, and with Fields null it skips the
			// field check.
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			if (Values == null) {
				Values = new ValueMap();
			}
			object oldval = Values[f.InternalName];
			val = f.Convert(val);
			// An empty string clears a non-string field to null. For a string field, writing an
			// empty string over null or empty counts as no change. For example, Set(textField, "")
			// on an unset field returns false.
			if (val is string && string.IsNullOrEmpty((string)val)) {
				if (!f.IsString) {
					val = null;
				} else if (oldval == null || (oldval is string && ((string)oldval).Length == 0)) {
					return false;
				}
			}
			// Returns false and records nothing when the converted value equals the current one by
			// CompareObj.
			if (Field.CompareObj(oldval, val)) {
				return false;
			}
			if (OldValues == null) {
				OldValues = new ValueMap();
			}
			// Only the first change to a column stores its old value, which is what keeps
			// UndoChanges and HasChanged tied to the loaded state.
			if (!OldValues.ContainsKey(f.InternalName)) {
				OldValues[f.InternalName] = oldval;
			}
			Values[f.InternalName] = val;
			// Clearing an attachment's filename also clears its bytes, recording their old value
			// once, so undo brings both back.
			if (f.IsAttachment && string.IsNullOrEmpty((string)val)) {
				if (!OldValues.ContainsKey(f.InternalAttachmentName)) {
					OldValues[f.InternalAttachmentName] = Values[f.InternalAttachmentName];
				}
				Values[f.InternalAttachmentName] = null;
			}
			return true;
		}
		
		public bool Set(int id, object value) {
			return Set(Table.Fields.Find(id), value);
		}

		public bool Set(string name, object value) {
			return Set(Table.Fields.Find(name), value);
		}

		// Manage diaries

		public string Diary(Field f) {
			// Reads the field's separate diary column from the loaded values. The result is null
			// when the field has no diary column.
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			string ret = null;
			if (f.InternalDiaryName != null) {
				ret = (string) Values[f.InternalDiaryName];
			}
			return ret;
		}

		public string Diary(int id) {
			return Diary(Table.Fields.Find(id));
		}

		public string Diary(string name) {
			return Diary(Table.Fields.Find(name));
		}
		
		// Manage attachments

		public bool HasAttachment(Field f) {
			// Looks only at the stored filename, not at whether the bytes are loaded;
			// IsAttachmentInCache also checks the bytes.
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			if (string.IsNullOrEmpty(Str(f))) {
				return false;
			}
			return true;
		}

		public bool HasAttachment(int id) {
			return HasAttachment(Table.Fields.Find(id));
		}

		public bool HasAttachment(string name) {
			return HasAttachment(Table.Fields.Find(name));
		}

		/// <summary>
		/// True only when both a filename and a non-empty byte array are in memory. A filename with
		/// no bytes means the data still has to be fetched with GetAttachmentFromServer.
		/// </summary>
		public bool IsAttachmentInCache(Field f) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			if (string.IsNullOrEmpty(Str(f))) {
				return false;
			}
			byte[] data = (byte[]) Values[f.InternalAttachmentName];
			if (data == null || data.Length == 0) {
				return false;
			}
			return true;
		}

		public bool IsAttachmentInCache(int id) {
			return IsAttachmentInCache(Table.Fields.Find(id));
		}

		public bool IsAttachmentInCache(string name) {
			return IsAttachmentInCache(Table.Fields.Find(name));
		}

		/// <summary>
		/// Returns null when no filename is set. It throws when a filename exists but the bytes are
		/// absent or empty, so callers needing the data should check IsAttachmentInCache first.
		/// </summary>
		public byte[] Attachment(Field f) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (Fields != null && !Fields.Contains(f)) {
				throw new InvalidOperationException(string.Format("Record {0}/{1}, field {2} not loaded", Table.TableName, Key, f.Name));
			}
			if (string.IsNullOrEmpty(Str(f))) {
				return null;
			}
			byte[] ret = (byte[]) Values[f.InternalAttachmentName];
			if (ret == null || ret.Length == 0) {
				throw new Exception("Attachment not loaded");
			}
			return ret;
		}

		public byte[] Attachment(int id) {
			return Attachment(Table.Fields.Find(id));
		}

		public byte[] Attachment(string name) {
			return Attachment(Table.Fields.Find(name));
		}

		/// <summary>
		/// A null filename takes the base name of the stored filename. A '/' is added to dirname
		/// when missing, and File.Create replaces any existing file at that path.
		/// </summary>
		public void WriteAttachmentToFile(Field f, string dirname, string filename) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			byte[] data = Attachment(f);
			if (data == null) {
				throw new InvalidOperationException(string.Format("Attachment not found for {0} (table={1}, key={2}", f.Name, Table.TableName, Key));
			}
			if (filename == null) {
				filename = Path.GetFileName(Str(f));
			}
			string path = dirname;
			if (!path.EndsWith("/")) {
				path += "/";
			}
			path += filename;
			using (FileStream stream = File.Create(path)) {
				stream.Write(data, 0, data.Length);
			}
		}

		public void WriteAttachmentToFile(int id, string dirname, string filename) {
			WriteAttachmentToFile(Table.Fields.Find(id), dirname, filename);
		}
		
		public void WriteAttachmentToFile(string name, string dirname, string filename) {
			WriteAttachmentToFile(Table.Fields.Find(name), dirname, filename);
		}

		/// <summary>
		/// With an empty filename, dirname is taken as the full path. The whole path, not just the
		/// base name, becomes the attachment's filename value through SetAttachment.
		/// </summary>
		public void ReadAttachmentFromFile(Field f, string dirname, string filename) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			string path = dirname;
			if (!string.IsNullOrEmpty(filename)) {
				if (!path.EndsWith("/")) {
					path += "/";
				}
				path += filename;
			}
			using (FileStream stream = File.Open(path, FileMode.Open)) {
				int count = (int) stream.Length;
				byte[] data = new byte[count];
				stream.Read(data, 0, count);
				SetAttachment(f, path, data);
			}
		}

		public void ReadAttachmentFromFile(int id, string dirname, string filename) {
			ReadAttachmentFromFile(Table.Fields.Find(id), dirname, filename);
		}
		
		public void ReadAttachmentFromFile(string name, string dirname, string filename) {
			ReadAttachmentFromFile(Table.Fields.Find(name), dirname, filename);
		}

		/// <summary>
		/// Fetches the file in chunks with repeated GETFILE commands, each carrying the current
		/// offset. Each reply holds hex text and the total size in hex characters. The byte buffer
		/// is allocated at size/2 on the first non-empty chunk, and each chunk is copied in at
		/// offset/2.
		/// </summary>
		private byte[] BackgroundLoadAttachment(TaskInstance task, Field f) {
			Security.Manager.Instance.UpdateActivity(Table.Conn);
			task.Init(Res.MsgLoadAttachment, 1);
			byte[] data = null;
			Table.Conn.Connect(task);
			task.Step(Res.MsgLoading + f.Label);
			int offset = 0;
			int size = 0;
			bool done = false;
			while (!done) {
				using (XmlNode node = new XmlNode("GETFILE", null)) {
					node.Set("form", Table.TableName);
					node.Set("id", Key);
					node.Set("field", f.ID);
					node.Set("offset", offset);
					// Progress shows only after the first chunk and for files of at least one
					// counter unit. The total is rounded up: a size of 5000000 characters gives
					// (5000000 + 2097151) / 2097152 = 3.
					if (offset > 0 && size >= MegabyteHex) {
						task.Counter("MB", offset / MegabyteHex, (size + MegabyteHex - 1) / MegabyteHex);
					}
					using (XmlNode ret = Table.Conn.InternalCommand(node)) {
						task.CheckForCancel();
						Security.Manager.Instance.UpdateActivity(Table.Conn);
						XmlNode data_node = ret.Child("DATA");
						if (data_node == null) {
							throw new InvalidOperationException("Getfile has no data");
						}
						size = data_node.Int("size");
						string text = data_node.Text;
						if (string.IsNullOrEmpty(text)) {
							done = true;
						} else {
							if (data == null) {
								data = new byte[size / 2];
							}
							byte[] bin = XmlNode.HexToBytes(text);
							Array.Copy(bin, 0, data, offset / 2, bin.Length);
							bin = null;
							offset += text.Length;
							// For example, with a size of 6, a first chunk "0A0B" fills bytes 0–1
							// and moves offset to 4; a second chunk "0C" fills byte 2, offset
							// reaches 6 and the loop ends. An empty chunk also ends it.
							if (offset >= size) {
								done = true;
							}
						}
						text = null;
					}
				}
			}
			// A reply with no data at all yields an empty array rather than null.
			return data ?? new byte[0];
		}
		
		public void GetAttachmentFromServer(Field f) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			// The download runs through the connection's task manager. The bytes are written into
			// Values and straight into the data table's column without touching OldValues, so
			// fetching does not mark the record changed.
			byte[] val = Table.Conn.TaskManager.Run<byte[]>(delegate(TaskInstance task) {
				return BackgroundLoadAttachment(task, f);
			});
			Values[f.InternalAttachmentName] = val;
			Database.Execute("Update " + Table.Fields.DataTable + " set " + f.InternalAttachmentName + "=? where Key=?", val, Key);
		}

		public void GetAttachmentFromServer(int id) {
			GetAttachmentFromServer(Table.Fields.Find(id));
		}
		
		public void GetAttachmentFromServer(string name) {
			GetAttachmentFromServer(Table.Fields.Find(name));
		}

		/// <summary>
		/// The filename goes through Set first, which already clears the bytes when the name is
		/// empty. Then the old bytes are recorded once, as Set does for values. Equals on arrays
		/// compares references, so only the same array instance counts as unchanged.
		/// </summary>
		public void SetAttachment(Field f, string filename, byte[] value) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			Set(f, filename);
			object oldval = Values[f.InternalAttachmentName];
			if (value == null && oldval == null) {
				return;
			}
			if (value != null && oldval != null && value.Equals(oldval)) {
				return;
			}
			if (OldValues == null) {
				OldValues = new ValueMap();
			}
			if (!OldValues.ContainsKey(f.InternalAttachmentName)) {
				OldValues[f.InternalAttachmentName] = Values[f.InternalAttachmentName];
			}
			Values[f.InternalAttachmentName] = value;
		}

		public void SetAttachment(int id, string filename, byte[] value) {
			SetAttachment(Table.Fields.Find(id), filename, value);
		}

		public void SetAttachment(string name, string filename, byte[] value) {
			SetAttachment(Table.Fields.Find(name), filename, value);
		}

		/// <summary>
		/// Clears both the filename and the bytes, through the change tracking.
		/// </summary>
		public void ClearAttachment(Field f) {
			if (!f.IsAttachment) {
				throw new InvalidOperationException(string.Format("Field {0}/{1} is not an attachment field", Table.TableName, f.Name));
			}
			SetAttachment(f, null, null);
		}

		public void ClearAttachment(int id) {
			ClearAttachment(Table.Fields.Find(id));
		}
		
		public void ClearAttachment(string name) {
			ClearAttachment(Table.Fields.Find(name));
		}

		// Complex operations

		public void Copy(Record source, FieldMap copy_fields) {
			// Loads the requested fields on the source first. Values go through Set, so they count
			// as changes on this record. Attachment bytes go through SetAttachment. Diary columns
			// are assigned directly and are not recorded in OldValues.
			source.Load(copy_fields);
			foreach (Field f in copy_fields) {
				Set(f, source.Get(f, false));
				if (f.IsAttachment && source.HasAttachment(f)) {
					SetAttachment(f, source.Str(f), source.Attachment(f));
				}
				if (f.IsDiary) {
					Values[f.InternalDiaryName] = source.Values[f.InternalDiaryName];
				}
			}
		}

		/// <summary>
		/// Makes the current values the new baseline for HasChanged, without touching the database.
		/// </summary>
		public void FlushChanges() {
			OldValues = null;
			OrigDataValues = null;
		}
		
		/// <summary>
		/// Restores each column's first recorded value, including attachment-data columns, then
		/// drops the baseline.
		/// </summary>
		public void UndoChanges() {
			if (Values == null) {
				throw new InvalidOperationException(string.Format("Record {0}/{1} not loaded", Table.TableName, Key));
			}
			if (OldValues != null) {
				foreach (KeyValuePair<string, object> pair in OldValues) {
					Values[pair.Key] = OldValues[pair.Key];
				}
			}
			OldValues = null;
			OrigDataValues = null;
		}

		// Save or promote to database
		// - promote: add non-persistent record to database even though it has no changes
		public void Save(bool promote, bool add_orphan) {
			// Nothing is written when there are no edits, no error and the record is already
			// persistent. A refused row returns to its pending state, and an accepted row becomes
			// MODIFIED only if it has edits. For example, MODIFIED_ERROR becomes MODIFIED, and
			// SUCCESS with an edit becomes MODIFIED.
			if (!(HasChanged || HasError || Persistent == false)) {
				return;
			}
			switch (Status) {
			case StatusEnum.NEW_ERROR:
				Status = StatusEnum.NEW;
				break;
			case StatusEnum.MODIFIED_ERROR:
				Status = StatusEnum.MODIFIED;
				break;
			case StatusEnum.SUCCESS:
			case StatusEnum.WARNING:
				if (HasChanged) {
					Status = StatusEnum.MODIFIED;
				}
				break;
			}
			if (Persistent) {
				bool insert = false;
				DataTable temp = null;
				// A missing stored row makes Get throw; it is then built from this record and
				// inserted instead of updated.
				try {
					temp = Database.Get<DataTable>(Table.Fields.DataTableMap, Key);
				} catch (Exception) {
					temp = new DataTable(this);
					insert = true;
				}
				// For rows that are not new, the stored row is copied into the orig table before
				// it is overwritten, and only if no copy exists yet. That copy therefore holds the
				// last server-accepted state that ServerUpdate compares against.
				if (Status != StatusEnum.NEW && Status != StatusEnum.NEW_ERROR) {
					if (Database.ExecuteScalar<int>("Select count(*) from " + Table.Fields.OrigTable + " where Key = ?", Key) == 0) {
						Database.Insert(temp, Table.Fields.OrigTableMap);
					}
				}
				temp.Status = (int) Status;
				if (insert) {
					temp.Values = Values;
					Database.Insert(temp, Table.Fields.DataTableMap);
				} else {
					// Each in-memory value is copied onto the stored row, so columns this record
					// has not loaded keep their stored values.
					foreach (KeyValuePair<string, object> pair in Values) {
						temp.Values[pair.Key] = pair.Value;
					}
					Database.Update(temp, Table.Fields.DataTableMap);
				}
			} else {
				// A non-persistent record is written only when promote is true; otherwise Save
				// does nothing, not even a flush.
				if (!promote) {
					return;
				}
				DataTable temp = new DataTable(this);
				Database.BeginTransaction();
				try {
					temp.Values = Values;
					Database.Insert(temp, Table.Fields.DataTableMap);
					// For a promoted record that is not new, an orig row is built from the current
					// values with OldValues laid on top and marked SUCCESS. It stands for the
					// state before the edits.
					if (Status != StatusEnum.NEW && Status != StatusEnum.NEW_ERROR && OldValues != null) {
						ValueMap vmap = new ValueMap(Values);
						foreach (KeyValuePair<string, object> pair in OldValues) {
							vmap[pair.Key] = pair.Value;
						}
						temp.Values = vmap;
						temp.Status = (int) StatusEnum.SUCCESS;
						temp.ErrorMsg = null;
						Database.Insert(temp, Table.Fields.OrigTableMap);
					}
				} catch (Exception ex) {
					Database.Rollback();
					throw new Exception("Error converting record to persistent", ex);
				}
				// Commit happens only after both inserts succeed; any failure rolls back and is
				// rethrown, leaving the record non-persistent.
				Database.Commit();
				Persistent = true;
				// The promoted record is registered with its table, either as an orphan or under
				// its key.
				if (add_orphan) {
					Table.AddOrphan(this);
				} else {
					Table.AddRecord(Key, this);
				}
			}
			// After a write, the saved values become the new baseline.
			FlushChanges();
		}

		// Update header info without affecting record data

		void UpdateHeader() {
			// Writes only the header columns through HeaderMap's mapping, leaving stored values
			// alone. Non-persistent records are skipped.
			if (Persistent == false) {
				return;
			}
			DataTable data = new DataTable(this);
			Database.Update(data, Table.HeaderMap.DataTableMap);
		}

		// Overwrite record data after load

		public void Overwrite(DataTable data) {
			// if force modified, keep the local status if not overwritten by server
			if (string.IsNullOrEmpty(data.ErrorMsg) && Modified == 0 && Status == StatusEnum.WARNING) {
				// Applies when the server gave no message and the record is in WARNING with
				// Modified 0, as ServerUpdate leaves it after a warning reply.
				data.Status = (int) Status;
				data.ErrorMsg = ErrorMsg;
			}
			// keep the values of fields that are not saved
			foreach (Field f in Table.Fields.FindSpecial().Where(n => n.SpecialField is Field.SpecialFieldNoSave).ToArray()) {
				if (Values.ContainsKey(f.InternalName)) {
					data.Values[f.InternalName] = Values[f.InternalName];
				}
			}
			// Only persistent records write the incoming row to the database; the in-memory header
			// is updated either way.
			if (Persistent) {
				Database.Update(data, Table.Fields.DataTableMap);
			}
			this.Status = (StatusEnum) data.Status;
			ErrorMsg = data.ErrorMsg;
			this.Modified = data.Modified;
			// With every field loaded, the incoming map replaces Values. Otherwise only keys
			// already in Values are refreshed, so unloaded fields stay unloaded; the keys are
			// copied to a list because Values is assigned inside the loop.
			if (Fields == Table.Fields) {
				Values = data.Values;
			} else if (Fields != null && Fields.Count > 0) {
				foreach (string f in new List<string>(Values.Keys)) {
					this.Values[f] = data.Values[f];
				}
			}
			// The incoming row is now the baseline, so pending edit tracking and the orig cache
			// are dropped.
			OldValues = null;
			OrigDataValues = null;
		}

		// Server insert command

		public string ServerInsert(TaskInstance task) {
			// Loads every field, then builds an INSERT command. No-update and no-save fields are
			// left out, and tag-generator fields are sent as AUTOFIELD for the server to fill in.
			Load(Table.Fields);
			XmlNode node = new XmlNode("INSERT");
			node.Set("form", Table.TableName);
			foreach (Field f in Table.Fields) {
				if (f.SpecialField is Field.SpecialFieldNoUpdate || f.SpecialField is Field.SpecialFieldNoSave) {
					continue;
				}
				if (f.SpecialField is Field.SpecialFieldTagGen) {
					XmlNode autofield = node.AddChild("AUTOFIELD");
					autofield.Set("id", f.ID);
					autofield.Set("form", ((Field.SpecialFieldTagGen) f.SpecialField).TagGenForm);
				} else if (f.HasValue(this)) {
					string value = Str(f);
					// Empty values, and a date of "0", are left out of the command.
					if (! string.IsNullOrEmpty(value) && ! (value == "0" && f.Datatype == Field.DatatypeEnum.DATATYPE_DATE)) {
						XmlNode add = node.AddChild("FIELD");
						add.Set("id", f.ID);
						if (f.IsAttachment && HasAttachment(f)) {
							add.Set("filename", value);
							// Without large-object support, the bytes go ahead in a separate
							// PUTFILE command as hex text with its length as the size, and the
							// FIELD carries only the filename. With that support, the hex text
							// goes in the FIELD itself.
							if (! f.HasLargeObjectSupport) {
								using (XmlNode putfile = new XmlNode("PUTFILE")) {
									byte[] data = Attachment(f);
									string sdata = XmlNode.BytesToHex(data);
									int size = sdata.Length;
									putfile.Text = sdata;
									sdata = null;
									putfile.Set("form", Table.TableName);
									putfile.Set("field", f.ID);
									putfile.Set("offset", 0);
									putfile.Set("size", size);
									Table.Conn.InternalCommand(putfile);
								}
								GC.Collect();
							} else {
								string val = XmlNode.BytesToHex(Attachment(f));
								add.Text = val;
							}
						} else {
							add.Text = value;
						}
					}
				}
			}
			XmlNode ret = null;
			ret = Table.Conn.InternalCommandNoFail(node, Table.Conn.DontCancelUpdates);
			// Maps the reply element name to a status: WARNING, CONFLICT or ERROR as shown, and
			// any other name to SUCCESS. Any non-success reply stores the server's messages in
			// ErrorMsg.
			switch (ret.Name) {
			case "WARNING":
				Status = StatusEnum.WARNING;
				break;
			case "CONFLICT":
			case "ERROR":
				Status = StatusEnum.NEW_ERROR;
				break;
			case "SUCCESS":
			default:
				Status = StatusEnum.SUCCESS;
				break;
			}
			if (Status != StatusEnum.SUCCESS) {
				ErrorMsg = Res.ErrorFromServer + "\r\n" + ret.GetMessages();
			} else {
				ErrorMsg = null;
			}
			string oldkey = Key;
			string newkey = null;
			// The server may return a new id in DATA/ENTRY. Without one, the old key stays.
			XmlNode data_node = ret.Child("DATA");
			if (data_node != null) {
				XmlNode entry = data_node.Child("ENTRY");
				if (entry != null) {
					newkey = entry.Str("id");
				}
			}
			if (string.IsNullOrEmpty(newkey)) {
				newkey = oldkey;
			}
			// With an unchanged key, only the header is stored. With a new key that
			// Table.ChangeKey accepts, a persistent row is inserted under the new key before the
			// old data and orig rows are deleted, and the key table is renamed. A non-persistent
			// record just takes the new key in memory.
			if (newkey.Equals(oldkey)) {
				UpdateHeader();
			} else {
				if (Table.ChangeKey(oldkey, newkey)) {
					Key = newkey;
					if (Persistent) {
						DataTable data = new DataTable(this);
						data.Values = Values;
						Database.Insert(data, Table.Fields.DataTableMap);
						Database.Execute("Update " + Table.KeyTableMap.TableName + " set Key=? where Key=?", newkey, oldkey);
						Database.Execute("Delete from " + Table.Fields.DataTable + " where Key=?", oldkey);
						Database.Execute("Delete from " + Table.Fields.OrigTable + " where Key=?", oldkey);
					}
				}
			}
			return newkey;
		}
		
		// Server update

		public void ServerUpdate(TaskInstance task) {
			// Without an orig row there is no baseline to compare against. The record is marked
			// SUCCESS with Modified 0, its header is stored, and no command is sent.
			DataTable orig_empty = null;
			try {
				orig_empty = Database.Get<DataTable>(Table.Fields.OrigTableMap, Key);
			} catch (Exception) {
				Modified = 0;
				Status = StatusEnum.SUCCESS;
				UpdateHeader();
				return;
			}
			Load(Table.Fields);
			XmlNode node = new XmlNode("UPDATE");
			node.Set("form", Table.TableName);
			node.Set("id", Key);
			foreach (Field f in Table.Fields) {
				if (f.SpecialField is Field.SpecialFieldNoUpdate || f.SpecialField is Field.SpecialFieldNoSave) {
					continue;
				}
				// A tag-generator field is sent as AUTOFIELD only while it has no value; once it
				// has one, it is compared like the other fields.
				if (f.SpecialField is Field.SpecialFieldTagGen && !f.HasValue(this)) {
					XmlNode autofield = node.AddChild("AUTOFIELD");
					autofield.Set("id", f.ID);
					autofield.Set("form", ((Field.SpecialFieldTagGen) f.SpecialField).TagGenForm);
				} else if (f.IsAttachment) {
					string newval = (string) Values[f.InternalName] ?? "";
					string oldval = (string) orig_empty.Values[f.InternalName] ?? "";
					byte[] newdata = (byte[]) Values[f.InternalAttachmentName] ?? new byte[0];
					byte[] olddata = (byte[]) orig_empty.Values[f.InternalAttachmentName] ?? new byte[0];
					bool attach_equal = false;
					if (newdata == null && olddata == null) {
						attach_equal = true;
					} else if (newdata != null && olddata != null && newdata.Length == olddata.Length) {
						attach_equal = newdata.Equals(olddata);
						if (!attach_equal) {
							attach_equal = newdata.SequenceEqual(olddata);
						}
					}
					olddata = null;
					if (! newval.Equals(oldval) || ! attach_equal) {
						XmlNode add = node.AddChild("FIELD");
						add.Set("id", f.ID);
						add.Set("filename", newval);
						// Empty new bytes send just the filename. Otherwise the upload goes
						// through PUTFILE or inline hex, as in ServerInsert.
						if (newdata.Length > 0) {
							if (! f.HasLargeObjectSupport) {
								using (XmlNode putfile = new XmlNode("PUTFILE")) {
									string sdata = XmlNode.BytesToHex(newdata);
									int size = sdata.Length;
									newdata = null;
									putfile.Text = sdata;
									sdata = null;
									putfile.Set("form", Table.TableName);
									putfile.Set("id", Key);
									putfile.Set("field", f.ID);
									putfile.Set("offset", 0);
									putfile.Set("size", size);
									Table.Conn.InternalCommand(putfile);
								}
							} else {
								string hexdata = XmlNode.BytesToHex(newdata);
								add.Text = hexdata;
							}
						}
					}
					newdata = null;
					GC.Collect();
				} else {
					string newval = null;
					string oldval = null;
					// Numeric types are compared as normalized strings, so a stored "5" and a
					// current 5 both become "5" and produce no FIELD. A new date of 0 counts as no
					// value.
					switch (f.Datatype) {
						case Field.DatatypeEnum.DATATYPE_INTEGER:
						case Field.DatatypeEnum.DATATYPE_DATE:
						case Field.DatatypeEnum.DATATYPE_KEYWORDNUM:
						case Field.DatatypeEnum.DATATYPE_JULIANDATE:
							object val = Get(Values, f, typeof(int));
							if (val != null) {
								int ival = (int) val;
								newval = ival.ToString();
								if (newval == "0" && f.Datatype == Field.DatatypeEnum.DATATYPE_DATE) {
									newval = null;
								}
							}
							val = Get(orig_empty.Values, f, typeof(int));
							if (val != null) {
								int ival = (int) val;
								oldval = ival.ToString();
							}
							break;
						case Field.DatatypeEnum.DATATYPE_DECIMAL:
						case Field.DatatypeEnum.DATATYPE_REAL:
							val = Get(Values, f, typeof(double));
							if (val != null) {
								double dval = (double) val;
								newval = dval.ToString();
							}
							val = Get(orig_empty.Values, f, typeof(double));
							if (val != null) {
								double dval = (double) val;
								oldval = dval.ToString();
							}
							break;
						// Other types compare as strings, with null treated as "".
						default:
							newval = (string) Get(Values, f, typeof(string)) ?? "";
							oldval = (string) Get(orig_empty.Values, f, typeof(string)) ?? "";
							break;
					}
					// A changed field is sent with NEW and OLD children, and each child is added
					// only when its text is non-empty.
					if ((newval == null && oldval != null) || (newval != null && oldval == null) || (newval != null && oldval != null && !newval.Equals(oldval))) {
						XmlNode added = node.AddChild("FIELD");
						added.Set("id", f.ID);
						if (! string.IsNullOrEmpty(newval)) {
							added.AddChild("NEW", newval);
						}
						if (! string.IsNullOrEmpty(oldval)) {
							added.AddChild("OLD", oldval);
						}
					}
				}
			}
			// When node.Children is empty, nothing is sent: the record is marked SUCCESS and its
			// orig copy deleted.
			if (node.Children.Count == 0) {
				Status = StatusEnum.SUCCESS;
				UpdateHeader();
				Database.Execute("delete from " + Table.Fields.OrigTable + " where Key=?", Key);
				return;
			}
			XmlNode ret = null;
			ret = Table.Conn.InternalCommandNoFail(node, Table.Conn.DontCancelUpdates);
			// Same reply mapping as ServerInsert, except that WARNING also sets Modified to 0,
			// which Overwrite later reads.
			switch (ret.Name) {
			case "WARNING":
				Status = StatusEnum.WARNING;
				Modified = 0;
				break;
			case "ERROR":
			case "CONFLICT":
				Status = StatusEnum.MODIFIED_ERROR;
				break;
			case "SUCCESS":
			default:
				Status = StatusEnum.SUCCESS;
				break;
			}
			if (Status != StatusEnum.SUCCESS) {
				ErrorMsg = Res.ErrorFromServer + "\r\n" + ret.GetMessages();
			} else {
				ErrorMsg = null;
			}
			UpdateHeader();
			// A refused update keeps its orig copy as the baseline for the next attempt; an
			// accepted one deletes it.
			if (Status != StatusEnum.MODIFIED_ERROR && Status != StatusEnum.MODIFIED) {
				Database.Execute("delete from " + Table.Fields.OrigTable + " where Key=?", Key);
			}
		}

		// Flush to cache

		public bool InCache() {
			// Checks whether the data table holds a row under the current key; HasOrig does the
			// same for the orig copy.
			return (Database.ExecuteScalar<int>("select count(*) from " + Table.Fields.DataTable + " where Key=?", Key) > 0);
		}

		public bool HasOrig() {
			return (Database.ExecuteScalar<int>("select count(*) from " + Table.Fields.OrigTable + " where Key=?", Key) > 0);
		}

		/// <summary>
		/// In one transaction, the orig copy overwrites the data row and is then deleted. The
		/// header is taken from the copy and the values are read again. A missing orig row makes
		/// Get throw, and the transaction is rolled back.
		/// </summary>
		public void UndoSave() {
			try {
				Database.BeginTransaction();
				DataTable orig = Database.Get<DataTable>(Table.Fields.OrigTableMap, Key);
				Database.Update(orig, Table.Fields.DataTableMap);
				DeleteOrig();
				Database.Commit();
				Status = (StatusEnum) orig.Status;
				ErrorMsg = orig.ErrorMsg;
				Modified = orig.Modified;
				Reload();
			} catch (Exception ex) {
				Database.Rollback();
				throw new InvalidOperationException("UndoSave failed", ex);
			}
		}
		
		public void DeleteOrig() {
			Database.Execute("delete from " + Table.Fields.OrigTable + " where Key=?", Key);
		}
		
		// Test a record against a test clause

		public bool Test(TestClause clause, Record rec) {
			// An empty clause matches. AND stops at the first false element and OR at the first
			// true one. If no element stopped the loop, the result is clause.AND: true for an
			// all-true AND, false for an all-false OR.
			if (clause.Elements.Count == 0) {
				return true;
			}
			foreach (TestElement element in clause) {
				bool result;
				if (element is TestField) {
					result = Test((TestField) element, rec, clause.BlankMatch, clause.AND);
				} else {
					result = Test((TestClause) element, rec);
				}
				if (clause.AND && !result) {
					return false;
				}
				if (clause.OR && result) {
					return true;
				}
			}
			return clause.AND;
		}

		/// <summary>
		/// The source is this record's field value. Without a field, it is SourceValue with rec's
		/// values inserted and special values converted.
		/// </summary>
		public bool Test(TestField clause, Record rec, bool blank_match, bool and_clause) {
			bool result = false;
			string source = "";
			if (clause.Field != null) {
				source = Str(clause.Field);
			} else {
				source = clause.SourceValue;
				if (rec != null) {
					source = rec.InsertValues(source, false);
					source = rec.Table.Conn.ConvertSpecial(null, source);
				}
			}
			string test_val = (string) Field.Convert(clause.TestValue, typeof(string), true);
			// A Pattern test uses the test value as a regex before any value insertion, and
			// Reverse inverts only pattern results. Regex errors are rethrown wrapped.
			if (clause.Test == TestEnum.Pattern) {
				try {
					result = new Regex(test_val).IsMatch(source);
					if (clause.Reverse) {
						result = !result;
					}
				} catch (Exception ex) {
					throw new Exception("Pattern error", ex);
				}
				return result;
			}
			if (rec != null) {
				test_val = rec.InsertValues(test_val, false);
				test_val = rec.Table.Conn.ConvertSpecial(clause.Field, test_val);
			}
			// With blank_match, an empty test value returns and_clause, so it neither fails an AND
			// nor satisfies an OR; Null and NotNull are still evaluated.
			if (string.IsNullOrEmpty(test_val) && blank_match) {
 				if (clause.Test != TestEnum.Null && clause.Test != TestEnum.NotNull) {
					return and_clause;
				}
			}
			// A field's own Compare is used when the clause names a field, otherwise
			// string.Compare with Constants.CompareType.
			int ret = (clause.Field != null) ? clause.Field.Compare(source, test_val) : string.Compare(source, test_val, Constants.CompareType);
			switch (clause.Test) {
				case TestEnum.Equal:		result = (ret == 0); break;
				case TestEnum.NotEqual:		result = (ret != 0); break;
				case TestEnum.Greater:		result = (ret > 0); break;
				case TestEnum.GreaterEqual:	result = (ret >= 0); break;
				case TestEnum.Less:			result = (ret < 0); break;
				case TestEnum.LessEqual:	result = (ret <= 0); break;
				case TestEnum.Null:			result = string.IsNullOrEmpty(source); break;
				case TestEnum.NotNull:		result = ! string.IsNullOrEmpty(source); break;
				case TestEnum.Starts:		result = source.StartsWith(test_val); break;
				case TestEnum.Ends:			result = source.EndsWith(test_val); break;
				case TestEnum.Contains:		result = source.Contains(test_val); break;
				case TestEnum.NotStarts:	result = ! source.StartsWith(test_val); break;
				case TestEnum.NotEnds:		result = ! source.EndsWith(test_val); break;
				case TestEnum.NotContains:	result = ! source.Contains(test_val); break;
				// OneOf wraps both sides in commas. For example, a test value "a,b,c" and a source
				// "b" check ",a,b,c," for ",b,", which is true.
				case TestEnum.OneOf:		result = ("," + test_val + ",").Contains("," + source + ","); break;
				case TestEnum.NotOneOf:		result = ! ("," + test_val + ",").Contains("," + source + ","); break;
				default:					throw new Exception("Unsupported record test type " + clause.Test); // case 'Pattern' handled above
			}
			return result;
		}

		// Test a connection against a test clause

		public static bool Test(Conn Conn, TestClause clause) {
			// Same AND/OR evaluation as the record version, but values come from the connection.
			if (clause.Elements.Count == 0) {
				return true;
			}
			foreach (TestElement element in clause) {
				bool result;
				if (element is TestField) {
					result = Test(Conn, (TestField) element, clause.BlankMatch, clause.AND);
				} else {
					result = Test(Conn, (TestClause) element);
				}
				if (clause.AND && !result) {
					return false;
				}
				if (clause.OR && result) {
					return true;
				}
			}
			return clause.AND;
		}

		/// <summary>
		/// Only field-less clauses are allowed; both sides are expanded through the connection
		/// instead of a record.
		/// </summary>
		public static bool Test(Conn Conn, TestField clause, bool blank_match, bool and_clause) {
			bool result = false;
			string source = "";
			if (clause.Field != null) {
				throw new Exception("Test with fields is not supported");
			}
			source = clause.SourceValue;
			source = Conn.InsertValues(source, false);
			source = Conn.ConvertSpecial(null, source);

			string test_val = (string) Field.Convert(clause.TestValue, typeof(string), true);
			if (clause.Test == TestEnum.Pattern) {
				try {
					result = new Regex(test_val).IsMatch(source);
					if (clause.Reverse) {
						result = !result;
					}
				} catch (Exception ex) {
					throw new Exception("Pattern error", ex);
				}
				return result;
			}
			test_val = Conn.InsertValues(test_val, false);
			test_val = Conn.ConvertSpecial(clause.Field, test_val);
			if (string.IsNullOrEmpty(test_val) && blank_match) {
				if (clause.Test != TestEnum.Null && clause.Test != TestEnum.NotNull) {
					return and_clause;
				}
			}
			int ret = (clause.Field != null) ? clause.Field.Compare(source, test_val) : string.Compare(source, test_val, Constants.CompareType);
			switch (clause.Test) {
				case TestEnum.Equal:		result = (ret == 0); break;
				case TestEnum.NotEqual:		result = (ret != 0); break;
				case TestEnum.Greater:		result = (ret > 0); break;
				case TestEnum.GreaterEqual:	result = (ret >= 0); break;
				case TestEnum.Less:			result = (ret < 0); break;
				case TestEnum.LessEqual:	result = (ret <= 0); break;
				case TestEnum.Null:			result = string.IsNullOrEmpty(source); break;
				case TestEnum.NotNull:		result = ! string.IsNullOrEmpty(source); break;
				case TestEnum.Starts:		result = source.StartsWith(test_val); break;
				case TestEnum.Ends:			result = source.EndsWith(test_val); break;
				case TestEnum.Contains:		result = source.Contains(test_val); break;
				case TestEnum.NotStarts:	result = ! source.StartsWith(test_val); break;
				case TestEnum.NotEnds:		result = ! source.EndsWith(test_val); break;
				case TestEnum.NotContains:	result = ! source.Contains(test_val); break;
				case TestEnum.OneOf:		result = ("," + test_val + ",").Contains("," + source + ","); break;
				case TestEnum.NotOneOf:		result = ! ("," + test_val + ",").Contains("," + source + ","); break;
				default:					throw new Exception("Unsupported record test type " + clause.Test); // case 'Pattern' handled above
			}
			return result;
		}
		// Check for required fields

		public List<Field> CheckRequired(List<Field> required, List<Field> notrequired) {
			// A field is required if marked so or listed in required; being listed in notrequired
			// overrides both. Returns null, not an empty list, when no required field is missing.
			List<Field> ret = new List<Field>();
			foreach (Field f in Table.Fields) {
				bool r = f.IsRequired;
				if (required.Contains(f)) {
					r = true;
				}
				if (notrequired.Contains(f)) {
					r = false;
				}
				if (r && ! f.HasValue(this)) {
					ret.Add(f);
				}
			}
			if (ret.Count == 0) {
				return null;
			}
			return ret;
		}

		/// <summary>
		/// A null input returns null; field lookups go through FindMapping.
		/// </summary>
		public string InsertValues(string input, bool formatted = true, bool url_encoded = false, bool ignore_errors = false) {
			if(input == null) {
				return null;
			}
			return InsertValues(input, FindMapping, formatted, url_encoded, ignore_errors);
		}

		/// <summary>
		/// The $ADD: part of the string is checked and reformatted before the text is split into
		/// clauses. languagemodified tracks whether a locale-specific {^grp:…} clause has already
		/// been used; it is a different variable from languageModified below.
		/// </summary>
		public static string InsertValues(string input, MapperDelegate mapper, bool formatted = true, bool url_encoded = false, bool ignore_errors = false) {
#region Addition
			#region Declaring Variables
			bool languagemodified = false;
			string[] split = new string[0];
			string input_split;
			int firstdollarIndex;
			int seconddollarIndex;
			int startindex;
			int count1;
			int count2;
			int count3;
			int count4;
			#endregion
			#region General Addition
			// The operand list runs from just after "$ADD:" to the next '$' after the first '$'.
			// Without a ';' or ',' anywhere, or without two '$', the result is an empty string.
			if(input.Contains("$ADD:")) {
				input_split = input.Trim();
				int numberofseparators;
				if(input_split.IndexOf(";", StringComparison.CurrentCultureIgnoreCase) != -1) {
					numberofseparators = input_split.IndexOf(";", StringComparison.CurrentCultureIgnoreCase);
				}
				else {
					numberofseparators = input_split.IndexOf(",", StringComparison.CurrentCultureIgnoreCase);
				}
				if(numberofseparators == -1) {
					return string.Empty;
				}
				firstdollarIndex = input_split.IndexOf("$", StringComparison.CurrentCultureIgnoreCase);
				seconddollarIndex = -1;
				startindex = input_split.IndexOf("$ADD:", StringComparison.CurrentCultureIgnoreCase) + "$ADD:".Length;
				Console.WriteLine($"$ADD: position {startindex}");
				if(firstdollarIndex != -1) {
					seconddollarIndex = input_split.IndexOf("$", firstdollarIndex + 1, StringComparison.CurrentCultureIgnoreCase);
				}
				if(firstdollarIndex == -1 || seconddollarIndex == -1) {
					return string.Empty;
				}

				string section1 = input_split.Substring(0, startindex).Trim();
				string section2 = input_split.Substring(startindex, seconddollarIndex - startindex).Trim();
				string section3 = input_split.Substring(seconddollarIndex);

				bool languageModified = section2.Contains(";");

				// With ';' separators, ',' acts as the decimal mark. Every operand must be
				// non-empty and there must be at least two; for example "1,5;2" passes and "1;;2"
				// returns an empty string.
				if(languageModified) {
					count1 = section2.Count(f => f == ';');
					var listofcomponents = section2.Split(';').ToList();
					count2 = listofcomponents.Count(x => x != string.Empty);
					if(count2 < count1 + 1 || count2 < 2) {
						return string.Empty;
					}
					section2 = section2.Replace(",", Constants.DecimalPoint);
					section2 = section2.Replace(";", Constants.NumberSeparator);
				}
				else {
					// With ',' separators, a '.' between digits becomes Constants.DecimalPoint.
					// For example "1.5,2" gives two operands, so it passes.
					count3 = section2.Count(f => f == ',');
					section2 = section2.Replace(",", Constants.NumberSeparator);
					section2 = Regex.Replace(section2, @"([0-9])[.]([0-9])", $"$1{Constants.DecimalPoint}$2", RegexOptions.IgnoreCase);
					var listofcomponents = section2.Split(Constants.NumberSeparator[0]).ToList();
					count4 = listofcomponents.Count(x => x != string.Empty);
					if(count4 < count3 + 1 || count4 < 2) {
						return string.Empty;
					}
				}
				// The reformatted pieces are joined again and split into clauses like any other
				// input.
				split = SplitClauses(section1 + section2 + section3);
			}
			#endregion
			#region General Other Functionality
			else {
				split = SplitClauses(input);
			}

			#endregion
			#endregion
			#region Functionality General
			for(int i = 0; i < split.Length; i++) {
				string clause = split[i];
				// Only whole {…} pieces are replaced; literal pieces pass through unchanged, and
				// an empty "{}" becomes "".
				if(clause.StartsWith("{") && clause.EndsWith("}")) {
					string inner = clause.Substring(1, clause.Length - 2);
					string text = "";
					if(! string.IsNullOrEmpty(inner)) {
						try {
							// {^grp:text} chooses text by locale. It is used when grp matches
							// Constants.Locale or Region, or when grp is empty and no
							// locale-specific clause matched earlier. For example, with Locale
							// "de", "{^de:Hallo}{^:Hello}" gives "Hallo" followed by "".
							if(inner.StartsWith("^")) {
								int j = inner.IndexOf(":");
								if(j > 0) {
									string grp = inner.Substring(1, j - 1);
									if(grp.Equals(Constants.Locale, StringComparison.CurrentCultureIgnoreCase) || grp.Equals(Constants.Region, StringComparison.CurrentCultureIgnoreCase) || (string.IsNullOrEmpty(grp) && ! languagemodified)) {
										inner = inner.Substring(j + 1);
										// Text with nested braces is expanded recursively with the
										// same options.
										if(inner.IndexOf("{") != -1)
											text = InsertValues(inner, mapper, formatted, url_encoded, ignore_errors);
										else
											text = inner;
										if(! string.IsNullOrEmpty(grp))
											languagemodified = true; ;
									}
								}
							}
							else {
								text = mapper(inner, formatted);
							}
						} catch(Exception ex) {
							// When ignore_errors is set, a failing clause is kept as its literal
							// braced text.
							if(ignore_errors == false)
								throw ex;
							text = clause;
						}
						if(url_encoded)
							text = WebUtility.UrlEncode(text);
					}
					split[i] = text;
				}
			}
			// The processed pieces are joined back into one string by QuotedCombine.
			return split.QuotedCombine(null);
			#endregion
		}

		/// <summary>
		/// The prefix picks the source: @ related lookup, &amp; record variable, % connection
		/// variable, * original value of the named field, a dotted path, or else the field itself.
		/// The &amp; and % keys keep their prefix in the variable lookup.
		/// </summary>
		public string FindMapping(string key, bool formatted) {
			string value = "";
			if (key.StartsWith("@")) {
				value = RelatedLookup(key, formatted);
			} else if (key.StartsWith("&")) {
				value = GetVariable(key);
			} else if (key.StartsWith("%")) {
				value = Table.Conn.GetVariable(key);
			} else if (key.StartsWith("*")) {
				key = key.Substring(1);
				value = formatted ? StrFormatted(key, true) : Str(key, true);
			} else if (key.IndexOf(".") != -1) {
				value = DotWalk(key, formatted);
			} else {
				value = formatted ? StrFormatted(key, false) : Str(key, false);
			}
			return value;
		}

		/// <summary>
		/// Two forms are handled. table.recordset.index.rest resolves the rest against the record
		/// at that index of the recordset, with an out-of-range index giving "". Otherwise the path
		/// follows reference fields, so "Customer.Name" reads the Customer field's key and then
		/// Name from that record in the referenced table.
		/// </summary>
		private string DotWalk(string input, bool formatted) {
			string value = "";
			List<string> split = input.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			if (split.Count < 1) {
				return "";
			}
			// This form needs more than three parts and a known table. A non-numeric index falls
			// through to the reference walk.
			if (split.Count > 3 && Table.Conn.HasTable(split[0])) {
				Table table = Table.Conn.GetTable(split[0]);
				if (table.HasRecordset(split[1])) {
					Recordset rs = table.GetRecordset(split[1]);
					int cno = -1;
					if (Int32.TryParse(split[2], out cno)) {
						if (cno >= 0 && cno < rs.Count) {
							Record rec = rs[cno];
							split.RemoveRange(0, 3);
							input = string.Join(".", split);
							return rec.FindMapping(input, formatted);
						} else {
							return "";
						}
					}
				}
			}
			Record current = this;
			while (split.Count > 1) {
				string fname = split[0];
				split.RemoveAt(0);
				Field fdef = current.Table.Fields.Find(fname);
				// Each part except the last must be a reference field whose table exists;
				// otherwise this throws, with the path as the inner exception.
				if (string.IsNullOrEmpty(fdef.Reference)) {
					throw new Exception("Field '" + fname + "' in '" + current.Table.TableName + "' is not a reference field", new Exception(input));
				}
				if (! Table.Conn.HasTable(fdef.Reference)) {
					throw new Exception("Table '" + fdef.Reference + "' not found", new Exception(input));
				}
				Table reftable = Table.Conn.GetTable(fdef.Reference);
				string key = current.Str(fname);
				// An empty reference key gives "", and a key with no cached record gives a
				// "Missing record" text instead of throwing.
				if (string.IsNullOrEmpty(key)) {
					return "";
				}
				if (! reftable.HasRecord(key)) {
					return "Missing record: " + reftable.TableName + ":" + key;
				}
				current = reftable.GetRecord(key);
			}
			value = formatted ? current.StrFormatted(split[0]) : current.Str(split[0]);
			return value;
		}

		private string RelatedLookup(string input, bool formatted) {
			if (input == null || input.Length < 2) {
				return "";
			}
			string[] fields = SplitFormattedClause(input);
			if (fields.Length == 5) {
				string rtable = InsertValues(fields[0], formatted);
				string rset = InsertValues(fields[1], formatted);
				string rfield = InsertValues(fields[2], formatted);
				string key = InsertValues(fields[3], formatted);
				string format = fields[4];

				// A blank or "0" key gives "" without any lookup.
				if (string.IsNullOrEmpty(key) || key == "0") {
					return "";
				}
				if (! Table.Conn.HasTable(rtable)) {
					throw new Exception("Table '" + rtable + "' not found");
				}
				if (! Table.Conn.GetTable(rtable).HasRecordset(rset)) {
					throw new Exception("Recordset '" + rset + "' not found for table '" + rtable + "'");
				}
				Recordset rs = Table.Conn.GetRecordset(rtable, rset);
				if (rs == null) {
					return "<Invalid table/set," + rtable + "," + rset + ">";
				}
				Record rec = null;
				// An empty field part looks the key up directly; otherwise the first record whose
				// field equals the key is used.
				if (string.IsNullOrEmpty(rfield)) {
					rec = rs.GetRecord(key);
				} else {
					Recordset res = rs.Search(new TestClause(true, new TestElement[] { new TestField(rs.Table.Fields[rfield], key) }));
					if (res != null && res.Count > 0) {
						rec = res[0];
					}
				}
				if (rec == null) {
					return "<Invalid key," + key + ">";
				}
				return rec.InsertValues(format, formatted);
			} else if (fields.Length == 4) {
				string rtable = InsertValues(fields[0], formatted);
				string rset = InsertValues(fields[1], formatted);
				string rquery = InsertValues(fields[2], formatted);
				string format = fields[3];

				if (! Table.Conn.HasTable(rtable)) {
					throw new Exception("Table '" + rtable + "' not found");
				}
				if (! Table.Conn.GetTable(rtable).HasRecordset(rset)) {
					throw new Exception("Recordset '" + rset + "' not found for table '" + rtable + "'");
				}
				Recordset rs = Table.Conn.GetRecordset(rtable, rset);
				if (rs == null) {
					return "<Invalid table/set," + rtable + "," + rset + ">";
				}
				Record rec = null;
				Recordset res = rs.Search(rquery);
				if (res != null && res.Count > 0) {
					rec = res[0];
				}
				if (rec == null) {
					return "<Invalid query: " + rquery + ">";
				}
				return rec.InsertValues(format, formatted);
			} else {
				return "<Invalid relation," + input + ">";
			}
		}

		/// <summary>
		/// Splits text into literal pieces and top-level brace groups, keeping nested braces inside
		/// the group: "a{b{c}}d" becomes "a", "{b{c}}", "d". An escaped "\{" is turned into a
		/// literal piece ending in "{", so "x\{y" becomes "x{", "y".
		/// </summary>
		public static string[] SplitClauses(string input) {
			List<string> ret = new List<string>();
			int index = 0;
			for (int pos = input.IndexOf('{'); pos != -1; pos = input.IndexOf('{', pos)) {
				if (pos > 0 && input[pos - 1] == '\\') {
					ret.Add(input.Substring(index, pos - index - 1) + "{");
					index = pos + 1;
					pos = index;
				} else {
					char[] braces = {'{', '}'};
					int brace_count = 1;
					int pos_new = pos;
					while (brace_count > 0) {
						pos_new = input.IndexOfAny(braces, pos_new + 1);
						if (pos_new == -1){
							brace_count = 0;
						} else if (input[pos_new] == '{') {
							brace_count++;
						} else {
							brace_count--;
						}
					}
					// An unbalanced '{' stops the scan, and everything from the last piece
					// boundary is kept as one literal piece.
					if (pos_new == -1) {
						break;
					}
					if (pos > index) {
						ret.Add(input.Substring(index, pos - index));
					}
					ret.Add(input.Substring(pos, pos_new - pos + 1));
					pos = pos_new + 1;
					index = pos;
				}
			}
			if (index < input.Length) {
				ret.Add(input.Substring(index));
			}
			return ret.ToArray();
		}

		public static string[] SplitFormattedClause(string input) {
			if (input == null) {
				return new string[0];
			}
			if (input.StartsWith("{") && input.EndsWith("}")) {
				input = input.Substring(1, input.Length - 2);
			}
			if (string.IsNullOrEmpty(input)) {
				return new string[0];
			}
			if (! input.StartsWith("@")) {
				return new string[] { input };
			}
			List<string> ret = new List<string>();
			char[] sep = new char[] { '|', '{', '}' };
			int index = 1;
			int pos = index;
			int sub_brace = 0;
			while (true) {
				pos = input.IndexOfAny(sep, pos);
				if (pos == -1) {
					break;
				}
				switch (input[pos]) {
				case '|':
					if (sub_brace == 0) {
						ret.Add(input.Substring(index, pos - index));
						pos++;
						index = pos;
					} else {
						pos++;
					}
					break;
				case '{':
					sub_brace++;
					pos++;
					break;
				case '}':
					sub_brace--;
					pos++;
					break;
				}
			}
			ret.Add(input.Substring(index));
			return ret.ToArray();
		}

		// Delete record
		public void Delete() {
			// Persistent is cleared first, so the record counts as non-persistent while the table
			// deletes it.
			Persistent = false;
			Table.DeleteRecord(Key);
		}

		// Misc features

		public void SetVariable(string name, string data) {
			// Names are stored exactly as given; FindMapping passes the leading '&' along, so
			// template lookups need names that include it.
			if (Variables == null) {
				Variables = new StringMap();
			}
			Variables[name] = data;
		}

		/// <summary>
		/// An unknown name, or no variables at all, gives an empty string rather than null.
		/// </summary>
		public string GetVariable(string name) {
			if (Variables != null && Variables.ContainsKey(name)) {
				return Variables[name];
			}
			return "";
		}
	}
}
