/*
 * Implements script functions that run from XML-configured actions on a record view or a list
 * view. Each class reads its settings from the attributes and child lists of its XmlNode in the
 * constructor. Execute then receives the current recordset and record, plus an optional other
 * pair. The data functions resolve a target recordset, search it or insert into it, and hand the
 * results to nested FunctionLists such as FOUND, NOTFOUND or ONINSERT, passing the found or new
 * record as the other record. The location and route functions start a background task through the
 * record view's manager and poll a GoodData flag that a GPS callback sets, then run SUCCESS or
 * FAILURE in the completion callback; the Rec field links Execute, callback and completion and is
 * cleared at the end. The remaining functions fill text templates from the record, preferring
 * other_rec when it is given, and pass the result to maps, email, URLs, file editors or a window
 * script.
 */
using System;
using System.Collections.Generic;
using Android;
using ZedLib;
using Common;
using Cache;
using XmlLib;
using Dialogs;
using UI;
using static Recview.RScript;
using static Listview.LScript;

namespace Functions
{
/// <summary>
/// Creates a new record in a recordset named by the form and set attributes, then runs the ONINSERT
/// list against it.
/// </summary>
public class AddRecord : FunctionBase
{
    string Formname;
    string Setname;

    /// <summary>
    /// Child list run once per Execute, with the new record as the current record and the caller's
    /// record as the other record.
    /// </summary>
    public FunctionList OnInsert { get; private set; }

    public AddRecord(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        Formname = xml["form"];
        Setname = xml["set"];
        OnInsert = new FunctionList(xml, "ONINSERT", control, recview, listview_obj, listview);
    }

    /// <summary>
    /// The connection comes from the record view when there is one, else from the passed
    /// recordset's table; with neither, the call fails before any attribute is checked.
    /// </summary>
    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        Conn conn = null;
        if (Recview != null) conn = Recview.Conn;
        else if (rset != null) conn = rset.Table.Conn;
        if (conn == null) throw new Exception("No database connection found");
        // When the caller has no other pair, the current pair takes its place, so ONINSERT sees
        // the record that triggered the insert as its other record.
        if (other_set == null) other_set = rset;
        if (other_rec == null) other_rec = rec;
        if (string.IsNullOrEmpty(Formname)) throw new Exception("Missing 'form' attribute (set="+Setname);
        if (string.IsNullOrEmpty(Setname)) throw new Exception("Missing 'set' attribute (form="+Formname);
        // Form and recordset are looked up in that order, and each miss raises an exception naming
        // what is missing, so no record is created unless both exist.
        if (!conn.HasTable(Formname)) throw new Exception("Can't find form '"+Formname+"'");
        Table table = conn.GetTable(Formname);
        if (!table.HasRecordset(Setname)) throw new Exception("Can't find recordset '"+Setname+"' for form '"+Formname+"'");
        Recordset iset = table.GetRecordset(Setname);
        Record nrec = iset.NewRecord("New");
        // ONINSERT gets the target recordset and the new record as its current pair.
        if (OnInsert != null) OnInsert.Execute(iset, nrec, other_set, other_rec);        
    }
}

/// <summary>
/// Searches a recordset chosen by attributes. It runs FOUND for the first match, or for every match
/// with foreach, and runs NOTFOUND when nothing matches.
/// </summary>
public class FindRecord : FunctionBase
{
    public string Formname { get; private set; }
    public string Setname { get; private set; }
    public string Relatedname { get; private set; }
    /// <summary>
    /// Foreach switches FOUND from first match only to every match; IgnoreCurrent drops the
    /// caller's own record from the results.
    /// </summary>
    public bool Foreach { get; private set; }
    public bool IgnoreCurrent { get; private set; }

    public FunctionList Found { get; private set; }
    public FunctionList NotFound { get; private set; }

    public FindRecord(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        Formname = xml["form"];
        Setname = xml["set"];
        Relatedname = xml["related"];
        Foreach = xml.Bool("foreach");
        IgnoreCurrent = xml.Bool("ignorecurrent");
        Found = new FunctionList(xml, "FOUND", control, recview, listview_obj, listview);
        NotFound = new FunctionList(xml, "NOTFOUND", control, recview, listview_obj, listview);
    }

