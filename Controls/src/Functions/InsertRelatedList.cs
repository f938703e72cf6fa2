/*
 * Finds a related list on the record view by recordset name or related name and asks it to insert
 * a new entry. It passes along the noshow flag and the ONINSERT functions.
 */
using System.Collections.Generic;
using Cache;
using Common;
using MessageBox = UI.MessageBox;
using XmlLib;
using static Recview.RScript;

namespace Functions
{
	public class InsertRelatedList : FunctionBase
	{
		private string relatedname;
		private bool NoShow;
		public FunctionList OnInsert { get; private set; }
		public InsertRelatedList(XmlNode xml, RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			relatedname = xml["related"];
			NoShow = xml.Bool("noshow");
			// The ONINSERT child functions are parsed once here and handed to the related list on
			// every insert.
			OnInsert = new FunctionList(xml, "ONINSERT", control, recview, listview_obj, listview);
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
				// Disabled lists are skipped only when the record view's SkipDisabled is set;
				// otherwise every list found is a candidate.
				if (f.DisableState() == DisableEnum.Enabled || !Recview.SkipDisabled)
				{
					if (f.RecordsetName == relatedname || f.RelatedName == relatedname)
					{
						// Only the first match in FindObjects order is kept, so later lists with
						// the same name are ignored.
						if (found_fld == null)
						{
							found_fld = f;
						}
					}
				}
			}
			if (found_fld != null)
			{
				found_fld.Insert(NoShow, OnInsert);
				return;
			}
			// This is reached when no enabled or allowed list matched, including when the record
			// view has no related lists at all.
			throw new System.Exception("Related list '" + relatedname + "' not found");
		}
	}
}
