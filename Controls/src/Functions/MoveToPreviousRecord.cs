/*
 * Moves the recview to the record before the current one, using the position of its key in the
 * recordset's key array. Unsaved changes trigger a prompt. With required values filled, the user
 * picks cancel, save or don't save; without them, only cancel or discard. Saving or restoring
 * happens before the move, both inside Catch, and Cancel keeps the current record.
 */
using System;

using Cache;
using static Recview.RScript;
using static Listview.LScript;

using static UI.MessageBox;
using Lanlavo.Locale;

namespace Functions
{
    public class MoveToPreviousRecord : FunctionBase
    {
        public MoveToPreviousRecord(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        { }

        public override void Execute(Cache.Recordset rset, IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (other_set == null)
                other_set = rset;
            if (other_rec == null)
                other_rec = rec;

            Record currentRecord = rec.GetRecord();

            // Despite its name, FindNextIndex here returns the previous index, one less than the
            // current position.
            int nextIndex = FindNextIndex(currentRecord, rset);

            // Example: at index 0 the result is -1 and an error is shown. A key absent from the
            // array gives -1 - 1 = -2, which also stops here.
            if(nextIndex < 0)
            {
                Show(Res.ErrCannotMovePrevious);
                return;
            }

            if (currentRecord.HasChanged)
            {
                if (Recview.CheckRequired(out _, out _, out _))
                {
                    string[] changedFields = currentRecord.ChangedFields();
                    string message = "";
                    // The suffix names up to three changed fields and adds an ellipsis when there
                    // are more; with no changed fields it stays empty.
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
                            // Indexes match the order of the button array: 0 Cancel, 1 Save, 2
                            // don't save.
                            if (button == 0) // Cancel
                            {
                            }
                            else if (button == 1) // Save
                            {
                                Catch(() =>
                                {
                                    Recview.Save();
                                    MoveToPrevious(nextIndex, rset);
                                });
                            }
                            else if (button == 2) // Undo
                            {
                                Catch(() =>
                                {
                                    // Restore runs before the move; an exception from either call
                                    // goes to Catch and skips what follows.
                                    Recview.Restore();
                                    MoveToPrevious(nextIndex, rset);
                                });
                            }
                        });
                }
                else
                {
                    // Missing required values rule out saving, so only Cancel or Discard is
                    // offered.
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
                                MoveToPrevious(nextIndex, rset);
                            });
                        }
                    });
                }
            }
            else
            {
                MoveToPrevious(nextIndex, rset);
            }
        }

        private int FindNextIndex(Record currentRecord, Recordset rset)
        {
            int currentIndex = Array.IndexOf(rset.Keys, currentRecord.Key);
            int nextIndex = currentIndex - 1;

            return nextIndex;
        }

        private void MoveToPrevious(int nextIndex, Recordset rset)
        {
            // The index was checked to be zero or more before this runs, and it is below the
            // current position, so it lies within the key array.
            string nextKey = rset.Keys[nextIndex];
            Record nextRecord = rset.GetRecord(nextKey);

            Recview.Window.MoveToRecord(nextRecord);
        }
    }
}