    /// <summary>
    /// Picks the recordset to search in a fixed order: form plus set through the connection, with
    /// database search allowed; then a named related list, searched in memory; then the passed
    /// recordset itself.
    /// </summary>
    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        Conn conn = null;
        if (Recview != null) conn = Recview.Conn;
        else if (rset != null) conn = rset.Table.Conn;
        else if (other_set != null) conn = other_set.Table.Conn;
        // Both form and set must be present for this branch. A lookup that returns null is
        // reported as an undefined pair rather than falling through to the other modes.
        if (!string.IsNullOrEmpty(Formname) && !string.IsNullOrEmpty(Setname))
        {
            if (conn == null) throw new Exception("No database connection found");
            Recordset base_recordset = conn.FindRecordset(Formname, Setname);
            if (base_recordset != null) 
            {
                Execute2(base_recordset, true, rset, rec, other_set, other_rec);
                return;
            }
            throw new Exception("Undefined form/recordset "+Formname+"/"+Setname);
        }
        // Reaching here with only one of form or set means the pair is incomplete, and that is an
        // error rather than a fallback to the current recordset.
        if (!string.IsNullOrEmpty(Formname)) throw new Exception("Missing 'set' attribute (form="+Formname+")");
        if (!string.IsNullOrEmpty(Setname)) throw new Exception("Missing 'form' attribute (set="+Setname+")");
        if (!string.IsNullOrEmpty(Relatedname))
        {
            if (Recview == null) throw new Exception("No recview found");
            List<RelatedList> rlist = Recview.FindObjects<RelatedList>(false);
            RelatedList found_rlist = null;
            // The first related list matching by either recordset name or related name wins.
            // Disabled lists are skipped only when the record view is set to skip them, so with
            // that flag off a disabled list can still be chosen.
            foreach (RelatedList rl in rlist)
            {
                if (rl.DisableState() != DisableEnum.Enabled && Recview.SkipDisabled) continue;
                if (rl.RecordsetName != Relatedname && rl.RelatedName != Relatedname) continue;
                if (found_rlist == null) found_rlist = rl;
            }
            if (found_rlist != null) 
            {
                // Related-list results come from the list's own base recordset, and use_db is
                // false, so in this mode the search never goes to the database.
                Execute2(found_rlist.BaseRecordset, false, rset, rec, other_set, other_rec);
                return;
            }
            throw new Exception("Related list '"+Relatedname+"' not found");
        }
        // With no form, set or related attribute, the caller's recordset is searched; a null
        // recordset makes Execute2 throw.
        Execute2(rset, true, rset, rec, other_set, other_rec);
    }

    /// <summary>
    /// Runs the SEARCH clause over base_recordset, sorts by SORT if present, removes the current
    /// record if asked, then branches to FOUND or NOTFOUND. rset and rec are passed through
    /// unchanged as the current pair.
    /// </summary>
    public void Execute2(Recordset base_recordset, bool use_db, Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (base_recordset == null) throw new Exception("Recordset not found for FindRecord function");
        Table table = base_recordset.Table;
        if (use_db)
        {
            // The database search is turned off whenever the recordset holds temporary or changed
            // records, even if the caller allowed it.
            if (base_recordset.HasTemporary || base_recordset.HasChanged) use_db = false;
        }
        XmlNode search_xml = Xml.Child("SEARCH");
        // exact_match is true only when a SEARCH child exists and does not set no_blank_match;
        // without a SEARCH child it is false.
        bool exact_match = search_xml != null ? !search_xml.Bool("no_blank_match") : false;
        TestClause testclause = new TestClause(search_xml, table, null, exact_match, false, true);
        // The caller's record, when present, is handed to the search along with the clause; with
        // no record, null is passed.
        Recordset found_list = base_recordset.Search(testclause, rec != null ? rec.GetRecord() : null, use_db);
        XmlNode sort_xml = Xml.Child("SORT");
        if (sort_xml != null) 
        {
            SortClause sort = new SortClause(sort_xml, table);
            // Sorting happens before any match is picked, so in one-match mode the first record
            // after sorting is the one passed to FOUND.
            found_list.Sort(sort, true, false);
        }
        // Removing by key keeps the record being worked on from matching itself.
        if (IgnoreCurrent && rec != null) 
        {
            Record remove_rec = rec.GetRecord();
            found_list.RemoveKey(remove_rec.Key);
        }
        // In FOUND, the found list and the match take the other slots. For example, with foreach
        // and three matches, FOUND runs three times in sorted order, each time with a different
        // other record. NOTFOUND gets the caller's original other pair.
        if (found_list.Count == 0) NotFound.Execute(rset, rec, other_set, other_rec);
        else if (!Foreach) Found.Execute(rset, rec, found_list, found_list[0]);
        else 
        {
            foreach (Record found_rec in found_list) 
            {
                Found.Execute(rset, rec, found_list, found_rec);
            }
        }
    }
}

/// <summary>
/// Finds a record in a named related list's base recordset and selects it in that list, running
/// NOTFOUND when the search comes back empty.
/// </summary>
public class SelectRelatedList : FunctionBase
{
    public string Relatedname { get; private set; }
    public bool IgnoreCurrent { get; private set; }

