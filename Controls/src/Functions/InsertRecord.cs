/*
 * Starts adding a new record in the current listview window, as if its add button had been
 * clicked. It is refused whenever a record view is attached.
 */
using System;
using static Listview.LScript;
using UI;
using Cache;
using static Recview.RScript;

namespace Functions
{
	public class InsertRecord : FunctionBase
	{
		public InsertRecord(XmlLib.XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview != null)
			{
				throw new Exception("InsertRecord can only be called from a listview window");
			}
			// The add handler is called with null sender and arguments, so it must not depend on
			// them.
			Listview.Window.BeginSafeInvoke(delegate() {
				Listview.Window.Current.AddClicked(null, null);
			});
		}
	}
}
