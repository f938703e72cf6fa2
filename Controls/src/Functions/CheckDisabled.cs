/*
 * Makes the record view re-evaluate which of its fields are disabled, passing true. It throws when
 * there is no record view, as happens when it is called from a listview window.
 */
using System;
using Cache;
using static Listview.LScript;
using XmlLib;
using static Recview.RScript;

namespace Functions
{
	public class CheckDisabled : FunctionBase
	{
		public CheckDisabled(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview == null)
			{
				throw new Exception("CheckDisabled can't be called from a listview window");
			}
			Recview.CheckDisabled(true);
		}
	}
}
