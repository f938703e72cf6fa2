/*
 * Keeps a local SQLite cache of one server form, which is stored as a set of auxiliary tables
 * named after the form plus data and orig tables that hold record values. The Table constructor
 * creates the auxiliary tables and loads the field definitions from them; if none are stored, it
 * fetches them from the server and saves them. It then builds the preload field map and hands
 * BackgroundLoad to the connection's task manager. BackgroundLoad rebuilds the in-memory
 * recordsets, keys and records and removes rows that no longer belong anywhere. The record and
 * recordset methods then change the Records dictionary, the Recordsets map and the matching SQLite
 * rows together. FieldMap indexes a table's fields by id, display name and internal name, and
 * derives the column layout of the data and orig tables.
 */
using System ;
using System.Linq;
using System.Text;
using System.Collections.Generic ;
using XmlLib ;
using Common ;
using Security ;
using SQLite ;
using Lanlavo.Locale ;

namespace Cache {
  //############################################################################

  public class Table : IDisposable {
    public Conn     Conn           { get ; private set ; }
    public string   TableName      { get ; private set ; }
    public string   InternalTableName { get ; private set ; }
    /// <summary>
    /// Every SQLite call in Table goes through this property. Dispose sets Conn to null, so nothing
    /// that reaches the database may run after Dispose.
    /// </summary>
    public SQLiteConnection Database {
      get          { return (Conn.Database) ; }
    }
    /// <summary>
    /// Each mapping points at an auxiliary table whose name is InternalTableName plus a fixed
    /// suffix. The constructor creates every one of them before anything selects from them.
    /// </summary>
    public TableMapping InfoTableMap     { get ; private set ; }
    public TableMapping FieldTableMap    { get ; private set ; }
    public TableMapping OptionTableMap   { get ; private set ; }
    public TableMapping FragmentTableMap { get ; private set ; }
    public TableMapping KeyTableMap      { get ; private set ; }
    public TableMapping GroupTableMap    { get ; private set ; }
    /// <summary>
    /// Fields holds every known field. HeaderMap starts as an empty map. PreloadMap picks the
    /// columns that BackgroundLoad reads for each cached record.
    /// </summary>
    public FieldMap Fields    { get ; private set ; }
    public FieldMap HeaderMap { get ; private set ; }
    public FieldMap PreloadMap { get ; private set ; }
    /// <summary>
    /// Copies the recordsets into a new array, so a caller can loop over the result while
    /// recordsets are added or removed.
    /// </summary>
    public Recordset[] KnownRecordsets {
      get {
        List<Recordset> result = new List<Recordset> () ;
        foreach (Recordset rs in Recordsets.Values) {
            result.Add (rs) ;
        }
        return (result.ToArray()) ;
      }
    }

    /// <summary>
    /// Maps a record key to its Record, and the value may be a null placeholder added by
    /// AddRecord(key). Only BackgroundLoad assigns this dictionary, so every record method depends
    /// on that load having run.
    /// </summary>
    private Dictionary<string, Record> Records = null ;
    /// <summary>
    /// Created on demand by GetOrphanRecordset as a non-persistent recordset. It collects NEW or
    /// ADDED records that belong to no saved group.
    /// </summary>
    public Recordset OrphanRecordset = null ;

    /// <summary>
    /// Keyed by group name. Callers here compare the indexer result with null to detect an unknown
    /// name.
    /// </summary>
    private Map<string, Recordset> Recordsets = new Map<string, Recordset> () ;
    public  Map<string, Recordset> RecordsetNames = new Map<string, Recordset> () ;
    public const string OrphanRecordsetName = "(Orphan records)" ;


    public override string ToString () {
        return (string.Format ("Table: {0}", this.TableName)) ;
    }

    /// <summary>
    /// preload_list chooses the columns kept in memory. A null or empty list uses the empty
    /// HeaderMap. "*" uses the whole field map, file fields included, unlike Filter("*"). Any other
    /// value is split on commas, and names that match no field are dropped.
    /// </summary>
    public Table (Conn conn, string tablename, string preload_list) {
        this.Conn = conn ;
        this.TableName = tablename ;

        // Set up the field map
        Fields = new FieldMap (this) ;

        // Build an internal table name from the external name.
        StringBuilder sb = new StringBuilder () ;
        // Example: "Sales Leads-2" becomes "Sales_Leads_2", because each character that is not a
        // letter or digit becomes one underscore. The result is the prefix of every SQLite table
        // name for this form.
        foreach (char ch in TableName) {
            if (char.IsLetterOrDigit (ch)) {
                sb.Append (ch) ;
            } else {
                sb.Append ('_') ;
            }
        }
        this.InternalTableName = sb.ToString () ;

        // Create the information tables
        InfoTableMap = Database.GetMapping (typeof (InfoTable), InternalTableName + "_Info") ;
        Database.CreateTable (InfoTableMap) ;

        FieldTableMap = Database.GetMapping (typeof (FieldTable), InternalTableName + "_Field") ;
        Database.CreateTable (FieldTableMap) ;

        OptionTableMap = Database.GetMapping (typeof (OptionTable), InternalTableName + "_Option") ;
        Database.CreateTable (OptionTableMap) ;

        FragmentTableMap = Database.GetMapping (typeof (FragmentTable), InternalTableName + "_Fragment") ;
        Database.CreateTable (FragmentTableMap) ;

        KeyTableMap = Database.GetMapping (typeof (KeyTable), InternalTableName + "_Key") ;
        Database.CreateTable (KeyTableMap) ;

        GroupTableMap = Database.GetMapping (typeof (GroupTable), InternalTableName + "_Group") ;
        Database.CreateTable (GroupTableMap) ;

        // Load the local fieldmap for this table
        // If the fieldmap doesn't exist, get it from the server
        LoadFieldmap () ;
        // An empty map means nothing was stored locally. The server copy is saved at once, so the
        // next construction can load it from the local tables.
        if (Fields.IsEmpty) {
            GetFieldmapFromServer () ;
            SaveFieldmap () ;
        }

        // Create the needed header and preload maps.
        HeaderMap  = Fields.Filter () ;
        if (string.IsNullOrEmpty (preload_list)) {
            PreloadMap = HeaderMap ;
        } else
        if (preload_list.Equals ("*")) {
            PreloadMap = Fields ;
        } else {
            PreloadMap = Fields.Filter (preload_list) ;
        }

        // Launch a task to do the table initialization
        Conn.TaskManager.Run<object> (BackgroundLoad) ;
    }