    public FunctionList NotFound { get; private set; }

    public SelectRelatedList(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        Relatedname = xml["related"];
        IgnoreCurrent = xml.Bool("ignorecurrent");
        NotFound = new FunctionList(xml, "NOTFOUND", control, recview, listview_obj, listview);
    }

    /// <summary>
    /// Needs a record view. The related list is chosen the same way as in FindRecord: the first
    /// match by recordset name or related name, skipping disabled lists when the view says so.
    /// </summary>
    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (Recview == null) throw new Exception("No recview found");
        List<RelatedList> rlist = Recview.FindObjects<RelatedList>(false);
        RelatedList found_rlist = null;
        foreach (RelatedList rl in rlist)
        {
            if (rl.DisableState() != DisableEnum.Enabled && Recview.SkipDisabled) continue;
            if (rl.RecordsetName != Relatedname && rl.RelatedName != Relatedname) continue;
            if (found_rlist == null) found_rlist = rl;
        }
        if (found_rlist == null) throw new Exception("Related list '"+Relatedname+"' not found");
        // The list must have loaded its base recordset before this runs; the inner exception
        // carries the hint on how to get one.
        if (found_rlist.BaseRecordset == null) throw new Exception("No recordset exists for SelectRelatedList on '"+Relatedname+"'", new Exception("Use Search or Update first")); 
        Table table = found_rlist.BaseRecordset.Table;
        XmlNode search_xml = Xml.Child("SEARCH");
        bool exact_match = search_xml != null ? !search_xml.Bool("no_blank_match") : false;
        TestClause testclause = new TestClause(search_xml, table, null, exact_match, false, true);
        // The search here is always in memory (use_db false), over whatever the related list
        // currently holds.
        Recordset found_list = found_rlist.BaseRecordset.Search(testclause, rec.GetRecord(), false);
        XmlNode sort_xml = Xml.Child("SORT");
        if (sort_xml != null) 
        {
            SortClause sort = new SortClause(sort_xml, table);
            found_list.Sort(sort, true, false);
        }
        if (IgnoreCurrent && rec != null) 
        {
            Record remove_rec = rec.GetRecord();
            found_list.RemoveKey(remove_rec.Key);
        }
        // There is no FOUND list. A match only changes the selection in the related list, picking
        // the first record left after sorting and removal.
        if (found_list.Count == 0) NotFound.Execute(rset, rec, other_set, other_rec);
        else
        {
            Record found_rec = found_list[0];
            found_rlist.SelectRecord(found_rec);
        }
    }
}

/// <summary>
/// Fills location fields on the record from the GPS, then runs SUCCESS or FAILURE. A background
/// task waits for a fix within the desired accuracy.
/// </summary>
public class GetLocation : FunctionBase
{
    string LocationName;
    string LatitudeName;
    string LongitudeName;
    string AccuracyName;
    /// <summary>
    /// DesiredAccuracy is compared with the accuracy each fix reports, default 100; Timeout is the
    /// wait in seconds, default 5.
    /// </summary>
    int DesiredAccuracy;
    int Timeout;
    /// <summary>
    /// Set by GpsData when a fix is good enough, and read by the polling loop and by GpsDone; reset
    /// at each Execute.
    /// </summary>
    bool GoodData;
    /// <summary>
    /// Record being filled. It is non-null while a request is in flight and cleared by GpsDone,
    /// after which late GPS callbacks do nothing.
    /// </summary>
    IRecord Rec;
    /// <summary>
    /// Custom numeric format with up to five decimals and no forced zeros; for example, 48.8566123
    /// becomes 48.85661.
    /// </summary>
    const string DataFormat = "####.#####";
    /// <summary>
    /// Loop ticks per second. With the default timeout of 5, the wait loop runs at most 5*5 = 25
    /// ticks of 200 ms, about five seconds.
    /// </summary>
    const int TimerDelta = 5; // 200ms

    public FunctionList Success { get; private set; }
    public FunctionList Failure { get; private set; }

