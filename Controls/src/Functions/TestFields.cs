/*
 * Chooses between two function lists by evaluating the IF child as a test clause on the current
 * record against an other record. The IF node is read once at construction, while the clause
 * itself is built anew on each Execute call.
 */
using System;
using System.Xml;

using Cache;
using Common;
using static Recview.RScript;

namespace Functions
{
    /// <summary>
    /// Runs THEN when the IF clause holds for the current record, otherwise ELSE.
    /// </summary>
    public class TestFields: FunctionBase
    {
        XmlLib.XmlNode Test;
        FunctionList OnThen;
        FunctionList OnElse;

		public TestFields(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
		{
            // A missing IF child makes script loading fail here rather than at run time.
            Test = xml.Child("IF");
            if (Test == null)
                throw new Exception("Missing IF clause for TestFields function");

            OnThen = new FunctionList(xml, "THEN", control, recview, listview_obj, listview);
            OnElse = new FunctionList(xml, "ELSE", control, recview, listview_obj, listview);
        }

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
            if (other_rec == null)
                other_rec = rec;

            Table table = rec.GetRecord().Table;
            // The clause is built from the record's own table, so field names in IF resolve
            // against that table.
            TestClause test = new TestClause(Test, table, null, false, true, true);

            // Without an other record, the record is tested against itself.
            bool state = rec.GetRecord().Test(test, other_rec.GetRecord());
            // Both branches receive the defaulted other record, while other_set passes through
            // unchanged and may still be null.
            if (state)
                OnThen.Execute(rset, rec, other_set, other_rec);
            else
                OnElse.Execute(rset, rec, other_set, other_rec);
        }
	}
}
