/*
 * Closes the window that hosts the current recview, or the listview's window when there is no
 * recview, but only once that side's manager check passes. The close call is posted to the UI
 * thread and carries the noclosemsg flag read from the XML.
 */
using System;
using System.Xml;

namespace Functions
{
    public class Close : FunctionBase
    {
        bool NoCloseMsg;

        public Close (XmlLib.XmlNode xml, Recview.RScript.RecviewObj control,
            Recview.RScript recview, Listview.LScript.ListviewObj listview_obj,
            Listview.LScript listview)
            : base (xml, control, recview, listview_obj, listview)
        {
            // Read once at construction from the noclosemsg attribute and passed unchanged to
            // Window.Close.
            NoCloseMsg = xml.Bool("noclosemsg");
        }

        public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
        {
            if (Recview == null && Listview == null)
            {
                if (Recview == null)
                    throw new Exception("No recview found");
                else
                    throw new Exception("No listview found");
            }

            // Don't close fragment if data not saved
            if (Recview == null)
            {
                if (!Listview.Manager.Check())
                    return;
            }
            else
            {
                if (!Recview.Manager.Check())
                    return;
            }

            // The recview window wins when both exist. The listview window is used only when the
            // recview or its window is null, and nothing is closed when neither window exists.
            if (Recview != null && Recview.Window != null)
            {
                UI.ViewExtensions.BeginSafeInvoke((UI.DrabelioFragment)Recview.Window, () =>
                 {
                     Recview.Window.Close(NoCloseMsg);
                });
            }
            else if (Listview != null && Listview.Window != null)
            {
                UI.ViewExtensions.BeginSafeInvoke((UI.DrabelioFragment)Listview.Window, () =>
                {
                    Listview.Window.Close(NoCloseMsg);
                });
            }
        }
    }
}