    /// <summary>
    /// Only drops references to the in-memory collections and mappings. The SQLite tables are left
    /// alone.
    /// </summary>
    ~Table () {
        if (Records != null) {
            Records.Clear () ;
        }
        Records = null ;

        if (Recordsets != null) {
            Recordsets.Clear () ;
        }
        Recordsets = null ;

        if (RecordsetNames != null) {
            RecordsetNames.Clear () ;
        }
        RecordsetNames = null ;

        OrphanRecordset = null ;

        FieldTableMap    = null ;
        OptionTableMap   = null ;
        KeyTableMap      = null ;
        GroupTableMap    = null ;
        Fields           = null ;
        HeaderMap        = null ;
        PreloadMap       = null ;
        Conn             = null ;
    }

    /// <summary>
    /// Works in three announced steps: groups, keys, records. Each loop checks for cancellation, so
    /// a cancel can stop the load part way, leaving whatever has been loaded or deleted up to that
    /// point.
    /// </summary>
    private object BackgroundLoad (TaskInstance task) {
        Security.Manager.Instance.UpdateActivity (Conn) ;
        task.Init (Res.MsgLoad + this.TableName, 3) ;
        int progress ;

        // Get the recordset definitions
        task.Step (Res.MsgLoadGroups) ;
        // Each saved GroupTable row becomes a persistent Recordset registered under its GroupName.
        foreach (GroupTable rs in Database.Select<GroupTable> (GroupTableMap, "select * from " + GroupTableMap.TableName)) {
            Recordsets.Add (rs.GroupName, new Recordset (this, rs)) ;
            task.CheckForCancel () ;
            Security.Manager.Instance.UpdateActivity (Conn) ;
        }

        // Read the recordset key table
        task.Step (Res.MsgLoadKeys) ;
        List<KeyTable> orphan_keys = new List<KeyTable> () ;
        Recordset last_rs = null ;
        int key_count = 0 ;
        progress = 0 ;
        foreach (KeyTable key in Database.Select<KeyTable> (KeyTableMap, "select * from " + KeyTableMap.TableName)) {
            ++key_count ;
            // last_rs saves a lookup when consecutive keys share a group. Example:
            // (A,k1),(A,k2),(X,k3), where X has no group row. k1 and k2 go into A with one lookup,
            // and k3 is queued in orphan_keys.
            if (last_rs == null || !last_rs.GroupName.Equals (key.GroupName)) {
                last_rs = Recordsets[key.GroupName] ;
            }
            if (last_rs != null) {
                last_rs.AddKey (key.Key) ;
            } else {
                orphan_keys.Add (key) ;
            }
            task.Increment (ref progress) ;
            task.CheckForCancel () ;
            Security.Manager.Instance.UpdateActivity (Conn) ;
        }

        // Delete orph key records.
        if (orphan_keys.Count > 0) {
            task.Subtitle = Res.MsgCleanupKeys ;
            progress = 0 ;
            try {
                Database.BeginTransaction () ;
                foreach (KeyTable key in orphan_keys) {
                    Database.Execute ("delete from " + KeyTableMap.TableName + " where GroupName = ? and Key = ?", key.GroupName, key.Key) ;
                    task.Increment (ref progress) ;
                    task.CheckForCancel () ;
                    Security.Manager.Instance.UpdateActivity (Conn) ;
                }
            } finally {
                Database.Commit () ;
            }
        }

        // Create the Data and Orig tables, if they don't exist
        Database.CreateTable (Fields.DataTableMap) ;
        Database.CreateTable (Fields.OrigTableMap) ;

        // Get the list of saved records, if any
        task.Step (Res.MsgLoadRecords) ;
        List<string> orphan_records = new List<string> () ;
        // key_count is only an initial capacity. The dictionary is filled from the data table, not
        // from the key rows.
        Records = new Dictionary<string, Record> (key_count) ;
        progress = 0 ;
        // Only the PreloadMap columns are read. A record whose key is listed in several recordsets
        // is attached to each of them.
        foreach (DataTable data in Database.Select<DataTable> (PreloadMap.DataTableMap, "Select " + PreloadMap.FieldList + " from " + PreloadMap.DataTable)) {
            Record rec = new Record (this, PreloadMap, data, true) ;
            Records.Add (data.Key, rec) ;
            bool found = false ;
            foreach (KeyValuePair<string, Recordset> pair in Recordsets) {
                if (pair.Value.HasRecord(data.Key)) {
                    found = true ;
                    pair.Value.SetRecord (data.Key, rec) ;
                }
            }
            // A record that no recordset lists is kept if its status is NEW or ADDED, by putting
            // it in the orphan recordset. Any other status means it is queued for deletion.
            if (!found) {
                if (data.Status == (int) Record.StatusEnum.NEW || data.Status == (int) Record.StatusEnum.ADDED) {
                    GetOrphanRecordset().Add (rec) ;
                } else {
                    orphan_records.Add (data.Key) ;
                }
            }
            task.Increment (ref progress) ;
            task.CheckForCancel () ;
            Security.Manager.Instance.UpdateActivity (Conn) ;
        }