    public GetLocation(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        LocationName = xml["location"];
        LatitudeName = xml["latitude"];
        LongitudeName = xml["longitude"];
        AccuracyName = xml["accuracy"];
        DesiredAccuracy = xml.Int("desiredaccuracy", 100);
        Timeout = xml.Int("timeout", 5);
        Success = new FunctionList(xml, "SUCCESS", control, recview, listview_obj, listview);
        Failure = new FunctionList(xml, "FAILURE", control, recview, listview_obj, listview);

    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        // Execute only stores the record, clears stale field values and starts the task; the
        // outcome arrives later through GpsDone.
        Rec = rec;
        GoodData = false;
        // A negative accuracy marks no data, so this call writes empty strings to every configured
        // field before the new fix comes in.
        GpsData(0, 0, -1);
        // Without location permission no task starts, and neither SUCCESS nor FAILURE runs; a
        // toast appears only when the platform says a rationale should be shown.
        if (DrabelioActivity.CurrentActivity.HasPermissionFor(Manifest.Permission.AccessFineLocation))
        {
            Recview.Manager.Start(GpsStart, GpsDone);
        }
        else if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation)) 
        {
            MessageBox.Toast(Lanlavo.Locale.Res.MappingServicesUnavailable + "\n" 
                           + Lanlavo.Locale.Res.PermissionNeeded, ShowMessage.ToastLengthLong);
        }
    }

    /// <summary>
    /// Receives each fix from the GPS and writes it to the fields named by the attributes; fields
    /// whose attribute is empty are left untouched.
    /// </summary>
    private void GpsData(double latitude, double longitude, int accuracy)
    {
        if (Rec == null) 
        {
            Console.WriteLine("*** GpsData with Rec=null, abort");
            return;
        }
        Record rec = Rec.GetRecord();
        if (!string.IsNullOrEmpty(LocationName))
        {
            Field field = rec.Fields.Find(LocationName);
            string data = "";
            // The combined location is latitude and longitude joined by the app's number
            // separator, each in DataFormat.
            if (accuracy >= 0) data = latitude.ToString(DataFormat) + Global.Constants.NumberSeparator + longitude.ToString(DataFormat);
            Rec.Set(field, data);
        }
        if (!string.IsNullOrEmpty(LatitudeName))
        {
            Field field = rec.Fields.Find(LatitudeName);
            string data = "";
            if (accuracy >= 0) data = latitude.ToString(DataFormat);
            Rec.Set(field, data);
        }
        if (!string.IsNullOrEmpty(LongitudeName))
        {
            Field field = rec.Fields.Find(LongitudeName);
            string data = "";
            if (accuracy >= 0) data = longitude.ToString(DataFormat);
            Rec.Set(field, data);
        }
        if (!string.IsNullOrEmpty(AccuracyName))
        {
            Field field = rec.Fields.Find(AccuracyName);
            string data = "";
            if (accuracy >= 0) data = accuracy.ToString();
            Rec.Set(field, data);
        }
        // A fix counts as good when its accuracy is between 0 and DesiredAccuracy inclusive. For
        // example, with the default 100, an accuracy of 35 stops the GPS and ends the wait, while
        // 150 is written to the fields but listening continues.
        if (accuracy >= 0 && accuracy <= DesiredAccuracy)
        {
            GPS.Instance.Stop();
            GoodData = true;
        }
    }

    /// <summary>
    /// Runs on the task: starts the GPS with GpsData as the callback and polls every 200 ms until a
    /// good fix, cancellation or the timeout.
    /// </summary>
    private Object GpsStart(TaskInstance task)
    {
        try
        {
            int count;
            task.Init("Get GPS location", Timeout);
            GPS.Instance.Start(GpsData);
            count = 0;
            task.Subtitle = "Waiting...";
            while (count < (Timeout * TimerDelta) && !GoodData && !task.Cancelled)
            {
                count++;
                // Progress is in whole seconds, matching the maximum of Timeout passed to Init;
                // for example, tick 12 shows 2.
                task.Value = ((int)count / TimerDelta);
                System.Threading.Tasks.Task.Delay(200).Wait();
            }
        }
        catch (Exception ex) 
        {
            throw new Exception("Error waiting for GPS data", ex);
        }
        // The GPS is also stopped here, covering timeouts and cancellation, where GpsData never
        // stopped it.
        GPS.Instance.Stop();
        return null;
    }

    /// <summary>
    /// Completion callback: picks SUCCESS or FAILURE from GoodData, running FAILURE only when it
    /// has entries. Both receive the record view's recordset and the saved record.
    /// </summary>
    private void GpsDone(TaskInstance task)
    {
        if (Rec == null) return;
        if (GoodData) Success.Execute(Recview.Rset, Rec);
        else if (Failure.Count > 0) Failure.Execute(Recview.Rset, Rec);
        // Clearing Rec makes any later GpsData call, or a second GpsDone, return without touching
        // the record.
        Rec = null;
    }
}

/// <summary>
/// Computes a route between two coordinates and writes distance, time and directions back to the
/// record. Each end is read from the record, or taken from the current position when that end is
/// not configured.
/// </summary>
public class GetRoute : FunctionBase
{
    string StartLocation;
    string StartLatitude;
    string StartLongitude;
    string EndLocation;
    string EndLatitude;
    string EndLongitude;
    int Timeout;
    string Distance;
    string Time;
    string Directions;
    bool GoodData;
    Coordinate Start;
    Coordinate End;
    IRecord Rec;
    /// <summary>
    /// Handle returned by the GPS route request, kept so RouteDone can stop the same request.
    /// </summary>
    object RouteRequest;
    const int TimerDelta = 5; // 200ms

