/*
 * Refreshes the record view's window when there is one, otherwise the listview's window. The
 * record view takes priority even when both exist, and with neither window the call throws.
 */
using System;
using static Listview.LScript;
using UI;
using Cache;
using static Recview.RScript;

namespace Functions
{
	public class Refresh : FunctionBase
	{
		public Refresh(XmlLib.XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview != null && Recview.Window != null)
			{
				Recview.Window.Refresh();
			}
			else if (Listview != null && Listview.Window != null)
			{
				Listview.Window.Refresh();
			}
			else
			{
				throw new Exception("No listview or recview found");
			}
		}
	}
}