        // Delete any orphan records
        if (orphan_records.Count > 0) {
            task.Subtitle = Res.MsgCleanupRecords ;
            progress = 0 ;
            try {
                Database.BeginTransaction () ;
                foreach (string key in orphan_records) {
                    if (Records.ContainsKey (key)) {
                        Records.Remove (key) ;
                    }
                    Database.Execute ("Delete from " + this.Fields.DataTable + " where Key = ?", key) ;
                    Database.Execute ("Delete from " + this.Fields.OrigTable + " where Key = ?", key) ;
                    task.Increment (ref progress) ;
                    task.CheckForCancel () ;
                    Security.Manager.Instance.UpdateActivity (Conn) ;
                }
            } finally {
                Database.Commit () ;
            }
        }

        // Delete any records that are missing master data records
        foreach (KeyValuePair<string, Recordset> pair in Recordsets) {
            foreach (string key in pair.Value.Keys.ToArray()) {
                if (!Records.ContainsKey (key)) {
                    pair.Value.RemoveKey (key) ;
                    Database.Execute ("delete from " + KeyTableMap.TableName + " where GroupName = ? and Key = ?", pair.Value.GroupName, key) ;
                }
            }
        }

        Security.Manager.Instance.UpdateActivity (Conn) ;
        return (null) ;
    }

    /// <summary>
    /// Replaces Fields with a new map built only from the local tables. If the info table has
    /// several rows, the last one read supplies the checksums.
    /// </summary>
    private void LoadFieldmap () {
        Fields = new FieldMap (this) ;

        // Get the fieldmap local checksums
        foreach (InfoTable info in Database.Select<InfoTable> (InfoTableMap, "select * from " + InfoTableMap.TableName)) {
            Fields.StructureChecksum = info.StructureChecksum ;
            Fields.InfoChecksum      = info.InfoChecksum ;
            Fields.FragmentChecksum  = info.FragmentChecksum ;
        }

        // Load the fields
        foreach (FieldTable f in Database.Select<FieldTable> (FieldTableMap, "select * from " + FieldTableMap.TableName)) {
            Fields.Add (new Field (Fields, f)) ;
        }

        // Load in the field options
        foreach (OptionTable option in Database.Select<OptionTable> (OptionTableMap, "select * from " + OptionTableMap.TableName + " order by Key")) {
            // The int indexer returns null for an unknown id, so options for fields that no longer
            // exist are skipped. Ordering by Key keeps the options in the order they were
            // inserted.
            Field field = Fields[option.ID] ;
            if (field != null) {
                field.Options.Add (option.Option, option.Value, null, option.Dependent) ;
            }
        }
        
        // Load in the fragments
        foreach (FragmentTable f in Database.Select<FragmentTable> (FragmentTableMap, "select * from " + FragmentTableMap.TableName)) {
            // Fragments with no name or no XML are ignored.
            if (!string.IsNullOrEmpty (f.Name) && !string.IsNullOrEmpty (f.Xml)) {
                Fields.Fragments.Add (f.Name, f.Xml) ;
            }
        }
    }

    /// <summary>
    /// Rewrites the four field-map tables as a whole: delete everything, then insert the current
    /// state, all in one transaction. The key, group, data and orig tables are not touched.
    /// </summary>
    private void SaveFieldmap () {
        Database.BeginTransaction () ;
        Database.Execute ("delete from " + InfoTableMap.TableName) ;
        Database.Execute ("delete from " + FieldTableMap.TableName) ;
        Database.Execute ("delete from " + OptionTableMap.TableName) ;
        Database.Execute ("delete from " + FragmentTableMap.TableName) ;

        // Save the checksum data
        InfoTable info = new InfoTable () ;
        info.StructureChecksum = Fields.StructureChecksum ;
        info.InfoChecksum = Fields.InfoChecksum ;
        info.FragmentChecksum = Fields.FragmentChecksum ;
        Database.Insert (info, InfoTableMap) ;
        
        // Save the field definitions
        foreach (Field f in Fields) {
            FieldTable table = new FieldTable (f) ;
            Database.Insert (table, FieldTableMap) ;

            // Each raw option becomes one row tagged with its field's ID. LoadFieldmap reads these
            // rows back in Key order.
            foreach (OptionList.OptionValue optionvalue in f.Options.RawItems) {
                OptionTable option = new OptionTable (f.ID, optionvalue.Display, optionvalue.Value, optionvalue.Dependent) ;
                Database.Insert (option, OptionTableMap) ;
            }
        }

        // Save the fragments
        foreach (KeyValuePair<string, string> pair in Fields.Fragments) {
            FragmentTable f = new FragmentTable () ;
            f.Name = pair.Key ;
            f.Xml = pair.Value ;
            Database.Insert (f, FragmentTableMap) ;
        }
        
        Database.Commit () ;
    }