    public FunctionList Success { get; private set; }
    public FunctionList Failure { get; private set; }

    public GetRoute(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        StartLocation = xml["startlocation"];
        StartLatitude = xml["startlatitude"];
        StartLongitude = xml["startlongitude"];
        EndLocation = xml["endlocation"];
        EndLatitude = xml["endlatitude"];
        EndLongitude = xml["endlongitude"];
        Timeout = xml.Int("timeout", 5);
        Distance = xml["routedistance"];
        Time = xml["routetime"];
        Directions = xml["routedirections"];
        Success = new FunctionList(xml, "SUCCESS", control, recview, listview_obj, listview);
        Failure = new FunctionList(xml, "FAILURE", control, recview, listview_obj, listview);

    }

    /// <summary>
    /// With permission, it resolves both ends on the calling thread, so a bad field value throws
    /// from Execute itself; it then starts the background task.
    /// </summary>
    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (DrabelioActivity.CurrentActivity.HasPermissionFor(Manifest.Permission.AccessFineLocation))
        {
            Rec = rec;
            // Writes zero distance, zero time and empty directions to the configured fields as a
            // reset before the new route arrives.
            RouteCallback(0, 0, "");
            // Must follow the reset call, because RouteCallback always sets GoodData to true; in
            // the other order the wait loop would end at once and report success.
            GoodData = false;
            Record rec2 = Rec.GetRecord();
            try 
            {
                // An end is taken from a single location field, else from a latitude and longitude
                // pair. Naming only one of the pair is an error, and naming none leaves the end
                // null for RouteStart to fill from the GPS.
                if (!string.IsNullOrEmpty(StartLocation))
                {
                    Field field = rec2.Fields.Find(StartLocation);
                    string data = rec2.Str(field);
                    Start = new Coordinate(data);
                }
                else if (!string.IsNullOrEmpty(StartLatitude) && !string.IsNullOrEmpty(StartLongitude))
                {
                    Field field = rec2.Fields.Find(StartLatitude);
                    string data_lat = rec2.Str(field);
                    field = rec2.Fields.Find(StartLongitude);
                    string data_long = rec2.Str(field);
                    Start = new Coordinate(data_lat, data_long);
                }
                else if (!string.IsNullOrEmpty(StartLatitude)) throw new Exception("Missing longitude start field");
                else if (!string.IsNullOrEmpty(StartLongitude)) throw new Exception("Missing latitude start field");
                else Start = null;
            }
            catch (Exception ex)
            {
                // Any failure, including the missing-field errors above, is wrapped with a message
                // naming the start side.
                throw new Exception("Error getting start location", ex);
            }
            try 
            {
                if (!string.IsNullOrEmpty(EndLocation))
                {
                    Field field = rec2.Fields.Find(EndLocation);
                    string data = rec2.Str(field);
                    End = new Coordinate(data);
                }
                else if (!string.IsNullOrEmpty(EndLatitude) && !string.IsNullOrEmpty(EndLongitude))
                {
                    Field field = rec2.Fields.Find(EndLatitude);
                    string data_lat = rec2.Str(field);
                    field = rec2.Fields.Find(EndLongitude);
                    string data_long = rec2.Str(field);
                    End = new Coordinate(data_lat, data_long);
                }
                else if (!string.IsNullOrEmpty(EndLatitude)) throw new Exception("Missing longitude end field");
                else if (!string.IsNullOrEmpty(EndLongitude)) throw new Exception("Missing latitude end field");
                else End = null;
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting end location", ex);
            }
            Recview.Manager.Start(RouteStart, RouteDone);
        }
        else
        {
            GoodData = false;
            if (DrabelioActivity.CurrentActivity.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessFineLocation)) 
            {
                MessageBox.Toast(Lanlavo.Locale.Res.MappingServicesUnavailable + "\n" 
                               + Lanlavo.Locale.Res.PermissionNeeded, ShowMessage.ToastLengthLong);
            }
        }        
    }

    /// <summary>
    /// Route result callback: a string field gets formatted text, and any other field gets the raw
    /// number.
    /// </summary>
    private void RouteCallback(int distance, int time, string directions)
    {
        if (Rec == null) 
        {
            Console.WriteLine("*** RouteCallback with Rec=null, abort");
            return;
        }
        Record rec = Rec.GetRecord();
        if (!string.IsNullOrEmpty(Distance))
        {
            Field field = rec.Fields.Find(Distance);
            if (field.Datatype == Field.DatatypeEnum.DATATYPE_STRING) Rec.Set(field, Global.Constants.Distance(distance));
            else Rec.Set(field, distance);
        }
        if (!string.IsNullOrEmpty(Time))
        {
            Field field = rec.Fields.Find(Time);
            // Time is taken as seconds; for example, 3725 becomes 1:02:05 through the general
            // short TimeSpan format.
            if (field.Datatype == Field.DatatypeEnum.DATATYPE_STRING) Rec.Set(field, new TimeSpan(0, 0, time).ToString("g"));
            else Rec.Set(field, time);
        }
        if (!string.IsNullOrEmpty(Directions))
        {
            Field field = rec.Fields.Find(Directions);
            Rec.Set(field, directions);
        }
        // Any callback, including the reset from Execute, marks the data as good.
        GoodData = true;
    }

    /// <summary>
    /// Fills missing ends from the GPS and checks both ends are within -90..90 latitude and
    /// -180..180 longitude. It then requests the route and polls until the callback arrives, the
    /// task is cancelled or the timeout passes.
    /// </summary>
    private Object RouteStart(TaskInstance task)
    {
        try
        {
            task.Init("Get route", Timeout);
            if (Start == null)
            {
                double latitude, longitude;
                // A null end is replaced by a current-position lookup, and failing to get one
                // aborts the task with an exception.
                if(!GPS.Instance.GetModal(out latitude, out longitude, 15)) throw new Exception("Failed to get current location");
                Start = new Coordinate(latitude, longitude, 0);
            }
            if (End == null)
            {
                double latitude, longitude;
                if(!GPS.Instance.GetModal(out latitude, out longitude, 15)) throw new Exception("Failed to get current location");
                End = new Coordinate(latitude, longitude, 0);
            }
            if (Start.Latitude < -90 || Start.Latitude > 90) throw new Exception("Invalid start latitude: " + Start.Latitude);
            if (Start.Longitude < -180 || Start.Longitude > 180) throw new Exception("Invalid start longitude: " + Start.Longitude);
            if (End.Latitude < -90 || End.Latitude > 90) throw new Exception("Invalid end latitude: " + End.Latitude);
            if (End.Longitude < -180 || End.Longitude > 180) throw new Exception("Invalid end longitude: " + End.Longitude);
            
            // Keeping the returned handle in RouteRequest lets RouteDone stop it whether or not
            // the route arrived.
            RouteRequest = GPS.Instance.RouteStart(Start, End, RouteCallback);
            int count = 0;
            task.Subtitle = "Waiting...";
            // Reaching the timeout is not an exception: the loop simply ends, and RouteDone
            // reports failure through GoodData.
            while (count < (Timeout * TimerDelta) && !GoodData && !task.Cancelled)
            {
                count++;
                task.Value = ((int)count / TimerDelta);
                System.Threading.Tasks.Task.Delay(200).Wait();
            }
        }
        catch (Exception ex) 
        {
            throw new Exception("GetRoute: Error waiting for route", ex);
        }
        return null;
    }

    private void RouteDone(TaskInstance task)
    {
        // The request is stopped before the Rec check, so it is released even when there is no
        // record to update.
        GPS.Instance.RouteStop(RouteRequest);
        RouteRequest = null;
        if (Rec == null) return;
        if (GoodData) Success.Execute(Recview.Rset, Rec);
        else if (Failure.Count > 0) Failure.Execute(Recview.Rset, Rec);
        Rec = null;
    }

}

