/*
 * Looks up a related list on the record view by recordset name or related name and refreshes it.
 * It throws when the record view, the listview or a matching list is missing.
 */
using System.Collections.Generic;
using Cache;
using Common;
using MessageBox = UI.MessageBox;
using XmlLib;
using static Recview.RScript;

namespace Functions
{
	public class RefreshRelatedList : FunctionBase
	{
		private string relatedname;
		
		public RefreshRelatedList(XmlNode xml, RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			relatedname = xml["related"];
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview == null)
			{
				throw new System.Exception("No recview found");
			}
			if (Listview == null)
			{
				throw new System.Exception("No listview found");
			}
			List<RelatedList> flds = Recview.FindObjects<RelatedList>(false);
			RelatedList found_fld = null;
			foreach (RelatedList f in flds)
			{
				// A disabled list still counts as a match unless the record view's SkipDisabled is
				// set.
				if (f.DisableState() == DisableEnum.Enabled || !Recview.SkipDisabled)
				{
					if (f.RecordsetName == relatedname || f.RelatedName == relatedname)
					{
						// The first matching list wins; later lists with the same name are not
						// refreshed.
						if (found_fld == null)
						{
							found_fld = f;
						}
					}
				}
			}
			if (found_fld != null)
			{
				found_fld.Refresh();
				return;
			}
			throw new System.Exception("Related list '" + relatedname + "' not found");
		}
	}
}
