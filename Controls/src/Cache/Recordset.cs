/*
 * Keeps a named group of one Table's record keys, each mapped to a Record that is loaded on first
 * use, and drives sorting, grouping, searching and syncing with the server for that group. A
 * persistent recordset mirrors its membership as key rows in the SQLite key table; a
 * non-persistent one lives in memory only. ServerGet asks the server which keys match the query
 * and compares modified stamps. It hands stale or missing keys to ServerGetKeys, which fetches
 * them through GetBatch and ProcessEntry, and then drops keys the server no longer lists.
 * ServerWrite pushes local inserts and then updates. The Records dictionary and the cached
 * _sorted_keys order are shared by all members: mutators reset the cache and SortedKeys rebuilds
 * it lazily.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using SQLite;
using Lanlavo;
using Lanlavo.Locale;
using Common;
using XmlLib;

namespace Cache
{
    /// <summary>
    /// Every constructor registers the instance in Table.RecordsetNames under its GroupName, so a
    /// later recordset with the same name takes over that registry entry.
    /// </summary>
    public class Recordset : IDisposable
    {
        private enum BatchResult { Smaller, Same, Larger };
        /// <summary>
        /// Name of the group that Group() places at the front of its result to hold records whose
        /// status is not SUCCESS.
        /// </summary>
        public const string TopGroupName = "(Modified)";
        /// <summary>
        /// Standard .NET short date format specifier, passed to StrFormatted so that group titles
        /// built from date fields show the date part only.
        /// </summary>
        public const string GROUP_DEFAULT_DATE_FORMAT = "d";

        /// <summary>
        /// Maps key to record; a null value means the key belongs to this set but its Record has
        /// not been fetched yet, and GetRecord fills it in on first access.
        /// </summary>
        private Dictionary<string, Record> Records = new Dictionary<string, Record>();

        public Table Table { get; private set; }
        public string GroupName { get; private set; }
        public string Query { get; private set; }
        public bool Persistent { get; set; }
        /// <summary>
        /// Sent to the server as "maxsize" in the GETENTRY request built by GetBatch.
        /// </summary>
        public int MaxFileSize { get; set; } // Indicates how large a file we want to download in a getentry

        private FieldMap _DefaultFields;
        public FieldMap DefaultFields
        {
            // Falls back to the table's full field map when no narrower default set has been
            // assigned.
            get { return _DefaultFields != null ? _DefaultFields : Table.Fields; }
            set { _DefaultFields = value; }
        }
        public SQLiteConnection Database { get { return Table.Conn.Database; } }
        /// <summary>
        /// Loads the record with DefaultFields; returns null for a key that is not a member of this
        /// set.
        /// </summary>
        public Record this[string key] { get { return GetRecord(key, DefaultFields); } }
        public int Count { get { return Records.Count; } }
        /// <summary>
        /// Registering here overwrites any earlier recordset of the same name in the table's
        /// registry.
        /// </summary>
        public Recordset(Table table, string groupname, string query, bool persistent = false)
        {
            Table = table;
            GroupName = groupname;
            Query = query;
            Persistent = persistent;
            Table.RecordsetNames[GroupName] = this;
        }
        /// <summary>
        /// Built from a stored group row, so the result is always persistent.
        /// </summary>
        public Recordset(Table table, GroupTable r) : this(table, r.GroupName, r.Query, true) { }
        /// <summary>
        /// Shares the same Record objects as other, not copies of them. It is never persistent and
        /// writes no key rows. Sort state is not carried over, so its order falls back to plain key
        /// order until Sort is called.
        /// </summary>
        public Recordset(Recordset other, string name)
        {
            Table = other.Table;
            GroupName = name;
            Query = other.Query;
            Persistent = false;
            _DefaultFields = other._DefaultFields;
            foreach (KeyValuePair<string, Record> kvp in other.Records) Records.Add(kvp.Key, kvp.Value);
            Table.RecordsetNames[GroupName] = this;
        }

        /// <summary>
        /// Unregisters only if the registry entry still points to this instance, so a newer
        /// recordset that reused the name keeps its registration.
        /// </summary>
        ~Recordset()
        {
            if (Table != null && Table.RecordsetNames != null && Table.RecordsetNames.ContainsKey(GroupName))
                if (Table.RecordsetNames[GroupName] == this) Table.RecordsetNames.Remove(GroupName);
            if (Records != null) Records.Clear();
            Records = null;
            Table = null;
        }

        /// <summary>
        /// Empties the membership and drops the Table reference without unregistering the name;
        /// members that use Table cannot be called afterwards.
        /// </summary>
        public void Dispose()
        {
            Table = null;
            Records.Clear();
        }

        #region Sort
        // This list is avoided if no sorting is required for efficiency
        private List<string> _sorted_keys = null;

        /// <summary>
        /// Last clause given to Sort; SortedKeys reapplies it whenever the cached order goes stale
        /// after membership changes.
        /// </summary>
        private SortClause _sort_criteria = null;
        /// <summary>
        /// Whether the remembered sort was allowed to use the database, after Sort's own downgrades
        /// were applied.
        /// </summary>
        private bool _sort_use_db = false;


        // This property returns the keys in the correct order
        private List<string> SortedKeys
        {
            get
            {
                // Rebuilt when reset or when its length differs from Count. The length check also
                // catches entries added straight into Records without clearing the cache; for
                // example, 5 cached keys against 6 members triggers a rebuild.
                if ((_sorted_keys == null) || (_sorted_keys.Count != Count))
                {
                    if (Records == null || Records.Count == 0)
                    {
                        _sorted_keys = new List<string>();
                    }
                    else if (_sort_criteria != null)
                    {
                        // Sort assigns _sorted_keys itself, so nothing is assigned here.
                        Sort(_sort_criteria, _sort_use_db);
                    }
                    else
                    {
                        List<string> keys = new List<string>(Records.Keys);
                        // With no sort criteria, the keys are ordered by the default string
                        // comparer.
                        keys.Sort();
                        _sorted_keys = keys;
                    }
                }

                return _sorted_keys;
            }
        }

        public string[] Keys
        {
            // Returns a copy, so callers cannot reorder the cached list.
            get { return SortedKeys.ToArray(); }
        }

        public Record this[int index]
        {
            get
            {
                // Indexes into the sorted order and not into dictionary order; an out-of-range
                // index is logged and yields null instead of throwing.
                List<string> keys = SortedKeys;
                if (keys != null && index >= 0 && index < keys.Count)
                {
                    string key = keys[index];
                    return GetRecord(key, DefaultFields);
                }
                else
                {
                    Console.WriteLine("*** Recordset bad keylist " + ToString());
                    return null;
                }
            }
        }

        public bool HasChanged
        {
            get
            {
                // Iterates a snapshot of the entries. Placeholder (null) entries are skipped, so
                // only records already fetched are checked, and the loop stops at the first
                // changed one.
                foreach (KeyValuePair<string, Record> kvp in Records.ToArray())
                    if (kvp.Value != null)
                        if (kvp.Value.HasChanged)
                            return true;

                return false;
            }
        }

        public bool HasTemporary
        {
            get
            {
                // A fetched record that is not persistent makes the set temporary; Sort uses this
                // to keep such sets out of database sorting.
                foreach (KeyValuePair<string, Record> kvp in Records.ToArray())
                    if (kvp.Value != null)
                        if (!kvp.Value.Persistent)
                            return true;

                return false;
            }
        }

        // An orphan recordset is a collection of records that probably failed to download in the first pass
        // After other recordsets are processed, an orphan recordset is processed in the hopes the missing
        // records have been stored locally by a full pass of the other recordsets.
        public bool IsOrphan { get { return this == Table.OrphanRecordset || GroupName.Equals("(Orphan records)"); } }

        public override string ToString()
        {
            return string.Format("Recordset: {0}/{1} ({2})", Table.TableName, GroupName, Count);
        }
        #endregion

        /// <summary>
        /// Adds membership with a null placeholder only: it writes no key row even for a persistent
        /// set, and the record is fetched lazily by GetRecord.
        /// </summary>
        public void AddKey(string key)
        {
            if (!Records.ContainsKey(key))
            {
                _sorted_keys = null;
                Records.Add(key, null);
            }
        }

        /// <summary>
        /// Removes the key from memory only. When this was the orphan recordset and the last key is
        /// gone, the table deletes that recordset.
        /// </summary>
        public void RemoveKey(string key)
        {
            if (Records.ContainsKey(key))
            {
                _sorted_keys = null;
                Records.Remove(key);

                // If the final record was removed from an orphan recordset, delete the recordset itself.
                if (IsOrphan && Count == 0) Table.DeleteOrphanRecordset();
            }
        }

        /// <summary>
        /// Loads each record with the header map just to clear its Selected flag; the keys are
        /// copied first because the loop body may modify Records.
        /// </summary>
        public void ClearSelections()
        {
            // Don't use the enumerated list because flushing the record will remove it from the recordset
            foreach (string key in new List<string>(Records.Keys))
                GetRecord(key, Table.HeaderMap).Selected = false;
        }

        /// <summary>
        /// Removes every key whose record can flush, or every key when delete_modified is true. The
        /// record itself is deleted only when no other recordset still holds its key.
        /// </summary>
        public void Clear(bool delete_modified)
        {
            _sorted_keys = null;
            // Don't use the enumerated list because flushing the record will remove it from the recordset
            foreach (string key in new List<string>(Records.Keys))
            {
                Record rec = GetRecord(key, Table.HeaderMap);

                if (rec.CanFlush || delete_modified)
                {
                    // Removal comes before the FindRecordsets check so that this set is no longer
                    // counted as a holder of the key.
                    RemoveKey(key);

                    // Search across all Recordsets for any other recordset that has this key
                    // and delete the record if there are no others
                    if (Table.FindRecordsets(key, false).Length == 0) rec.Delete();
                }
            }
        }

        /// <summary>
        /// Delegates to the table, which resets the recordset registered under this name.
        /// </summary>
        public void ResetRecordset()
        {
            Table.ResetRecordset(GroupName);
        }

        /// <summary>
        /// Three outcomes. A key that is not a member gives null. A placeholder is fetched from the
        /// table without creating it (the false flag): if the table has no such record, the stale
        /// key is removed and null is returned, otherwise the record is cached in place. A record
        /// already loaded is asked to Load the requested fields.
        /// </summary>
        public Record GetRecord(string key, FieldMap fields)
        {
            Record rec = null;

            if (Records.ContainsKey(key))
            {
                rec = Records[key];

                if (rec == null)
                {
                    rec = Table.GetRecord(key, fields, false);

                    if (rec == null)
                        Records.Remove(key);
                    else
                        Records[key] = rec;

                }
                else
                {
                    rec.Load(fields);
                }
            }

            return rec;
        }

        public Record GetRecord(string key)
        {
            return GetRecord(key, DefaultFields);
        }

        public bool HasRecord(string key)
        {
            return Records.ContainsKey(key);
        }

        public bool HasRecord(Record rec)
        {
            return HasRecord(rec.Key);
        }

        /// <summary>
        /// Inserts or replaces directly: it neither resets _sorted_keys nor writes a key row, and
        /// SortedKeys' count check picks up a newly added key.
        /// </summary>
        public void SetRecord(string key, Record rec)
        {
            Records[key] = rec;
        }

        /// <summary>
        /// Yields in sorted order, loading each record with the given fields; a key whose record no
        /// longer exists in the table yields null and is dropped from Records.
        /// </summary>
        public IEnumerator<Record> GetEnumerator(FieldMap fields)
        {
            foreach (string key in SortedKeys)
            {
                Record rec = GetRecord(key, fields);
                yield return rec;
            }
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return GetEnumerator(DefaultFields);
        }

        public Record[] ToArray()
        {
            // Loads only the header fields of each record, in sorted order.
            List<Record> list = new List<Record>();

            foreach (string key in SortedKeys)
            {
                Record rec = GetRecord(key, Table.HeaderMap);
                list.Add(rec);
            }

            return list.ToArray();
        }

        // Create a new record and add it to the recordset
        public Record NewRecord(string key)
        {
            // Membership is about to change, so the cached order is discarded.
            _sorted_keys = null;

            // If the key is taken anywhere in the table, a random number from 1 to 999999 is
            // appended and then incremented until the result is free. For example, if "New" exists
            // and the draw is 4821, it tries "New4821", then "New4822", and so on.
            if (Table.HasRecord(key))
            {
                bool success_found = false;
                int next_index = new Random().Next(1, 1000000);

                while (!success_found)
                {
                    string augmented_key = key + next_index.ToString();
                    if (!Table.HasRecord(augmented_key))
                    {
                        success_found = true;
                        key = augmented_key;
                    }
                    else
                    {
                        next_index++;
                    }
                }
            }

            Record rec = null;

            // A persistent set has the table create the record (the true flag). Otherwise an
            // in-memory record is built with status NEW, modified stamp 0 and empty values.
            if (Persistent)
            {
                rec = Table.GetRecord(key, Table.Fields, true);
            }
            else
            {
                rec = new Record(Table, key, false, Table.Fields, 0, new ValueMap(), Record.StatusEnum.NEW, null);
            }

            // Add uses rec.Key, so the record is registered under its final, possibly suffixed,
            // key.
            Add(rec);

            return rec;
        }

        /// <summary>
        /// Ignores duplicate keys. For a persistent set, a record that is not yet persistent is
        /// saved first, and then a key row linking this GroupName to the key is inserted.
        /// </summary>
        public void Add(string key, Record rec)
        {
            if (!Records.ContainsKey(key))
            {
                _sorted_keys = null;
                Records.Add(key, rec);

                if (Persistent)
                {
                    if (!rec.Persistent)
                        rec.Save(true, false);

                    Database.Insert(new KeyTable { GroupName = GroupName, Key = key }, Table.KeyTableMap);
                }
            }
        }

        // Add a record to this recordset (does nothing if the record already exists)
        public void Add(Record rec)
        {
            Add(rec.Key, rec);
        }

        public void Add(Record[] recs)
        {
            foreach (Record rec in recs) Add(rec);
        }

        /// <summary>
        /// Joins existing table records and creates a new record for any key the table does not
        /// have.
        /// </summary>
        public void Add(string[] keys)
        {
            foreach (string key in keys)
            {
                Record rec = Table.GetRecord(key, Table.Fields, false);
                if (rec != null)
                    Add(rec);
                else
                    NewRecord(key);
            }
        }

        /// <summary>
        /// Brings in the other set's entries, placeholders included, skipping keys this set already
        /// has.
        /// </summary>
        public void Add(Recordset other_set)
        {
            foreach (KeyValuePair<string, Record> entry in other_set.Records)
                if (!Records.ContainsKey(entry.Key)) Add(entry.Key, entry.Value);
        }

        /// <summary>
        /// Also updates the stored group row when the set is persistent, so the new query survives
        /// a reload.
        /// </summary>
        public void ChangeQuery(string query)
        {
            Query = query;
            if (Persistent) Database.Update(new GroupTable(this), Table.GroupTableMap);
        }

        // Save all records that have changes, and optionally promote it to the default recordset on the server
        public void Save(bool promote)
        {
            Database.BeginTransaction();

            try
            {
                foreach (KeyValuePair<string, Record> kvp in Records.ToArray())
                    if (kvp.Value != null)
                        kvp.Value.Save(promote, !Persistent);
            }
            finally
            {
                Database.Commit();
            }
        }

        // Write all records out to the server
        // Currently does one record at a time but may one day optimise to a whole bunch in one go
        public int ServerWrite(TaskInstance task, string[] keys)
        {
            task.Suffix = "Write";

            // List of records we're adding for the first time... must be saved in the order the user created them otherwise auto and
            // serial stuff can go wrong.
            List<Record> newlist = new List<Record>();
            List<Record> modlist = new List<Record>();

            // A null key list means every member. The array is rewritten in place with
            // server-assigned keys, so the caller's array reflects them afterwards.
            if (keys == null) keys = Records.Keys.ToArray();

            foreach (string recn in keys)
            {
                // A key with no record throws before anything is sent to the server.
                Record rec = GetRecord(recn, Table.HeaderMap);
                if (rec != null)
                {
                    // Only records whose HasChanged is false are queued. NEW records go to the
                    // insert list and MODIFIED ones to the update list; any other status is
                    // skipped.
                    if (!rec.HasChanged)
                    {
                        if (rec.Status == Record.StatusEnum.NEW) newlist.Add(rec);
                        else if (rec.Status == Record.StatusEnum.MODIFIED) modlist.Add(rec);
                    }
                }
                else
                    throw new Exception("Failed to update record '" + recn + "', not found in recordset '" + GroupName + "'");
            }

            int newcount = newlist.Count;
            if (newcount > 0)
            {
                // Sort by key so we add the newer records after the earlier records, this may help the server if it's
                // doing something that depends on order of records (eg. date created).
                newlist.Sort(delegate (Record x, Record y) { return x.Modified - y.Modified; });

                try
                {
                    Database.BeginTransaction();

                    for (int i = 0; i < newcount; i++)
                    {
                        task.Counter("Insert", i + 1, newcount);

                        // The server may assign a different key, so keep the old one to update the key list
                        string oldkey = newlist[i].Key;
                        // ServerInsert returns the key the server holds for the record, which can
                        // differ from the local one.
                        string newkey = newlist[i].ServerInsert(task);

                        // If the new key is different, update the key array so copy/paste work correctly
                        if (!oldkey.Equals(newkey))
                            for (int k = 0; k < keys.Length; k++)
                                if (keys[k].Equals(oldkey))
                                    keys[k] = newkey;

                        // Activity is refreshed after each record so a long write keeps the
                        // session marked active.
                        Security.Manager.Instance.UpdateActivity(Table.Conn);
                    }
                }
                finally
                {
                    // Commits even if an insert throws, keeping the local changes made by the
                    // inserts that already finished.
                    Database.Commit();
                }
            }

            int modcount = modlist.Count;
            if (modcount > 0)
            {
                try
                {
                    Database.BeginTransaction();

                    for (int i = 0; i < modcount; i++)
                    {
                        task.Counter("Update", i + 1, modcount);
                        modlist[i].ServerUpdate(task);
                        Security.Manager.Instance.UpdateActivity(Table.Conn);
                    }
                }
                finally
                {
                    Database.Commit();
                }
            }

            // Counts the records queued for insert or update, all of which were sent if no
            // exception was thrown.
            return newcount + modcount;
        }

        // Keep this syncronous code separate from online search
        public int ServerGet(TaskInstance task)
        {
            // Returns the number of keys found to need downloading; the cached order is reset
            // because membership may change.
            int result = 0;
            _sorted_keys = null;

            string query = Query ?? "";

            // Substitute all {table,recordset,field[,default]} references with the field value
            // of the first record in that recordset, or with the default if there is none.
            int i = query.IndexOf('{');
            while (i != -1)
            {
                // Escaped chars are hard-coded to not be parsed, remove the escape char and continue looking
                if (i > 0 && query[i - 1] == '\\')
                {
                    // After the backslash is removed the brace sits at i-1, so searching again
                    // from i leaves that brace unexpanded.
                    query = query.Remove(i - 1, 1);
                    i = query.IndexOf('{', i);
                    continue;
                }

                // end quote
                int j = query.IndexOf('}', i);
                // An unmatched opening brace stops substitution and leaves the rest of the query
                // as it is.
                if (j == -1)
                    break;

                string recques = query.Substring(i + 1, j - i - 1);
                string[] vals = recques.Split(',');
                // A reference must have three or four comma-separated parts: table, recordset,
                // field and an optional default.
                if (vals.Length < 3 || vals.Length > 4)
                    throw new Exception("Invalid replacement string: {" + recques + "}");
                string deft = "";
                if (vals.Length == 4)
                    deft = vals[3];

                if (Table.Conn.HasTable(vals[0]))
                {
                    Table tbl = Table.Conn.GetTable(vals[0], null);

                    if (tbl.HasRecordset(vals[1]))
                    {
                        Recordset set = tbl.GetRecordset(vals[1]);

                        // Uses the first record in that set's sorted order.
                        if (set.Count > 0)
                            deft = set[0].Str(vals[2], false);
                    }
                }

                query = query.Substring(0, i) + deft + query.Substring(j + 1);

                // Skips past the inserted text so that braces inside a substituted value are not
                // expanded again; for example, a value "{a}" is left as literal text.
                if (!string.IsNullOrEmpty(deft))
                    i += deft.Length;

                i = query.IndexOf('{', i);
            }

            // Convert special values and user-entered query-by-example text into SQL
            task.Suffix = "Build query";
            query = Table.Conn.ConvertSpecial(null, query, true);

            // Used in recordset to restrict search
            if (QBEString.IsQBE(query))
                query = new QBEString(Table, query).GetSQL();

            task.Suffix = "Get recordlist";
            // ENTRYLIST request: form is the table name, option the final query, plus the
            // connection's record limit.
            XmlNode sendnode = new XmlNode("ENTRYLIST", null, false);
            sendnode["form"] = Table.TableName;
            sendnode["option"] = query;
            sendnode.Set("recordlimit", Table.Conn.RecordLimit);
            Security.Manager.Instance.UpdateActivity(Table.Conn);
            XmlNode receivenode = Table.Conn.InternalCommand(sendnode);
            task.CheckForCancel();
            Security.Manager.Instance.UpdateActivity(Table.Conn);

            // Split the response by message
            XmlNode Data = receivenode.Child("DATA", 0);
            // A reply without a DATA child aborts before any membership change.
            if (Data == null) throw new InvalidOperationException("Entrylist has no data");

            // Get structure and info checksums
            int structure_checksum = Data.Int("structure_checksum");
            int info_checksum = Data.Int("info_checksum");
            int fragment_checksum = Data.Int("fragment_checksum");
            // Checked only once the local field map has a nonzero structure checksum. A structure
            // mismatch aborts; an info or fragment mismatch reloads the field map and carries on.
            if (Table.Fields.StructureChecksum != 0)
            {
                if (structure_checksum != Table.Fields.StructureChecksum)
                    throw new Exception(Res.ErrTableStructureHasChanged.Fmt(Table.TableName), new Exception(Res.ErrTableStructureHasChanged2));

                if (info_checksum != Table.Fields.InfoChecksum || fragment_checksum != Table.Fields.FragmentChecksum)
                {
                    Console.WriteLine("Table '" + Table.TableName + "' info has changed, reload fieldmap");
                    Table.UpdateFieldmap();
                }
            }

            // Warn if the server matched more records than the record limit allowed it to send
            int recordlimit = Data.Int("recordlimit");
            int matchcount = Data.Int("matchcount");
            int sentcount = Data.Int("sentcount");
            // Warns only when the server matched more records than it sent and more than the limit
            // allows.
            if (matchcount > sentcount && matchcount > recordlimit)
                task.ShowMessage(string.Format("Table {0}\nExceeded record limit of: {1}.\nNumber of matched records: {2}.\n\nPlease notify your administrator of this issue.", Table.TableName, recordlimit, matchcount));

            // path_one starts as every current key, and each key the server lists is removed from
            // it, so what remains are keys the server no longer matches. path_two gathers keys
            // that must be downloaded.
            HashSet<string> path_one = new HashSet<string>(Records.Keys);
            List<string> path_two = new List<string>();

            foreach (XmlNode item in Data)
            {
                task.CheckForCancel();
                Security.Manager.Instance.UpdateActivity(Table.Conn);

                string key = item["id"];
                int modified = item.Int("modified");

                // Make sure the record is part of this recordset
                path_one.Remove(key);

                // Does the record exist fully downloaded in this recordset?
                Record rec = GetRecord(key, Table.HeaderMap);

                // Does the record exist (partially downloaded) in another recordset somewhere?
                if (rec == null)
                {
                    // A record the table already holds for another set is joined to this one; for
                    // a persistent set, its key row is written inside a transaction opened on
                    // first need.
                    rec = Table.GetRecord(key, Table.HeaderMap, false);

                    if (rec == null)
                    {
                        path_two.Add(key);
                    }
                    else
                    {
                        if (Persistent && !Database.IsInTransaction) Database.BeginTransaction();
                        Add(rec);
                    }
                }

                // Does the record exist partially in any recordset?
                if (rec != null)
                {
                    // A temporary record in this set is replaced by the table's copy when one
                    // exists, so later checks compare the stored stamp.
                    if (!rec.Persistent)
                    {
                        Record original_rec = Table.GetRecord(key, Table.HeaderMap, false);
                        if (original_rec != null)
                        {
                            rec = original_rec;
                            Records[key] = rec;
                        }
                    }

                    // If the record is new or modified, never replace or remove it
                    if (rec.Status == Record.StatusEnum.NEW || rec.Status == Record.StatusEnum.NEW_ERROR || rec.Status == Record.StatusEnum.MODIFIED || rec.Status == Record.StatusEnum.MODIFIED_ERROR)
                    {
                        // Records with local unsynced edits or errors are kept and never
                        // downloaded over.
                        path_one.Remove(key);
                    }
                    // If the record has changed, then it needs downloaded
                    else if (modified != rec.Modified || modified == 0)
                    {
                        // Downloads when the server stamp differs or is 0. For example, local 1700
                        // against server 1750 is fetched, while equal stamps are left alone.
                        path_two.Add(key);
                    }

                    // If the record has not changed, do not change it
                }
            }

            // Commits the transaction opened lazily while joining records from other sets.
            if (Database.IsInTransaction) Database.Commit();

            task.CheckForCancel();
            Security.Manager.Instance.UpdateActivity(Table.Conn);

            // Counts keys queued for download, before ServerGetKeys filters out unsynced ones.
            result = path_two.Count;
            if (path_two.Count > 0) ServerGetKeys(task, path_two, query);

            task.CheckForCancel();
            Security.Manager.Instance.UpdateActivity(Table.Conn);

            // Only records with SUCCESS or WARNING status are dropped; any unsynced record stays a
            // member even though the server no longer matches it.
            if (path_one.Count > 0)
            {
                try
                {
                    // If a record was in our set, and it's not any longer, 
                    // and it isn't needed by another recordset, it should be deleted.
                    int aCtr = 0;
                    Database.BeginTransaction();
                    foreach (string badkey in path_one)
                    {
                        Record rec = GetRecord(badkey, Table.HeaderMap);

                        if (rec != null && (rec.Status == Record.StatusEnum.SUCCESS || rec.Status == Record.StatusEnum.WARNING))
                        {
                            Records.Remove(badkey);

                            // For a persistent set the key row is deleted too, and the record
                            // itself is deleted only when no other recordset holds the key.
                            if (Persistent)
                            {
                                // Delete the key from the database
                                Database.Execute("Delete from " + Table.KeyTableMap.TableName + " where GroupName = ? and Key = ?", GroupName, badkey);
                            }

                            // If there are no other recordsets that have this key, delete the record altogether
                            if (Table.FindRecordsets(badkey, true).Length == 0)
                                Table.DeleteRecord(badkey);

                            task.Increment("Delete", ref aCtr, path_one.Count, 100);
                        }
                    }
                }
                finally
                {
                    Database.Commit();
                }
            }

            // Forces a collection after a possibly large download.
            GC.Collect();
            Security.Manager.Instance.UpdateActivity(Table.Conn);

            return result;
        }

        // Specific requests for entries of the current table by key
        public int ServerGetKeys(TaskInstance task, List<string> needed_keys, string query)
        {
            // Skips records holding unsynced edits and fetches the rest in batches of
            // MaxRowsPerBlock. For example, 250 keys with a block of 100 go out as 100, 100 and
            // then 50.
            int result = 0;

            // For a persistent set, all batches share one transaction, committed in finally even
            // on failure.
            if (Persistent) Database.BeginTransaction();

            try
            {
                int batch_size = Table.Conn.MaxRowsPerBlock;
                List<string> keys = new List<string>();

                foreach (string key in needed_keys)
                {
                    Record old_record = GetRecord(key, Table.HeaderMap);
                    if (old_record == null || (old_record.Status != Record.StatusEnum.NEW && old_record.Status != Record.StatusEnum.NEW_ERROR && old_record.Status != Record.StatusEnum.MODIFIED && old_record.Status != Record.StatusEnum.MODIFIED_ERROR))
                    {
                        keys.Add(key);
                        result++;

                        // Don't get too many keys at once, or the process will time out
                        if (keys.Count >= batch_size)
                        {
                            task.Counter("Get", result, needed_keys.Count);
                            Security.Manager.Instance.UpdateActivity(Table.Conn);
                            GetBatch(keys, task, query);
                            keys.Clear();
                        }
                    }
                }

                // The last partial batch is skipped if the task was cancelled.
                if (!task.Cancelled && keys.Count > 0)
                {
                    task.Counter("Get", result, needed_keys.Count);
                    Security.Manager.Instance.UpdateActivity(Table.Conn);
                    GetBatch(keys, task, query);
                }
            }
            finally
            {
                if (Persistent)
                {
                    Database.Commit();
                }
            }

            return result;
        }

        // Get a batch of keys in one go. Cannot have no keys
        private BatchResult GetBatch(List<string> keys, TaskInstance task, string query)
        {
            // May be impossible to get any, but this shouldn't happen because we checked the modify time
            // first and only called getbatch if at least one key was old.
            XmlNode sendnode = new XmlNode("GETENTRY", null, false);
            // GETENTRY request: form, option query and maxsize, plus one ENTRY child with an id
            // for each key.
            sendnode["form"] = Table.TableName;
            sendnode["option"] = query;
            sendnode.Set("maxsize", MaxFileSize);

            foreach (string key in keys) sendnode.AddChild("ENTRY")["id"] = key;
            XmlNode receivenode = Table.Conn.InternalCommand(sendnode);

            // If abandoned, stop now
            if (receivenode == null) return BatchResult.Same;

            // Overwrite each datatable entry in list
            XmlNode Data = receivenode.Child("DATA", 0);
            // A null reply means the request was abandoned and returns early; a reply without DATA
            // throws.
            if (Data == null) throw new InvalidOperationException("Getentry has no data");
            // A cancel arriving after the reply discards the downloaded data.
            if (task.Cancelled) return BatchResult.Same;

            foreach (XmlNode entry in Data)
            {
                ProcessEntry(entry);
            }
            // Let the garbage collector optimise things as much as possible
            Data = null;
            receivenode = null;

            return BatchResult.Same;
        }

        // Record the retrieved entry to the database cache
        public void ProcessEntry(XmlNode entry)
        {
            // Builds a data row marked SUCCESS with no error message, stamped with the server's
            // modified value.
            string key = entry.Str("id");
            DataTable dat = new DataTable();
            dat.Key = key;
            dat.Modified = entry.Int("modified");
            dat.Status = (int)Record.StatusEnum.SUCCESS;
            dat.ErrorMsg = null;

            foreach (XmlNode itm in entry)
            {
                if (itm.Name.Equals("FIELD"))
                {
                    // FIELD children are matched by numeric field id, and ids unknown to the field
                    // map are ignored.
                    int fid = itm.Int("id");
                    Object val = itm.Text;

                    Field fld = Table.Fields[fid];
                    if (fld != null)
                    {
                        val = fld.Convert(val);

                        // Diary text goes to its own column. An attachment's hex content is
                        // converted to bytes in a separate column, while the field's main column
                        // keeps the filename.
                        if (fld.IsDiary)
                        {
                            XmlNode diary = itm.Child("DIARY");
                            if (diary != null)
                                dat.Values[fld.InternalDiaryName] = diary.Text;
                        }
                        else if (fld.IsAttachment)
                        {
                            if (val is string valstr && !string.IsNullOrEmpty(valstr))
                                dat.Values[fld.InternalAttachmentName] = XmlNode.HexToBytes(valstr);

                            val = itm.Str("filename");
                        }

                        dat.Values[fld.InternalName] = val;
                    }
                }
            }
            // A new key in a persistent set inserts the data row, builds a record from the preload
            // map, adds it here (writing a key row) and adds it to the table cache. A
            // non-persistent set keeps the record in memory only. An existing member is
            // overwritten in place.
            if (!Records.ContainsKey(key))
            {
                if (Persistent)
                {
                    // Create a new entry in the Rows zero_info table and new field table
                    Database.Insert(dat, Table.Fields.DataTableMap);

                    // Create an empty record from the zero info (but don't insert it back in the database)
                    Record r = new Record(Table, Table.PreloadMap, dat, false);

                    // Add the record to this group and cache
                    Add(key, r);
                    Table.AddRecord(key, r);
                }
                else
                {
                    Record r = new Record(Table, key, false, Table.Fields, dat.Modified, dat.Values, Record.StatusEnum.SUCCESS, null);
                    // Added straight to Records without resetting the cache; SortedKeys' count
                    // check rebuilds the order.
                    Records.Add(key, r);
                }
            }
            else
            {
                Records[key].Overwrite(dat);
            }
        }

        // Use this if the key was changed on the server
        public void ChangeKey(string oldkey, string newkey)
        {
            // Does nothing when oldkey is absent or newkey already exists; otherwise the cached
            // order is patched in place so that positions stay the same.
            if (Records.ContainsKey(oldkey) && !Records.ContainsKey(newkey))
            {
                Record rec = Records[oldkey];
                Records.Remove(oldkey);
                Records.Add(newkey, rec);
                if (_sorted_keys != null)
                {
                    int pos = _sorted_keys.IndexOf(oldkey);
                    if (pos >= 0) _sorted_keys[pos] = newkey;
                }
            }
        }

        // Load fields from the database into the row object
        public void Load(FieldMap fields)
        {
            // Nothing is loaded for a null map or one that DefaultFields already contains;
            // otherwise every member is fetched or loaded with those fields.
            if (fields != null && !DefaultFields.Contains(fields))
                foreach (string key in Records.Keys.ToArray())
                    GetRecord(key, fields);
        }

        /// <summary>
        /// Keyword fields, fewer than 100 records, or any temporary record force an in-memory sort.
        /// </summary>
        public void Sort(SortClause sort, bool use_db = true, bool no_modified = false)
        {
            if (sort == null) return;

            // The database can't sort keywords
            foreach (SortField field in sort)
                if (field.Field.Datatype == Field.DatatypeEnum.DATATYPE_KEYWORD)
                    use_db = false;

            // Don't use the database for under 100 records or when records aren't saved yet
            if (Count < 100)
                use_db = false;

            if (HasTemporary)
                use_db = false;

            // Remembered so that SortedKeys can reapply the same sort after membership changes.
            _sort_criteria = sort;
            _sort_use_db = use_db;

            List<string> newkeys = null;

            if (use_db)
            {
                // Add all sort fields
                StringBuilder sql = new StringBuilder();
                foreach (SortField field in sort)
                {
                    if (sql.Length > 0) sql.Append(", ");
                    sql.Append(field.Field.InternalName);
                    if (field.Descending) sql.Append(" desc");
                }

                // New method is a 'left right' intersection with the records not yet appearing in the results set
                List<string> new_sorted = new List<string>(Table.FindKeys(null, sql.ToString()).Intersection(Records.Keys));

                // If some keys didn't appear in the intersection, they need inserted
                if (new_sorted.Count < Records.Keys.Count)
                {
                    // Keys the database did not return are sorted in memory and placed ahead of
                    // the database-ordered keys.
                    List<string> asc = new_sorted.Right(Records.Keys);

                    // Sort the keys that the database didn't return
                    SortKeys(sort, ref asc);

                    // Put the 'unseen keys' at the very top
                    asc.AddRange(new_sorted);
                    new_sorted = asc;
                }

                newkeys = new_sorted;
            }
            else
            {
                // Sort all keys in memory because the records are there anyway (or the DB method doesn't work for these keys, eg. keywords)
                List<string> new_sorted = new List<string>(Records.Keys);
                SortKeys(sort, ref new_sorted);

                newkeys = new_sorted;
            }

            // Move modified records to the top of the list
            if (!no_modified)
            {
                // Moves records whose status is not SUCCESS to the front while keeping the
                // relative order of both parts. For example, [A, B*, C, D*] becomes [B*, D*, A,
                // C].
                int ix = 0;
                int count = newkeys.Count;
                for (int i = 0; i < count; i++)
                {
                    string key = newkeys[i];
                    if (GetRecord(key, Table.HeaderMap).Status != Record.StatusEnum.SUCCESS)
                    {
                        if (i > ix)
                        {
                            newkeys.RemoveAt(i);
                            newkeys.Insert(ix, key);
                        }
                        ix++;
                    }
                }
            }

            _sorted_keys = newkeys;
        }

        // Use if item ordering in a recordset hasn't changed, but a sorted value was changed in the underlying row data
        public void ClearSort()
        {
            _sorted_keys = null;
            _sort_criteria = null;
            _sort_use_db = false;
        }

        private void SortKeys(SortClause sort, ref List<string> keys)
        {
            // Lists of zero or one key are already in order.
            if (keys.Count <= 1) return;
            // Loads the sort fields into the records before any comparison.
            Load(sort.GetFieldMap());
            keys.Sort(delegate (string x, string y)
            {
                Record rec1 = Records[x], rec2 = Records[y];
                return Compare(sort, rec1, rec2);
            });
        }

        // Group the recordset according to the groups SortClause, and then sort each grouped
        // recordset using the supplied sort.  The date_format allows the group titles to
        // display the date value with a friendly date format.
        public Recordset[] Group(SortClause groups, SortClause sort, bool use_db = true, string date_format = GROUP_DEFAULT_DATE_FORMAT, bool no_modified = false)
        {
            // Sorting on the group fields first makes records with equal group values adjacent,
            // which the single pass below relies on.
            List<string> newkeys;

            // Grouping is equivalent to a sort, first on the grouping fields, and then the rest of the sort
            // criteria if any is specified.
            SortClause combined;
            if (sort != null)
                combined = new SortClause(groups.Elements.Concat(sort.Elements).ToArray());
            else
                combined = groups;

            // The database can't sort keywords
            foreach (SortField field in combined)
                if (field.Field.Datatype == Field.DatatypeEnum.DATATYPE_KEYWORD)
                    use_db = false;

            // Don't use the database for under 100 records
            if (Count < 100)
                use_db = false;

            // Here the keys the database missed are appended and the whole list is then re-sorted
            // in memory.
            if (use_db)
            {
                // Add all sort fields
                StringBuilder sql = new StringBuilder();
                foreach (SortField field in combined)
                {
                    if (sql.Length > 0) sql.Append(", ");
                    sql.Append(field.Field.InternalName);
                    if (field.Descending) sql.Append(" desc");
                }

                // New method is a 'left right' intersection with the records not yet appearing in the results set
                List<string> new_sorted = new List<string>(Table.FindKeys(null, sql.ToString()).Intersection(Records.Keys));

                // If some keys didn't appear in the intersection, they need inserted
                if (new_sorted.Count < Records.Keys.Count)
                {
                    List<string> asc = new_sorted.Right(Records.Keys);

                    asc.AddRange(new_sorted);

                    // Sort the combined list in memory
                    SortKeys(combined, ref asc);

                    newkeys = asc;
                }
                else
                {
                    newkeys = new_sorted;
                }
            }
            else
            {
                // Sort all keys in memory because the records are there anyway (or the DB method doesn't work for these keys, eg. keywords)
                List<string> new_sorted = new List<string>(Records.Keys);
                SortKeys(combined, ref new_sorted);
                newkeys = new_sorted;
            }

            List<Recordset> result = new List<Recordset>();
            Recordset group = null;

            // Previous group values start as empty strings, and the null group check forces a
            // group for the first record.
            int groupcount = groups.Count;
            string[] oldvals = new string[groupcount];
            for (int i = 0; i < groupcount; i++) oldvals[i] = "";
            var grpFieldmap = groups.GetFieldMap();
            int ix = 0;
            int count = newkeys.Count;
            for (int k = 0; k < count; k++)
            {
                string key = newkeys[k];

                // No point using GetRecord here as we're definitely going to use all fields
                Record rec = GetRecord(key, grpFieldmap);

                // If not successfully synced, it doesn't belong with the sorted records
                // Add to a temporary 'Modified' group at the top of the results list
                if (!no_modified && rec.Status != Record.StatusEnum.SUCCESS)
                {
                    // If this is the first entrylist in the results list, create the Modified group
                    if (result.Count == 0 || !result[0].GroupName.Equals(TopGroupName))
                    {
                        // The Modified group is created at most once, at index 0, with its own
                        // order list and the parent's sort state.
                        result.Insert(0, Table.GetRecordset(TopGroupName, null, persistent: false));
                        result[0]._sorted_keys = new List<string>();
                        result[0]._sort_criteria = _sort_criteria;
                        result[0]._sort_use_db = _sort_use_db;
                    }

                    // Add the key if needed
                    if (!result[0].Records.ContainsKey(rec.Key))
                    {
                        result[0].Records.Add(rec.Key, rec);
                        result[0]._sorted_keys.Add(rec.Key);

                        // Move modified records to the top of the list
                        if (k > ix)
                        {
                            // Same stable move to the front as in Sort, so the parent order lists
                            // unsynced records first.
                            newkeys.RemoveAt(k);
                            newkeys.Insert(ix, key);
                        }

                        ix++;
                    }
                }
                else
                {
                    // Test fields are the same by against them as a string
                    bool same = true;
                    // Group values are compared as formatted strings using
                    // Global.Constants.CompareType, and any difference from the previous record
                    // starts a new group.
                    for (int i = 0; i < groupcount && same; i++)
                    {
                        if (!(rec.StrFormatted(groups.Elements[i].Field, date_format, false) ?? "").Equals(oldvals[i], Global.Constants.CompareType)) same = false;
                    }

                    if (group == null || !same)
                    {
                        // The title joins the values with ", ", so Region "North" and Status
                        // "Open" give "North, Open"; when every value is empty, the title is
                        // "(Empty)".
                        string name = "";
                        for (int i = 0; i < groupcount; i++)
                        {
                            // This uses a supplied date format, null to use the default for the locale
                            string val = rec.StrFormatted(groups.Elements[i].Field, date_format, false) ?? "";
                            oldvals[i] = val;
                            if (name.Length > 0) name += ", ";
                            name += val;
                        }

                        if (name.Length == 0) name = "(Empty)";

                        // Each group is a non-persistent recordset obtained from the table by
                        // title, with the parent's sort state copied so that it can re-sort the
                        // same way.
                        group = Table.GetRecordset(name, null, persistent: false);
                        group._sorted_keys = new List<string>();
                        group._sort_criteria = _sort_criteria;
                        group._sort_use_db = _sort_use_db;

                        result.Add(group);
                    }

                    if (!group.Records.ContainsKey(rec.Key))
                    {
                        group.Records.Add(rec.Key, rec);
                        group._sorted_keys.Add(rec.Key);
                    }
                }
            }

            // The parent's order becomes the combined sort with unsynced records moved to the
            // front.
            _sorted_keys = newkeys;
            return result.ToArray();
        }

        // Compare 2 records depending on sort criteria only we're not actually sorting
        // here, just comparing a particular pair of records.
        private int Compare(SortClause sort, Record rec1, Record rec2)
        {
            // Compares field by field, and the first nonzero result decides. A null value sorts
            // before a non-null one, and descending fields negate the result.
            foreach (SortField sortfield in sort)
            {
                string str1 = rec1.Str(sortfield.Field, false);
                string str2 = rec2.Str(sortfield.Field, false);

                int cmp = 0;

                if (str1 == null && str2 == null) cmp = 0;
                else if (str1 == null && str2 != null) cmp = -1;
                else if (str1 != null && str2 == null) cmp = 1;
                else cmp = sortfield.Field.Compare(str1, str2);

                if (cmp != 0)
                {
                    if (sortfield.Descending) cmp = -cmp;
                    return cmp;
                }
            }

            return 0;
        }

        /// <summary>
        /// The result is the table's recordset named "Search_" plus GroupName, returned unchanged
        /// when search is null. The database path intersects matching keys with this set and shares
        /// its Record objects; the memory path loads the tested fields and tests each record.
        /// </summary>
        public Recordset Search(TestClause search, Record rec = null, bool use_db = true, string recordsetname = null)
        {
            if (recordsetname == null) recordsetname = "Search_" + GroupName;

            Recordset result = Table.GetRecordset(recordsetname, null, false, true);
            if (search == null) return result;

            if (use_db)
            {
                var parameters = new List<object>();
                string sql = search.BuildWhereClause(rec, ref parameters);

                // Database approach, test for any keys in the current recordset matching the sql search
                List<string> keys = new List<string>(Table.FindKeys(sql, null, parameters.ToArray()).Intersection(Records.Keys));

                foreach (string key in keys)
                    result.Add(key, Records[key]);
            }
            else
            {
                Load(search.GetFieldMap());

                foreach (KeyValuePair<string, Record> kvp in Records.ToArray())
                    if (kvp.Value.Test(search, rec))
                        result.Add(kvp.Value);
            }

            return result;
        }

        // This function allows the user to do a custom database type query (note that this is NOT
        // searchable in any way.
        public Recordset Search(string query, Record rec = null, string recordsetname = null)
        {
            if (recordsetname == null) recordsetname = "Search_" + GroupName;
            Recordset r = Table.GetRecordset(recordsetname, null, false, true);

            try
            {
                // Substitute the internal field name for each field name surrounded by []
                int i = query.IndexOf('[');
                while (i != -1 && i < query.Length)
                {
                    int endind = query.IndexOf(']', i);
                    if (endind == -1)
                        break;

                    // Each bracketed field name is replaced by its internal column name, so "[Due
                    // Date] < ?" becomes the internal name followed by "< ?".
                    string sub = query.Substring(i + 1, endind - i - 1);
                    sub = Table.Fields.Find(sub).InternalName;
                    query = query.Substring(0, i) + sub + query.Substring(endind + 1);
                    // Searching resumes after the substituted name so it is not scanned again.
                    i = i + sub.Length + 1;
                    if (i < query.Length)
                        i = query.IndexOf('[', i);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error building custom query", new Exception(query, e));
            }

            try
            {
                // Only keys that also belong to this set are kept.
                List<string> keys = new List<string>(Table.FindKeys(query, null).Intersection(Records.Keys));
                foreach (string key in keys)
                    r.Add(key, Records[key]);

                // The user may have typed an order by statement so that the result set is sorted in a specific order
                // so we need to say that the row keys are sorted
                if (query.IndexOf(" order by ", StringComparison.CurrentCultureIgnoreCase) != -1)
                    r._sorted_keys = new List<string>(r.Records.Keys);
            }
            catch (Exception e)
            {
                throw new Exception("Error executing custom query", new Exception(query, e));
            }

            return r;
        }

        // Find any records that are either new, or have been changed locally and not synced
        public Recordset GetActive()
        {
            // This will search retrieve a cached name or just give back a new clean recordset if necessary
            Recordset matches = Table.GetRecordset("Active_" + GroupName, null, false, true);

            Load(null);

            foreach (string key in Records.Keys.ToArray())
            {
                Record rec = GetRecord(key, Table.HeaderMap);
                if (rec != null && rec.IsActive)
                    matches.Add(rec);
            }

            return matches;
        }

        public void InternalChangeName(string newname)
        {
            // Renames in memory only; the table's registry entry and any stored rows keep the old
            // name.
            GroupName = newname;
        }

        // Copy a record to a new key
        public Record CopyRecord(Record source, string newkey, FieldMap copy_fields)
        {
            // NewRecord may add a numeric suffix to newkey when it is taken, so the returned
            // record's Key can differ from newkey.
            Record result = NewRecord(newkey);
            result.Copy(source, copy_fields);
            result.FlushChanges();

            return result;
        }

        // Copy a record but allow the user to specify the fields to clone into the new 
        // target. We can skip fields that are linked to other tables and only copy the lookup.
        public Record CopyRecord(Record source, string newkey, string[] fieldlist)
        {
            return CopyRecord(source, newkey, Table.Fields.Filter(fieldlist));
        }

        // Copy a record to the same table, allow the caller to select the fields to copy.
        public Record CopyRecord(Record source, string[] fieldlist)
        {
            // Uses "New" as the base key, which gets a numeric suffix when a record named "New"
            // already exists.
            return CopyRecord(source, "New", Table.Fields.Filter(fieldlist));
        }

        // Copy a record including all fields to a new key
        public Record CopyRecord(Record source, string newkey)
        {
            return CopyRecord(source, newkey, Table.Fields);
        }

        // Create a new record in this recordset as a copy of an existing record
        public Record CopyRecord(Record source)
        {
            return CopyRecord(source, "New", Table.Fields);
        }
    }
}