/// <summary>
/// Opens a map for a location read from the record, or for an address built from several fields,
/// with Route passed through as a flag.
/// </summary>
public class ShowMap : FunctionBase
{
    string LocationName;
    string LatitudeName;
    string LongitudeName;
    string GeocodeList;
    bool Route;

    public ShowMap(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        LocationName = xml["location"];
        LatitudeName = xml["latitude"];
        LongitudeName = xml["longitude"];
        GeocodeList = xml["geocode"];
        Route = xml.Bool("route");
    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        // The other record, when given, is the data source in place of the current one.
        if (other_rec != null) rec = other_rec;
        if (rec == null) throw new Exception("ShowMap: No record found for data");
        Record rec2 = rec.GetRecord();
        string url_data = null;
        if (!string.IsNullOrEmpty(LocationName))
        {
            Coordinate coordinate = new Coordinate(rec2.Str(LocationName));
            // Invariant culture keeps the decimal point a dot whatever the device locale, and the
            // comma is then encoded; for example, 48.85 and 2.35 give 48.85%2C2.35.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
            url_data = System.Net.WebUtility.UrlEncode(coordinate.Latitude.ToString(culture) + "," + coordinate.Longitude.ToString(culture));
        }
        else if (!string.IsNullOrEmpty(LatitudeName) && !string.IsNullOrEmpty(LongitudeName))
        {
            Coordinate coordinate = new Coordinate(rec2.Str(LatitudeName), rec2.Str(LongitudeName));
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
            url_data = System.Net.WebUtility.UrlEncode(coordinate.Latitude.ToString(culture) + "," + coordinate.Longitude.ToString(culture));
        }
        else if (!string.IsNullOrEmpty(GeocodeList))
        {
            // Each non-empty field of the geocode list is URL-encoded and followed by '+'. For
            // example, '10 Main St' and 'Springfield' give 10+Main+St+Springfield once the last
            // '+' is trimmed.
            foreach (Field field in rec2.Table.Fields.GetList(GeocodeList))
            {
                string value = rec2.Str(field);
                if (!string.IsNullOrEmpty(value)) url_data += System.Net.WebUtility.UrlEncode(value) + "+";
            }
            if (!string.IsNullOrEmpty(url_data) && url_data.EndsWith("+")) url_data = url_data.Substring(0, url_data.Length-1);
        }
        // A blank result from any source, including a geocode list whose fields are all empty,
        // stops with an error before the map is opened.
        if (string.IsNullOrEmpty(url_data)) throw new Exception("Location values are blank");
        External.ShowMap(url_data, Route);
    }
}

