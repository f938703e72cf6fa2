/*
 * Checks that the record view's required fields are filled in. If any are missing, it moves the
 * scan target to the field the check reports and throws.
 */
using System;
using Cache;
using static Listview.LScript;
using XmlLib;
using Locale = Lanlavo.Locale;
using MessageBox = UI.MessageBox;
using static Recview.RScript;

namespace Functions
{
	public class CheckRequired : FunctionBase
	{
		public CheckRequired(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview == null)
			{
				throw new Exception("No recview found");
			}
			if (Listview == null)
			{
				throw new Exception("No listview found");
			}
			string missed;
			int count;
			RecviewField fld;
			// CheckRequired reports the missed values as text, a count and a field. Only the text
			// and the field are used here, and the text becomes the message of the inner
			// exception.
			if (!Recview.CheckRequired(out missed, out count, out fld))
			{
				if (fld != null)
				{
					Recview.SetScanTarget(fld);
				}
				throw new Exception("Missing required values", new Exception(missed));
			}
		}
	}
}
