/*
 * Moves the recview to the record after the current one, following the order of the recordset's
 * key array. When the current record has unsaved changes, the user is asked first. If required
 * values are present they may cancel, save or not save; otherwise they may only cancel or discard.
 * The move happens only after the chosen action, inside a Catch wrapper, and Cancel leaves the
 * current record in place.
 */
using System;

using Cache;
using static Recview.RScript;
using static Listview.LScript;

using static UI.MessageBox;
using Lanlavo.Locale;

namespace Functions
{
    public class MoveToNextRecord : FunctionBase
    {
        public MoveToNextRecord(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        { }

        public override void Execute(Cache.Recordset rset, IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (other_set == null)
                other_set = rset;
            if (other_rec == null)
                other_rec = rec;

            Record currentRecord = rec.GetRecord();

            // Computed before any prompt and captured by the dialog callbacks, so the move uses
            // the position found here.
            int nextIndex = FindNextIndex(currentRecord, rset);

            // Example: with five keys and the current record at index 4, the next index is 5, so
            // an error is shown and nothing moves. A key missing from the array yields -1 + 1 = 0,
            // which moves to the first record.
            if(nextIndex >= rset.Keys.Length)
            {
                Show(Res.ErrCannotMoveNext);
                return;
            }

            if (currentRecord.HasChanged)
            {
                if (Recview.CheckRequired(out _, out _, out _))
                {
                    string[] changedFields = currentRecord.ChangedFields();
                    string message = "";
                    // Lists at most three changed field names; with A, B, C, D the text becomes a
                    // new line followed by (A, B, C...).
                    if (changedFields != null && changedFields.Length > 0)
                    {
                        message = "\n(";
                        int maxFields = 3;
                        for (int i = 0; i < maxFields && i < changedFields.Length; i++)
                        {
                            if (i > 0)
                                message += ", ";
                            message += changedFields[i];
                        }
                        if (changedFields.Length > maxFields)
                            message += "...";
                        message += ")";
                    }

                    Ask(Res.DlgRecordChanged, Res.DlgChangedMsg + message,
                        new[] { Res.ButtonCancel, Res.ButtonSave, Res.DlgDontSave },
                        (int button) =>
                        {
                            // Button indexes follow the array order above: 0 Cancel, 1 Save, 2 the
                            // don't-save choice.
                            if (button == 0) // Cancel
                            {
                            }
                            else if (button == 1) // Save
                            {
                                Catch(() =>
                                {
                                    // Save runs before the move so the changes are stored first;
                                    // an exception from Save skips the move.
                                    Recview.Save();
                                    MoveToNext(nextIndex, rset);
                                });
                            }
                            else if (button == 2) // Undo
                            {
                                Catch(() =>
                                {
                                    Recview.Restore();
                                    MoveToNext(nextIndex, rset);
                                });
                            }
                        });
                }
                else
                {
                    Ask(Res.ErrMissingRequiredValues, Res.DlgDiscardRecordChanges, new[] { Res.ButtonCancel, Res.ButtonDiscard }, (int button) =>
                    {
                        if (button == 0) // Cancel
                        {
                        }
                        else if (button == 1) // Discard
                        {
                            Catch(() =>
                            {
                                Recview.Restore();
                                MoveToNext(nextIndex, rset);
                            });
                        }
                    });
                }
            }
            else
            {
                MoveToNext(nextIndex, rset);
            }
        }

        private int FindNextIndex(Record currentRecord, Recordset rset)
        {
            int currentIndex = Array.IndexOf(rset.Keys, currentRecord.Key);
            int nextIndex = currentIndex + 1;

            return nextIndex;
        }

        private void MoveToNext(int nextIndex, Recordset rset)
        {
            // Expects an index already checked against the key array length; the record is fetched
            // by key and shown in the window.
            string nextKey = rset.Keys[nextIndex];
            Record nextRecord = rset.GetRecord(nextKey);
            Recview.Window.MoveToRecord(nextRecord);
        }
    }
}
