/*
 * Replaces the query of a named recordset in a named table. The new query is the option text,
 * first filled with values from the current record and then passed through the listview
 * connection's ConvertSpecial.
 */
using System;
using XmlLib;
using static Listview.LScript;
using Cache;
using static Recview.RScript;
using MessageBox = UI.MessageBox;
using Recview;

namespace Functions
{
	public class ChangeQuery : FunctionBase
	{
		private string Form;
		private string Name;
		private string Option;
		
		public ChangeQuery(XmlNode xml, RecviewObj control, Recview.RScript recview, ListviewObj listview_obj, Listview.LScript listview)
			: base(xml, control, recview, listview_obj, listview)
		{
			Form = xml.Str("form");
			Name = xml.Str("name");
			// Option falls back to an empty string when the attribute gives null, so ChangeQuery
			// receives an empty query rather than null.
			Option = xml.Str("option") ?? "";
		}
		
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (other_rec == null)
			{
                // Fall back to the main record when no other record is given.
                other_rec = rec;
			}
			// Both lookups throw instead of returning quietly, so a wrong form or recordset name
			// surfaces as an error to the caller.
			if (!Listview.Conn.HasTable(Form))
			{
				throw new Exception("Unknown table '" + Form + "'");
			}
			Table table = Listview.Conn.GetTable(Form, null);
			if (!table.HasRecordset(Name))
			{
				throw new Exception("Unknown recordset '" + Name + "' in table '" + Form + "'");
			}
			Recordset rs = table.GetRecordset(Name);
			String query = Option;
			if (other_rec != null)
			{
				// Record values are substituted first and ConvertSpecial runs on the result. With
				// no record at all, the raw option text goes straight to ConvertSpecial.
				query = other_rec.GetRecord().InsertValues(query, true, false, false);
			}
			query = Listview.Conn.ConvertSpecial(null, query, false);
			rs.ChangeQuery(query);
		}
	}
}
