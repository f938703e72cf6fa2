/*
 * Makes each READONLY child's field read-only or editable on the given record by running that
 * child's test against the record and other_rec, which is the record itself when none is given.
 */
using System.Collections.Generic;
using System.Xml;

using Cache;
using Recview;
using Common;

namespace Functions
{
    public class SetFieldReadOnly : FunctionBase
    {
        List<FieldNode> Fields = new List<FieldNode>();

        public SetFieldReadOnly(XmlLib.XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            foreach (XmlLib.XmlNode node in xml.GetChildren("READONLY"))
                Fields.Add(new FieldNode(node));
        }

        public override void Execute(Cache.Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            if (other_rec == null)
                other_rec = rec;

            foreach (FieldNode node in Fields)
            {
                // The table is taken from the record on each pass, so field names resolve against
                // the record's own table.
                Table table = rec.GetRecord().Table;
                Cache.Field field = table.Fields.Find(node.Name);

                TestClause test = new TestClause(node.Test, table, null, false, true, true);

                bool state = rec.GetRecord().Test(test, other_rec.GetRecord());

                // A passing test inverts the default: with default true, a pass makes the field
                // editable and a failure leaves it read-only.
                if (!state)
                    state = node.DefaultState;
                else
                    state = !node.DefaultState;

                rec.SetReadOnly(field, state);
            }
        }

        class FieldNode
        {
            public string Name { get; private set; }
            public bool DefaultState { get; private set; }
            /// <summary>
            /// Holds the whole READONLY node, which is later parsed as the test clause.
            /// </summary>
            public XmlLib.XmlNode Test { get; private set; }
            
            public FieldNode(XmlLib.XmlNode xml)
            {
                Name = xml["name"];
                DefaultState = xml.Bool("default");
                Test = xml;
            }
        }
    }
}