    /// <summary>
    /// Builds a fresh field map from the server's FIELDMAP reply for this form. The first DATA
    /// child carries the three checksums as attributes. FIELD children become fields, and named
    /// FRAGMENT children are stored as their XML text. Child names are compared in upper case, and
    /// any other child is ignored.
    /// </summary>
    private void GetFieldmapFromServer () {
        Fields = new FieldMap (this) ;
        XmlNode cmd = new XmlNode ("FIELDMAP") ;
        cmd["form"] = TableName ;

        XmlNode response = Conn.Command (cmd, Res.MsgGetFieldmap).Child ("DATA", 0) ;
        // A reply without a DATA child stops construction with an exception, before anything is
        // saved.
        if (response == null) {
            throw new InvalidOperationException ("Invalid response from server") ;
        }
        Fields.StructureChecksum = response.Int ("structure_checksum") ;
        Fields.InfoChecksum      = response.Int ("info_checksum") ;
        Fields.FragmentChecksum  = response.Int ("fragment_checksum") ;

        foreach (XmlNode node in response) {
            string nodename = node.Name.ToUpper () ;
            if (nodename.Equals ("FIELD")) {
                Fields.Add (new Field (Fields, node)) ;
            } else
            if (nodename.Equals ("FRAGMENT")) {
                string name = node["name"] ;
                if (!string.IsNullOrEmpty (name)) {
                    string xml = node.Xml () ;
                    Fields.Fragments.Add (name, xml) ;
                }
            }
        }
    }

    // Update the fieldmap from the server
    public void UpdateFieldmap () {
        // Unlike GetFieldmapFromServer, this keeps the existing Field objects and merges the
        // server data into them. Find(int) throws for a field id that is not already in the map,
        // so this cannot add new fields.
        XmlNode cmd = new XmlNode ("FIELDMAP") ;
        cmd["form"] = TableName ;

        XmlNode response = Conn.Command (cmd, Res.MsgGetFieldmap).Child ("DATA", 0) ;
        if (response == null) {
            throw new InvalidOperationException ("Invalid response from server") ;
        }
        Fields.StructureChecksum = response.Int ("structure_checksum") ;
        Fields.InfoChecksum      = response.Int ("info_checksum") ;
        Fields.FragmentChecksum  = response.Int ("fragment_checksum") ;
        // Fragments are replaced entirely, so a fragment the server no longer sends disappears.
        Fields.Fragments.Clear () ;

        foreach (XmlNode node in response) {
            string nodename = node.Name.ToUpper () ;
            if (nodename.Equals ("FIELD")) {
                Field f = new Field (Fields, node) ;
                Fields.Find (f.ID).Merge (f) ;
            } else
            if (nodename.Equals ("FRAGMENT")) {
                string name = node["name"] ;
                if (!string.IsNullOrEmpty (name)) {
                    string xml = node.Xml () ;
                    Fields.Fragments.Add (name, xml) ;
                }
            }
        }

        // The merged map is written back, so the next startup loads the updated definitions
        // locally.
        SaveFieldmap () ;
    }

    /// <summary>
    /// Releases only in-memory state. Cached rows stay in SQLite for the next Table built on the
    /// same connection.
    /// </summary>
    public void Dispose () {
        Conn = null ;
        Fields.Dispose () ;
        Records.Clear () ;
        Recordsets.Clear () ;
    }


    //============================================================================
    // Recordset

    public Recordset GetRecordset (string groupname, string query, bool persistent, bool named = true) {
        // Three cases. A non-persistent, unnamed request returns a new recordset that is never
        // registered. A known name reuses the existing recordset, switching its query only when a
        // different non-null query is given. An unknown name registers a new recordset, and writes
        // a GroupTable row only if it is persistent.
        if (!persistent && !named) {
            return new Recordset (this, groupname, query, persistent) ;
        }
        Recordset recordset = Recordsets[groupname] ;
        if (recordset != null) {
            if (query != null && !recordset.Query.Equals(query)) {
                recordset.ChangeQuery (query) ;
            }
        } else {
            if (query == null) {
                query = "" ;
            }
            recordset = new Recordset (this, groupname, query, persistent) ;
            Recordsets.Add (recordset.GroupName, recordset) ;
            if (persistent) {
                Database.Insert (new GroupTable (recordset), GroupTableMap) ;
            }
        }
        // A non-persistent recordset is cleared on each request. Example: two calls to
        // GetRecordset("x", false) return the same object, emptied on the second call. An existing
        // persistent recordset keeps its contents, even when asked for with persistent false.
        if (!persistent && !recordset.Persistent) {
            recordset.Clear (true) ;
        }
        return (recordset) ;
    }
    /// <summary>
    /// Defaults to a persistent, named recordset.
    /// </summary>
    public Recordset GetRecordset (string groupname, string query) {
        return GetRecordset (groupname, query, true) ;
    }
    public Recordset GetRecordset (string groupname, bool persistent) {
        return GetRecordset (groupname, null, persistent) ;
    }
    public Recordset GetRecordset (string groupname) {
        return GetRecordset (groupname, null, true) ;
    }
    public bool HasRecordset (string groupname) {
        return (Recordsets.ContainsKey (groupname)) ;
    }
    /// <summary>
    /// The orphan recordset is registered in Recordsets like any named set, but it is
    /// non-persistent, so no group row is written for it.
    /// </summary>
    public Recordset GetOrphanRecordset () {
        if (OrphanRecordset == null) {
            OrphanRecordset = GetRecordset (OrphanRecordsetName, null, false) ;
        }
        return (OrphanRecordset) ;
    }
    public void DeleteOrphanRecordset () {
        // Only unregisters the orphan recordset. Its records stay in Records and in the SQLite
        // tables.
        if (OrphanRecordset != null && Recordsets.ContainsKey (OrphanRecordset.GroupName)) {
            Recordsets.Remove (OrphanRecordset.GroupName) ;
        }
        OrphanRecordset = null ;
    }