/// <summary>
/// Opens an email with recipient, subject, body and an optional attachment, filled from the record
/// when there is one.
/// </summary>
public class SendEmail : FunctionBase
{
    string To;
    string Subject;
    string Message;
    string AttachedFile;

    public SendEmail(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        To = xml["to"];
        Subject = xml["subject"];
        Message = xml["message"];
        //Ambiguous when including \ in message
        Message = Message.Replace("\\r\\n", "\r\n");
        Message = Message.Replace("\\r", "\r\n");
        Message = Message.Replace("\\n", "\r\n");
        AttachedFile = xml["attachedfile"];
    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (other_rec != null) rec = other_rec;
        string fullpath;
        if (rec != null)
        {
            Record rec2 = rec.GetRecord();
            string to = rec2.InsertValues(To, true, false);
            string subject = rec2.InsertValues(Subject, true, false);
            string message = rec2.InsertValues(Message, true, false);
            string attachfile = null;
            if (!string.IsNullOrEmpty(AttachedFile))
            {
                attachfile = rec2.InsertValues(AttachedFile, true, false);
                // The attachment path is resolved under the home path; Path.Combine returns the
                // second part as it is when that part is already rooted.
                attachfile = System.IO.Path.Combine(Global.Constants.HomePath, attachfile);
            }
            External.SendEmail(to, subject, message, attachfile);
        }
        else
        {
            // Without a record, the attribute texts are used unfilled.
            fullpath = null;
            if (!string.IsNullOrEmpty(AttachedFile))
            {
                fullpath = System.IO.Path.Combine(Global.Constants.HomePath, AttachedFile);
            }
            External.SendEmail(To, Subject, Message, fullpath);
        }
    }
}

/// <summary>
/// Opens a PDF or image file for editing and runs ONCOMPLETE when the editor reports it has
/// finished.
/// </summary>
public class FileEdit : FunctionBase
{
    string FileName;
    /// <summary>
    /// Execute's arguments are kept here so that EditOnComplete, called later by the editor, can
    /// run ONCOMPLETE with the same context.
    /// </summary>
    Recordset rset;
    IRecord rec;
    Recordset other_set;
    IRecord other_rec;

    public FunctionList OnComplete { get; private set; }

    public FileEdit(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        FileName = xml["filename"];
        OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        // These are saved before rec is swapped for other_rec, so ONCOMPLETE gets the caller's
        // original current record.
        this.rset = rset;
        this.rec = rec;
        this.other_set = other_set;
        this.other_rec = other_rec;         
        string fname = null;
        if (other_rec != null) rec = other_rec;
        // Without a record the name is used as written. With a record, an empty filename attribute
        // leaves fname null, which ends in the exception below.
        if (rec == null) fname = FileName;
        else
        {
            Record rec2 = rec.GetRecord();            
            if (!string.IsNullOrEmpty(FileName))
            {
                fname = rec2.InsertValues(FileName, true, false);
            }
        }
        if (fname != null) {
            // Names not already under the home path are placed under it; the prefix test uses a
            // culture-sensitive comparison.
            if (!fname.StartsWith(Global.Constants.HomePath, StringComparison.CurrentCulture))
            {
                fname = System.IO.Path.Combine(Global.Constants.HomePath, fname);
            }
            EditFile(fname);
        }
        else
        {
            throw new Exception("File '" + FileName + "' is not valid for editing");
        }
    }

