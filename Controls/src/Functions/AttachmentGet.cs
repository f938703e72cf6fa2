/*
 * Copies a file stored in an attachment field out to a file in the home directory, then runs the
 * ONCOMPLETE functions. The attachment comes from the current record, or from the first record
 * that the SEARCH clause finds in another recordset when form and set are configured. NOTFOUND
 * runs when no record is available. If the attachment is not cached locally and download is
 * enabled, Execute hands the server fetch to the background task manager and GetAttachment runs
 * from its completion callback, so Execute can return before the file is written.
 */
using System;
using System.IO;
using XmlLib;
using Common;
using Cache;
using UI;
using Global;

namespace Functions
{
    public class AttachmentGet: FunctionBase
    {
        string Name;            // Local field name
        string Formname;        // Lookup form name
        string Setname;         // Lookup recordset name
        string Output;          // Output file name
        bool Download;          // Download the attachment from the server
        string Variable;        // Saves the output filename in a variable
        FunctionList OnComplete, NotFound;

        public AttachmentGet(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            // When localname is set it names the field on the current record and the form/set
            // lookup is skipped; otherwise name is read together with form and set.
            Name = xml["localname"];
            if (string.IsNullOrEmpty(Name))
            {
                Formname = xml["form"];
                Setname = xml["set"];
                Name = xml["name"];
            }
            Output = xml["output"];
            Download = xml.Bool("download");
            Variable = xml["variable"];
            // Turns the variable into a prefixed name, e.g. "outfile" becomes "%outfile", while
            // names already starting with % or & are kept; GetAttachment uses the prefix to choose
            // where the value is stored.
            if (!string.IsNullOrEmpty(Variable) && !Variable.StartsWith("%") && !Variable.StartsWith("&"))
                Variable = "%" + Variable;
            OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
            NotFound = new FunctionList(xml, "NOTFOUND", control, recview, listview_obj, listview);
        }
       
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                // Takes the connection from the record view first, then from either recordset; it
                // is only required for the form/set lookup.
                Conn conn = null;
                if (Recview != null)
                    conn = Recview.Conn;
                else if (rset != null)
                    conn = rset.Table.Conn;
                else if (other_set != null)
                    conn = other_set.Table.Conn;
                // Substitution and the callbacks below fall back to the current record when no
                // other record is given.
                if (other_rec == null)
                    other_rec = rec;
                Record attach_rec = rec != null ? rec.GetRecord() : null;

                // Form and set must be given together; giving only one of them throws instead of
                // falling back to the current record.
                if (!string.IsNullOrEmpty(Formname) && !string.IsNullOrEmpty(Setname))
                {
                    if (conn == null)
                        throw new Exception("No database connection found");
                    Recordset rset2 = conn.FindRecordset(Formname, Setname);
                    if (rset2 != null)
                        attach_rec = FindRecord(rset2, true, attach_rec);
                    else
                        throw new Exception("Undefined form/recordset " + Formname + "/" + Setname);
                }
                else if (!string.IsNullOrEmpty(Formname))
                    throw new Exception("Missing 'set' attribute (form=" + Formname + ")");
                else if (!string.IsNullOrEmpty(Setname))
                    throw new Exception("Missing 'form' attribute (set=" + Setname + ")");

                // Without a record there is nothing to read, so NOTFOUND runs instead of throwing.
                if (attach_rec == null)
                {
                    NotFound.Execute(rset, rec, other_set, other_rec);
                    return;
                }

                Field attach_field = attach_rec.Table.Fields.Find(Name);
                if (!attach_field.IsAttachment)
                    throw new Exception("Field '" + Name + "' is not an attachment field");
                if (!attach_rec.HasAttachment(attach_field))
                    throw new Exception("Field '" + Name + "' does not have an attached file");

                // The server fetch runs in the background, and GetAttachment only runs if that
                // task reports success; this method returns straight away.
                if (!attach_rec.IsAttachmentInCache(attach_field))
                {
                    if (!Download)
                        throw new Exception("Field '" + Name + "' has not loaded the attached file from the server");
                    (Recview != null ? Recview.Manager : Listview.Manager).StartProc(t =>
                    {
                        attach_rec.GetAttachmentFromServer(attach_field);
                    }, t =>
                    {
                        if (t.Success)
                        {
                            try
                            {
                                GetAttachment(attach_rec, attach_field, rset, rec, other_set, other_rec);
                            }
                            catch (Exception e)
                            {
                                throw new Exception("Failed to get attachment", e);
                            }
                        }
                    });
                    return;
                }
                GetAttachment(attach_rec, attach_field, rset, rec, other_set, other_rec);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get attachment", ex);
            }
        }

        /// <summary>
        /// Returns the first record in base_recordset that matches the SEARCH clause against rec,
        /// skipping rec itself, or null when no match remains. The database is only searched when
        /// use_db is true and the recordset has no temporary or changed records; otherwise the
        /// search runs without the database.
        /// </summary>
        public Record FindRecord(Recordset base_recordset, bool use_db, Record rec)
        {
            Record attach_rec = null;
            Table table = base_recordset.Table;

            if (use_db)
            {
                if (base_recordset.HasTemporary || base_recordset.HasChanged)
                    use_db = false;
            }

            // blank_match is true only when a SEARCH child exists and its no_blank_match attribute
            // reads false; a missing SEARCH child gives null, which compares unequal to false.
            bool blank_match = Xml.Child("SEARCH")?.Bool("no_blank_match") == false;
            TestClause clause = new TestClause(Xml.Child("SEARCH"), table, null, blank_match, false, true);
            Recordset match_list = base_recordset.Search(clause, rec != null ? rec.GetRecord() : null, use_db);
            // Removing rec's own key stops a record from matching itself when it lives in the
            // searched recordset.
            if (rec != null)
                match_list.RemoveKey(rec.Key);
            if (match_list.Count > 0)
                attach_rec = match_list[0];
            return attach_rec;
        }

        /// <summary>
        /// Works out the output name, optionally stores it in the variable, writes the attachment
        /// bytes under the home directory and then runs ONCOMPLETE.
        /// </summary>
        public void GetAttachment(Record attach_rec, Field attach_field, Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            Record cur_rec = other_rec != null ? other_rec.GetRecord() : null;
            string filename = attach_rec.Str(attach_field);
            byte[] data = attach_rec.Attachment(attach_field);
            string output;
            if (!string.IsNullOrEmpty(Output))
                output = Output;
            else
                output = filename;
            // Values from the current record are substituted into the name and special characters
            // are converted; without a record the name is used as configured.
            if (cur_rec != null)
            {
                output = cur_rec.InsertValues(output, false, false, false);
                output = cur_rec.Table.Conn.ConvertSpecial(null, output, false); // convert special characters
            }
            // Only the file-name part is kept, so a name that contains directories still lands
            // directly in the home directory, e.g. "docs/a.pdf" becomes "a.pdf".
            output = Path.GetFileName(output);
            string path = Path.Combine(Constants.HomePath, output);
            // Save the output filename in a variable
            if (!string.IsNullOrEmpty(Variable) && cur_rec != null)
            {
                // An & variable is stored on the current record and any other variable on its
                // table's connection; the value is the bare file name, not the full path.
                if (Variable.StartsWith("&"))
                    cur_rec.SetVariable(Variable, output);
                else
                    cur_rec.Table.Conn.SetVariable(Variable, output);
            }
            File.WriteAllBytes(path, data);
            OnComplete.Execute(rset, rec, other_set, other_rec);
        }
    }
}