    public void AddOrphan (Record rec) {
        // AddRecord ignores a key that is already present, so an existing Record object for that
        // key is kept in Records.
        GetOrphanRecordset ().Add (rec) ;
        AddRecord (rec.Key, rec) ;
    }

    public void RenameRecordset (string oldname, string newname) {
        // Both names are checked before anything changes, so a failed rename leaves the map and
        // the database as they were.
        if (!HasRecordset (oldname)) {
            throw new Exception (string.Format ("Recordset name '{0}' not found", oldname)) ;
        }
        if (HasRecordset (newname)) {
            throw new Exception (string.Format ("Recordset name '{0}' already in use", newname)) ;
        }

        Recordset r = Recordsets[oldname] ;
        Recordsets.Remove (oldname) ;
        Recordsets.Add (newname, r) ;
        r.InternalChangeName (newname) ;
        // Group and key rows are renamed together in one transaction, so the key rows keep
        // pointing at a group that exists.
        if (r.Persistent) {
            Database.BeginTransaction() ;
            try {
                Database.Execute ("Update " + GroupTableMap.TableName + " set GroupName=? where GroupName=?", newname, oldname) ;
                Database.Execute ("Update " + KeyTableMap.TableName + " set GroupName=? where GroupName=?", newname, oldname) ;
            } finally {
                Database.Commit () ;
            }
        }
    }

    //============================================================================
    // Records

    public Record GetRecord (string key, FieldMap fields, bool make_new) {
        // Absent key: with make_new, a NEW record with an empty ValueMap is created in memory
        // only, nothing is written to SQLite; otherwise the result is null. Present key: a null
        // placeholder is first replaced with a Record built from the key. Then Load(fields) runs
        // on each call.
        Record rec = null ;
        if (!Records.ContainsKey (key)) {
            if (make_new) {
                // Create new record
                rec = new Record (this, key, true, fields, 0, new ValueMap(), Record.StatusEnum.NEW, null) ;
                Records [key] = rec ;
            }
        } else {
            // Existing record
            rec = Records [key] ;
            if (rec == null) {
                rec = new Record (this, key) ;
                Records [key] = rec ;
            }
            rec.Load (fields) ;
        }
        return (rec) ;
    }
    /// <summary>
    /// Uses the full field map and creates the record when it is missing.
    /// </summary>
    public Record GetRecord (string key) {
        return (GetRecord (key, Fields, true)) ;
    }
    public void AddRecord (string key, Record rec) {
        // A duplicate key is ignored rather than replaced.
        if (!Records.ContainsKey (key)) {
            Records.Add (key, rec) ;
        }
    }
    /// <summary>
    /// Registers the key with a null placeholder, which GetRecord turns into a loaded Record on
    /// first access.
    /// </summary>
    public void AddRecord (string key) {
        AddRecord (key, null) ;
    }
    public bool HasRecord (string key) {
        return (Records.ContainsKey (key)) ;
    }
    /// <summary>
    /// Removes the key from memory, from every recordset and from the key, data and orig tables.
    /// These deletes are separate statements outside a transaction. The server is not told;
    /// ServerDeleteKey does that.
    /// </summary>
    public void DeleteRecord (string key) {
        if (Records.ContainsKey (key)) {
            Records.Remove (key) ;
        }
        foreach (Recordset rs in Recordsets.Values.ToArray()) {
            rs.RemoveKey (key) ;
        }
        Database.Execute ("Delete from " + KeyTableMap.TableName + " where Key = ?", key) ;
        Database.Execute ("Delete from " + this.Fields.DataTable + " where Key = ?", key) ;
        Database.Execute ("Delete from " + this.Fields.OrigTable + " where Key = ?", key) ;
    }

    public void DeleteRecordset (string name) {
        // A non-persistent recordset is only disposed and unregistered, and its records stay
        // cached.
        Recordset rs = Recordsets[name] ;
        if (rs != null) {
            bool persistent = rs.Persistent ;
            rs.Dispose () ;
            // The set is unregistered before the loop below, so FindRecordsets no longer counts
            // it. Example: if key k was only in this set and in a non-persistent set,
            // FindRecordsets(k, true) returns no sets, and k's data and orig rows are deleted.
            Recordsets.Remove (name) ;

            if (persistent) {
                Database.BeginTransaction () ;
                try {
                    Database.Execute ("Delete from " + GroupTableMap.TableName + " where GroupName = ?", name) ;
                    Database.Execute ("Delete from " + KeyTableMap.TableName + " where GroupName = ?", name) ;

                    foreach (string key in Records.Keys.ToArray()) {
                        if (FindRecordsets (key, true).Length == 0) {
                            Database.Execute ("Delete from " + this.Fields.DataTable + " where Key = ?", key) ;
                            Database.Execute ("Delete from " + this.Fields.OrigTable + " where Key = ?", key) ;
                            Records.Remove (key) ;
                        }
                    }
                } finally {
                    Database.Commit () ;
                }
            }
        }
    }