    public void EditOnComplete()
    {
        if (OnComplete != null) OnComplete.Execute(rset, rec, other_set, other_rec);
    }

    /// <summary>
    /// Chooses the editor by lowercased extension, and any other extension throws. Both editors are
    /// given EditOnComplete as their completion callback.
    /// </summary>
    public void EditFile(string filename)
    {
        string ext = System.IO.Path.GetExtension(filename).ToLower();
        Controls.FileEditor editor = null;
        if (ext == ".pdf")
        {
            editor = Lanlavo.Common.PlatformPdfEditorBuilder.Build(null, filename, OnEditComplete: new Controls.FileEditor.OnCompleteFunc(EditOnComplete));
        }
        // An image opens in the markup editor, which saves back into the file.
        else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif")
        {
            // The image is read fully into memory before editing, and the save action overwrites
            // the same file with the edited bytes.
            editor = new Controls.ImageEditor(null, System.IO.Path.GetFileName(filename), System.IO.File.ReadAllBytes(filename),
                data => System.IO.File.WriteAllBytes(filename, data), new Controls.FileEditor.OnCompleteFunc(EditOnComplete));
        }
        else if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".gif") throw new Exception("File '"+filename+"' is not supported for editing");
        if (editor != null) editor.Edit();
   }
}

/// <summary>
/// Opens a URL, filling placeholders from the record when one is available.
/// </summary>
public class ShowUrl : FunctionBase
{
    string Url;
    bool NoEncode;

    public ShowUrl(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        Url = xml["url"];
        NoEncode = xml.Bool("noencode");
    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (other_rec != null) rec = other_rec;
        if (rec != null)
        {
            Record rec2 = rec.GetRecord();
            bool no_encode = NoEncode;
            // A URL that starts with a brace is treated as needing no encoding even when noencode
            // is off. The flag passed to InsertValues is the inverse of no_encode.
            if (!no_encode && Url.StartsWith("{")) no_encode = true;
            External.ShowUrl(rec2.InsertValues(Url, true, !no_encode));
        }
        else
        {
            // Without a record, the URL is opened exactly as configured.
            External.ShowUrl(Url);
        }
    }
}

/// <summary>
/// Asks the owning window to run a named script, passing a record, a tab name and field values
/// filled from the record.
/// </summary>
public class RunScript : FunctionBase
{
    string Script;
    string Record;
    string TabName;
    StringMap Values;

    public RunScript(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
    : base(xml, control, recview, listview_obj, listview)
    {
        Script = xml["script"];
        Record = xml["record"];
        TabName = xml["tabname"];
        Values = new StringMap();
        // FIELD children become name/data pairs. Entries missing either part are skipped, and for
        // a repeated name the first one is kept.
        foreach (XmlNode field_xml in xml.GetChildren("FIELD"))
        {
            string name = field_xml["name"];
            string data = field_xml["data"];
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(data) && !Values.ContainsKey(name))
            {
                 Values.Add(name, data);
            }
        }
    }

    public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
    {
        if (other_rec != null) rec = other_rec;
        string script = Script;
        string record = Record;
        string tabname = TabName;
        StringMap values = new StringMap();
        if (rec != null)
        {
            Record rec2 = rec.GetRecord();
            // Script, record and tab name are filled with the four-argument InsertValues, while
            // the field data below uses the three-argument form.
            script = rec2.InsertValues(Script, true, false, false);
            record = rec2.InsertValues(Record, true, false, false);
            tabname = rec2.InsertValues(TabName, true, false, false);
            if (Values.Count > 0)
            {
                foreach (KeyValuePair<string, string> pair in Values)
                {
                    string data = rec2.InsertValues(pair.Value, false, false);
                    // Each filled value then goes through the connection's ConvertSpecial, and
                    // values that come out empty are left out of the map.
                    data = rec2.Table.Conn.ConvertSpecial(null, data, false);
                    if (!string.IsNullOrEmpty(data)) values.Add(pair.Key, data);
                }
            }
        }
        else
        {
            // Without a record, the configured values are copied unchanged.
            foreach (KeyValuePair<string, string> pair in Values)
            {
                values.Add(pair.Key, pair.Value);
            }
        }
        // An empty map is passed on as null.
        if (values != null && values.Count == 0) values = null;
        // The call is queued with BeginSafeInvoke on the record view's window when there is one,
        // else on the list view's window; the delegates capture the locals computed above.
        if (Recview != null) Recview.Window.BeginSafeInvoke(delegate() {
            Recview.Window.RunScript(script, record, tabname, values);
        });
        else Listview.Window.BeginSafeInvoke(delegate() {
            Listview.Window.RunScript(script, record, tabname, values); ;
        });
   }
}

}
