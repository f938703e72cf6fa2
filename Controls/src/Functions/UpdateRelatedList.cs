/*
 * Finds a related list on the record view by recordset name or related name and tells it to
 * update, passing true and the ONCOMPLETE functions. Only a record view is required, not a
 * listview.
 */
using System.Collections.Generic;
using Cache;
using Common;
using MessageBox = UI.MessageBox;
using XmlLib;
using static Recview.RScript;

namespace Functions
{
	public class UpdateRelatedList : FunctionBase
	{
		private string relatedname;
		public FunctionList OnComplete { get; private set; }
		public UpdateRelatedList(XmlNode xml, RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			relatedname = xml["related"];
			OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
		}
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (Recview == null)
			{
				throw new System.Exception("No recview found");
			}
			List<RelatedList> flds = Recview.FindObjects<RelatedList>(false);
			RelatedList found_fld = null;
			foreach (RelatedList f in flds)
			{
				// Disabled lists qualify unless SkipDisabled is set on the record view.
				if (f.DisableState() == DisableEnum.Enabled || !Recview.SkipDisabled)
				{
					if (f.RecordsetName == relatedname || f.RelatedName == relatedname)
					{
						// The first match is kept, so a later list sharing the name is never
						// updated.
						if (found_fld == null)
						{
							found_fld = f;
						}
					}
				}
			}
			if (found_fld != null)
			{
				// ONCOMPLETE is handed to the related list, which decides when it runs.
				found_fld.Update(true, OnComplete);
				return;
			}
			throw new System.Exception("Related list '" + relatedname + "' not found");
		}
	}
}