    /// <summary>
    /// Applies only to persistent recordsets. Each of its keys is removed from every recordset and
    /// deleted outright, even if another recordset also held it. The group row itself is kept, so
    /// the recordset remains defined but empty.
    /// </summary>
    public void ResetRecordset (string name) {
        Recordset rs = Recordsets[name] ;
        if (rs != null && rs.Persistent) {
            foreach (string key in rs.Keys.ToArray()) {
                foreach (KeyValuePair<string, Recordset> pair in Recordsets) {
                    pair.Value.RemoveKey (key) ;
                }
                this.Records.Remove (key) ;
                Database.Execute ("Delete from " + KeyTableMap.TableName + " where Key = ?", key) ;
                Database.Execute ("Delete from " + this.Fields.DataTable + " where Key = ?", key) ;
                Database.Execute ("Delete from " + this.Fields.OrigTable + " where Key = ?", key) ;
            }
        }
    }

    /// <summary>
    /// Empties memory first, then all group, key, data and orig rows in one transaction. The
    /// field-map tables remain.
    /// </summary>
    public void DeleteAllRecordsets () {
        Records.Clear () ;
        Recordsets.Clear () ;
        Database.BeginTransaction () ;
        try {
            Database.Execute ("Delete from " + GroupTableMap.TableName) ;
            Database.Execute ("Delete from " + KeyTableMap.TableName) ;
            Database.Execute ("Delete from " + this.Fields.DataTable) ;
            Database.Execute ("Delete from " + this.Fields.OrigTable) ;
        } finally {
            Database.Commit () ;
        }
    }

    /// <summary>
    /// Only asks the server to delete the key. The local cache is unchanged, so callers pair this
    /// with DeleteRecord when both are wanted.
    /// </summary>
    public void ServerDeleteKey (string key) {
        XmlNode cmd = new XmlNode ("DELETE") ;
        cmd.Set ("form", this.TableName) ;
        cmd.Set ("id", key) ;
        Conn.Command (cmd, "Command") ;
    }

    /// <summary>
    /// With persistent_only false, every recordset listing the key is returned. With true,
    /// non-persistent sets are skipped.
    /// </summary>
    public Recordset[] FindRecordsets (string key, bool persistent_only) {
        List<Recordset> result = new List<Recordset> () ;
        foreach (KeyValuePair<string, Recordset> pair in Recordsets) {
            if (pair.Value.HasRecord (key)) {
                if (pair.Value.Persistent || !persistent_only) {
                    result.Add (pair.Value) ;
                }
            }
        }
        return (result.ToArray()) ;
    }

    // The key can be changed as long as there is no record with that key already present.
    // Returns false if the key could not be changed.
    public bool ChangeKey (string oldkey, string newkey) {
        // Returns false only when both keys are cached records, and then nothing changes. If
        // oldkey is not cached, the recordsets are still renamed and the result is true. SQLite
        // rows are not rewritten here.
        if (Records.ContainsKey (oldkey)) {
            if (Records.ContainsKey (newkey)) {
                return (false) ;
            }
            Record rec = Records[oldkey] ;
            Records.Remove (oldkey) ;
            Records.Add (newkey, rec) ;
        }
        foreach (Recordset rs in Recordsets.Values) {
            rs.ChangeKey (oldkey, newkey) ;
        }
        return (true) ;
    }

    // Query the records to get a list of matching keys
    public List<string> FindKeys (string where_clause, string order_clause, params object[] args) {
        // where_clause and order_clause are inserted as raw SQL, and args bind to its ?
        // placeholders. Example: FindKeys("Status = ?", "Key", 2) runs "select Key from <data
        // table> where Status = ? order by Key".
        string query = "select Key from " + Fields.DataTable ;
        if (!string.IsNullOrEmpty (where_clause)) {
            query += " where " + where_clause ;
        }
        if (!string.IsNullOrEmpty (order_clause)) {
            query += " order by " + order_clause ;
        }
        return (Database.ExecuteList<string> (query, args)) ;
    }

    /// <summary>
    /// Collects the fields referenced by a template string. A {@...} clause is split and each part
    /// is scanned recursively. For {name.sub}, only the text before the first dot is looked up, so
    /// {Customer.City} yields the Customer field. Plain clauses add each field once, in order of
    /// first appearance.
    /// </summary>
    public Field[] GetFields (string input) {
        List<Field> result = new List<Field> () ;
        foreach (string clause in Record.SplitClauses (input)) {
            if (clause.StartsWith ("{@") && clause.EndsWith ("}")) {
                foreach (string e in Record.SplitFormattedClause (clause)) {
                    result.AddRange (GetFields (e)) ;
                }
            } else
            if (clause.StartsWith ("{") && clause.EndsWith ("}")) {
                string name = clause.Substring (1, clause.Length - 2) ;
                int index = name.IndexOf (".") ;
                if (index != -1) {
                    name = name.Substring (0, index) ;
                }
                Field f = this.Fields[name] ;
                if (f != null && !result.Contains (f)) {
                    result.Add (f) ;
                }
            }
        }
        return (result.ToArray()) ;
    }
  }

  //############################################################################

  public class FieldMap : IDisposable, IEnumerable<Field> {
    /// <summary>
    /// FieldMap is a set of fields tied to one Table. That table supplies the connection and the
    /// internal name used for the data and orig table mappings.
    /// </summary>
    public Table Table { get ; private set ; }
    public SQLiteConnection Database {
      get          { return (Table.Database) ; }
    }
    public int Count {
      get          { return (id_map.Count) ; }
    }
    public bool IsEmpty {
      get          { return (id_map.Count == 0) ; }
    }

    /// <summary>
    /// These are copied between the server reply, the info table and this map.
    /// </summary>
    public int StructureChecksum { get ; set ; }
    public int InfoChecksum      { get ; set ; }
    public int FragmentChecksum  { get ; set ; }

