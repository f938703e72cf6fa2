/*
 * Runs the named validation rule across the fields the record view returns. Each field's Validate
 * entries whose rule name matches are tested against the record. A failing error entry jumps to
 * the field and throws; a failing warning entry jumps, shows its message and lets the checks
 * continue. Success feedback appears only when no warning fired.
 */
using UI;
using Cache;
using static Recview.RScript;
using Recview;
using System.Collections.Generic;

namespace Functions
{
    public class ValidateRecord : FunctionBase
    {
        private string RuleName;
        private string SuccessMsg;
        private bool SuccessTone;
        private string AudioFile;

        public ValidateRecord(XmlLib.XmlNode xml, RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            RuleName = xml["name"];
            SuccessMsg = xml["successmsg"];
            SuccessTone = xml.Bool("successtone");
            AudioFile = xml["audiofile"];
        }

        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (Recview == null)
            {
                throw new System.Exception("No recview found");
            }
            bool warning_tripped = false;
            if(other_rec == null)
            {
                other_rec = rec;
            }
            Record full_rec = Recview.GetRecord();
            Record new_rec = Recview.GetRecord();
            // Fields are visited in FindAllFields order, which sets the order of the jumps and
            // messages.
            List<RecviewField> field_list = Recview.FindAllFields(false);
            foreach (RecviewField f in field_list)
            {
                if (f.Validate != null)
                {
                    foreach (Validate i in f.Validate)
                    {
                        // Rule names must match exactly, including case, for an entry to be
                        // tested.
                        if (i.RuleName.Equals(RuleName))
                        {
                            if (!full_rec.Test(i.Test, new_rec))
                            {
                                
                                string failed_field = f.Field.Name;
                                // The jump goes to JumpFieldOverride when it is set, otherwise to
                                // the failing field's own name.
                                if (!string.IsNullOrEmpty(i.JumpFieldOverride))
                                {
                                    failed_field = i.JumpFieldOverride;
                                }
                                // The jump happens before the message or exception, for warnings
                                // and errors alike.
                                JumpToField.Jump(failed_field, Recview);
                                string out_message = i.Message;
                                if (string.IsNullOrEmpty(out_message))
                                {
                                    // Without a configured message, the text names the field's
                                    // label, for example "Validate failed on field Quantity".
                                    out_message = "Validate failed on field " + f.Field.Label;
                                }
                                // Warnings do not stop the loop, so several can each show a box.
                                // An error throws at the first failing error entry, after any
                                // earlier warnings have already been shown.
                                if (i.Warning)
                                {
                                    MessageBox.Show(out_message);
                                    warning_tripped = true;
                                }
                                else
                                {
                                    throw new System.Exception(out_message);
                                }
                            }
                        }
                    }
                }
            }         
            // Any warning suppresses both the success message and the tone. With no failures,
            // SuccessMsg is shown if set, and when successtone is on, AudioFile is played if
            // given, otherwise the default tone.
            if (!warning_tripped)
            {
                if (!string.IsNullOrEmpty(SuccessMsg))
                {
                    MessageBox.Show(SuccessMsg);
                }
                if (SuccessTone)
                {
                    if (string.IsNullOrEmpty(AudioFile))
                    {
                        MessageBox.PlayTone();
                    }
                    else
                    {
                        MessageBox.PlayTone(AudioFile);
                    }
                }
            }
        }
    }
}
