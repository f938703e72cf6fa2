using System;
using System.Collections.Generic;
using System.Web;
using System.Linq;

using Android.Content;
using Android.Util;
using Android.OS;
using Android.App;
using Android.Webkit;
using Android.Widget;
using Android.Views;

using Cache;
using XmlLib;
using UI;
using Lanlavo.Locale;
using Discount;

namespace Functions
{
	//ModifySelectedItems function
	//Copies data in from another recordset to the
	//main recordset for records that are currently selected
	public class ModifySelectedItems : FunctionBase
	{
		/// <summary>
		/// Items are applied unchanged to each selected record of the target set.
		/// </summary>
		System.Collections.Generic.List<ModifyItem> ModifyList = new System.Collections.Generic.List<ModifyItem>();
		bool UseMain, UseSecondary, Reverse, Save;
		FunctionList OnComplete;

		//<function activate="ModifySelectedItems">
		//  <field name="field_name" data="%field_name%"/>         -- The name is a field name in the main table, the data is what to set it to
		//  <field name="%variable_name" data="%field_name%"/>     -- If the name starts with a % or a &, write the data to that database or record variable
		//														       Use local variables if you want to be able to pass the data to another function
		//														       that is written later in the same script (like a subroutine function)
		//														       Use %database variables to pass data from one script to another (you would have to read
		//														       the variable from a function on the other screen, since there are separate database and record scripts
		//  <modify ...>
		//    <field name="..." data="..."/>                                   -- same as above
		//    <field name="% ..." data="..."/>                                 -- same as above
		//    <pattern pattern="Regular Expression" data="Replace with \1"/>   -- As in SaveVariable, one or more regular expressions that can use capture groups
		//                                                                        to transform the field. If multiple field nodes are in the pattern group,
		//                                                                        the last one that matches will be used.
		//  </modify>
		//  <oncomplete>
		//    <function activate="..." />   -- Optional, the action node will run after the modification is complete
		//                                     This is particularly useful with ModifyTabData, that needs to read
		//                                     the modified data to store it with the parent tab.
		//  </oncomplete>
		//</function>
		public ModifySelectedItems(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			UseMain = xml.Bool("usemain");
			UseSecondary = xml.Bool("usesecondary");
			Reverse = xml.Bool("reverse");
			Save = xml.Bool("save");

			XmlNode modify = xml.Child("MODIFY");
			if (modify == null)
				modify = xml; //for backward compatibility

			foreach (XmlNode node in modify.GetChildren("FIELD"))
				ModifyList.Add(new ModifyItem(node));
			foreach (XmlNode node in modify.GetChildren("VARIABLE"))
				ModifyList.Add(new ModifyItem(node, true));

			if (ModifyList.Count == 0)
				throw new Exception("No FIELD or VARIABLE children found for ModifySelectedItems");

			OnComplete = new FunctionList(xml, "ONCOMPLETE", control, recview, listview_obj, listview);
		}

		public override void Execute(Cache.Recordset rset, Cache.IRecord rec, Cache.Recordset other_set, Cache.IRecord other_rec)
		{
			Cache.Conn conn = null;
			if (Recview != null && Recview.Conn != null)
				conn = Recview.Conn;
			else if (rset != null && rset.Table != null && rset.Table.Conn != null)
				conn = rset.Table.Conn;
			else if (other_set != null && other_set.Table != null && other_set.Table.Conn != null)
				conn = other_set.Table.Conn;

			// Set defaults first, then swap, exactly as in ModifyFields, so Reverse walks the
			// other set's selection.
			if (other_set == null)
				other_set = rset;
			if (other_rec == null)
				other_rec = rec;
			if (Reverse)
			{
				Recordset t = rset;
				rset = other_set;
				other_set = t;
				IRecord u = rec;
				rec = other_rec;
				other_rec = u;
			}
			else if (UseMain)
			{
				other_set = rset;
				other_rec = rec;
			}
			else if (UseSecondary)
			{
				rset = other_set;
				rec = other_rec;
			}

			// The set is walked directly, so rset must not be null; unselected records are left
			// alone.
			foreach (Record r in rset)
			{
				if (r.Selected)
				{
					// Each record gets its own save when Save is set; a failure partway through
					// leaves the earlier records changed.
					ModifyRecordUtilities.ModifyRecord(conn, Recview, ModifyList, r, other_rec, Save);
				}
			}

			// Runs once after every selected record is modified, so these actions see the final
			// data.
			OnComplete.Execute(rset, rec, other_set, other_rec);
			if (Recview != null && Recview.Window != null)
			{
				// A single full window refresh at the end, after the per-record changes and
				// OnComplete.
				Recview.Window.Refresh(false);
			}
			else if (Listview != null && Listview.Window != null)
			{
				Listview.Window.Refresh(false);
			}
		}
	}
}