    /// <summary>
    /// The mapping is built once, on first access, from the fields present at that moment. Later
    /// calls to Add or Remove do not change it. The data table may carry indexes, and the orig
    /// table never does.
    /// </summary>
    public TableMapping DataTableMap {
      get {
        if (_DataTableMap == null) {
            _DataTableMap = GetTableMapping ("_Data", true) ;
        }
        return (_DataTableMap) ;
      }
    }
    public string DataTable {
      get          { return (DataTableMap.TableName) ; }
    }
    public TableMapping OrigTableMap {
      get {
        if (_OrigTableMap == null) {
            _OrigTableMap = GetTableMapping ("_Orig", false) ;
        }
        return (_OrigTableMap) ;
      }
    }
    public string OrigTable {
      get          { return (OrigTableMap.TableName) ; }
    }
    /// <summary>
    /// The column names of the data mapping joined by commas, such as "A,B,C". The list includes
    /// the extra diary and attachment columns, which makes it usable directly in a select
    /// statement.
    /// </summary>
    public string FieldList {
      get {
        StringBuilder sb = new StringBuilder () ;
        foreach (TableMapping.Column column in DataTableMap.Columns) {
            if (sb.Length > 0) {
                sb.Append (",") ;
            }
            sb.Append (column.Name) ;
        }
        return (sb.ToString()) ;
      }
    }
    public override string ToString () {
        return (string.Format ("FieldMap: {0} ({1})", this.Table.TableName, this.Count)) ;
    }

    /// <summary>
    /// Add writes all three dictionaries. A later field with the same id, name or internal name
    /// overwrites the earlier entry in that dictionary. Count, IsEmpty and enumeration use id_map
    /// only.
    /// </summary>
    Dictionary<int, Field> id_map       = new Dictionary<int, Field> () ;
    Dictionary<string, Field> name_map  = new  Dictionary<string, Field> () ;
    Dictionary<string, Field> internal_name_map  = new  Dictionary<string, Field> () ;
    /// <summary>
    /// Computed on the first FindSpecial call and reused afterwards. Later changes to the map do
    /// not refresh it.
    /// </summary>
    private Field[] SpecialList = null ;

    public Dictionary<string, string> Fragments = new Dictionary<string, string> () ;

    TableMapping _DataTableMap = null ;
    TableMapping _OrigTableMap = null ;


    //#########################################################

    public FieldMap (Table table) {
        Table = table ;
    }
    public void Dispose () {
        Table = null ;
        id_map.Clear () ;
        name_map.Clear () ;
        _DataTableMap = null ;
        _OrigTableMap = null ;
    }
    /// <summary>
    /// Yields the fields in id_map's enumeration order, which is also the column order that
    /// GetTableMapping produces.
    /// </summary>
    public IEnumerator<Field> GetEnumerator () {
        return ((IEnumerator<Field>) id_map.Values.GetEnumerator()) ;
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator () {
        return (GetEnumerator()) ;
    }
    public Field this [int id] {
      get {
        if (id_map.ContainsKey (id)) {
            return (id_map [id]) ;
        }
        return (null) ;
      }
    }
    /// <summary>
    /// Looks up the display name first, then the internal name. A null or empty name gives null
    /// instead of throwing.
    /// </summary>
    public Field this [string name] {
      get {
        if (!string.IsNullOrEmpty (name) && name_map.ContainsKey (name)) {
            return (name_map [name]) ;
        }
        if (!string.IsNullOrEmpty (name) && internal_name_map.ContainsKey (name)) {
            return (internal_name_map [name]) ;
        }
        return (null) ;
      }
    }
    public Field FindInternal (string name) {
        if (!string.IsNullOrEmpty (name) && internal_name_map.ContainsKey (name)) {
            return (internal_name_map [name]) ;
        }
        return (null) ;
    }
    /// <summary>
    /// An empty name returns null, while an unknown name throws with the field and table names in
    /// the message.
    /// </summary>
    public Field Find (string name) {
        if (string.IsNullOrEmpty (name)) {
            return null;
        }
        Field result = this[name] ;
        if (result == null) {
            throw new Exception (Res.ErrField0NotFoundInTable1.Fmt(name, this.Table.TableName)) ;
        }
        return (result) ;
    }
    public Field Find (int id) {
        Field result = this[id] ;
        if (result == null) {
            throw new Exception (Res.ErrField0NotFoundInTable1.Fmt (id, this.Table.TableName)) ;
        }
        return (result) ;
    }
    /// <summary>
    /// index counts positions in name_map's key order. An index outside that range throws.
    /// </summary>
    public Field Get (int index) {
        return (Find (this.name_map.Keys.ToArray()[index])) ;
    }

    public Field[] FindSpecial () {
        if (SpecialList == null) {
            SpecialList = id_map.Values.Where (n => { return (n.SpecialField != null) ; }).ToArray () ;
        }
        return (SpecialList) ;
    }

    public bool Contains (Field f) {
        return (id_map.ContainsKey (f.ID)) ;
    }
    /// <summary>
    /// True when every field id in other is also here, so an empty other gives true.
    /// </summary>
    public bool Contains (FieldMap other) {
        bool result = true ;
        foreach (Field f in other.id_map.Values) {
            if (!id_map.ContainsKey (f.ID)) {
                result = false ;
                break ;
            }
        }
        return (result) ;
    }

    /// <summary>
    /// Example: a field with ID 7, Name "City" and InternalName "city" becomes reachable as
    /// this[7], this["City"] and this["city"].
    /// </summary>
    public void Add (Field f) {
        id_map [f.ID] = f ;
        name_map [f.Name] = f ;
        internal_name_map [f.InternalName] = f ;
    }
    public void Remove (Field f) {
        if (id_map.ContainsKey (f.ID)) {
            id_map.Remove (f.ID) ;
        }
        if (name_map.ContainsKey (f.Name)) {
            name_map.Remove (f.Name) ;
        }
        if (internal_name_map.ContainsKey (f.InternalName)) {
            internal_name_map.Remove (f.InternalName) ;
        }
    }

    // Filtering
    public FieldMap Filter (string[] namelist) {
        // Keeps the order of namelist and silently drops unknown names. A repeated name adds the
        // same field again, which only overwrites its own entries.
        FieldMap result = new FieldMap (this.Table) ;
        foreach (string t in namelist) {
            Field n = this [t] ;
            if (n != null) {
                result.Add (n) ;
            }
        }
        return (result) ;
    }
    public FieldMap Filter (string namelist) {
        // "*" copies every field except DATATYPE_FILE fields. Other lists are split on commas
        // without trimming, so "A, B" looks up " B".
        if (namelist.Equals("*")) {
            FieldMap result = new FieldMap (this.Table) ;
            foreach (Field n in this) {
                if (n.Datatype != Field.DatatypeEnum.DATATYPE_FILE) {
                    result.Add (n) ;
                }
            }
            return (result) ;
        }

        string[] list = namelist.Split (',') ;
        return (Filter (list)) ;
    }
    public FieldMap Filter () {
        return (new FieldMap (this.Table)) ;
    }
    public List<Field> GetList (string[] namelist) {
        // Returns null for a null or empty list. Otherwise it returns a list that keeps duplicates
        // and skips empty or unknown names.
        if (namelist == null || namelist.Length == 0) {
            return (null) ;
        }
        List<Field> result = new List<Field> () ;
        foreach (string t in namelist) {
            if (!string.IsNullOrEmpty (t)) {
                Field n = this [t] ;
                if (n != null) {
                    result.Add (n) ;
                }
            }
        }
        return (result) ;
    }

    public List<Field> GetList (string namelist) {
        if (string.IsNullOrEmpty (namelist)) {
            return (null) ;
        }
        string[] list = namelist.Split (',') ;
        return (GetList (list)) ;
    }

    // Union (this OR other)
    public FieldMap Union (FieldMap other) {
        // This map's fields come first. Fields of other are then added only if their ID is not
        // already present.
        FieldMap result = new FieldMap (this.Table) ;
        foreach (Field f in id_map.Values) {
            result.Add (f) ;
        }
        foreach (Field f in other.id_map.Values) {
            if (!result.id_map.ContainsKey (f.ID)) {
                result.Add (f) ;
            }
        }
        return (result) ;
    }
    // Intersection (this AND other)
    public FieldMap Intersection (FieldMap other) {
        // Matches by display name, not by ID. A null other returns a copy of this map.
        FieldMap result = new FieldMap (this.Table) ;
        foreach (Field f in name_map.Values) {
            if (other == null || other.name_map.ContainsKey (f.Name)) {
                result.Add (f) ;
            }
        }
        return (result) ;
    }
    // Missing (other NOT this)
    public FieldMap Missing (FieldMap other) {
        // Returns the fields of other whose ID is missing here, so it is the reverse direction of
        // Contains(other).
        FieldMap result = new FieldMap (this.Table) ;
        foreach (Field f in other.id_map.Values) {
            if (!id_map.ContainsKey (f.ID)) {
                result.Add (f) ;
            }
        }
        return (result) ;
    }

    /// <summary>
    /// Each field gives one column, plus a string column for diary fields and a byte[] column for
    /// attachment fields. Example: a table named "Sales_Leads" with suffix "_Data" maps to the
    /// table "Sales_Leads_Data".
    /// </summary>
    public TableMapping GetTableMapping (string suffix, bool allow_index) {
        List<TableMapping.Column> columns = new List<TableMapping.Column> () ;
        foreach (KeyValuePair<int, Field> pair in id_map) {
            // A column is indexed only when both allow_index and the field's IsIndexed are true.
            columns.Add (new TableMapping.FieldColumn (pair.Value.InternalName, pair.Value.GetFieldType (), pair.Value.Size, allow_index & pair.Value.IsIndexed)) ;
            if (pair.Value.IsDiary) {
                columns.Add (new TableMapping.FieldColumn (pair.Value.InternalDiaryName, typeof (string), 0, false)) ;
            }
            if (pair.Value.IsAttachment) {
                columns.Add (new TableMapping.FieldColumn (pair.Value.InternalAttachmentName, typeof (byte[]), 0, false)) ;
            }
        }
        return (new TableMapping (typeof (DataTable), this.Table.InternalTableName + suffix, columns.ToArray())) ;
    }

    /// <summary>
    /// An empty map gives null. A map that is the table's full field map, or has the same number of
    /// fields, returns input itself without copying. Otherwise each field copies its value into a
    /// new ValueMap.
    /// </summary>
    public ValueMap FilterData (ValueMap input) {
        if (this.Count == 0) {
            return (null) ;
        }
        if ((object) this == (object) Table.Fields || Count == Table.Fields.Count) {
            return (input) ;
        }

        ValueMap result = new ValueMap () ;
        foreach (Field field in this) {
            field.CopyValue (input, result) ;
        }
        return (result) ;
    }

  }

  //############################################################################

}
