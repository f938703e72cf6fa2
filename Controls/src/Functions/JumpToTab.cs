/*
 * Selects a tab in the owning window by name. Record values and special conversions are applied to
 * the name first. The selection is queued on the window through BeginSafeInvoke, not done
 * immediately.
 */
using System;
using System.Web;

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
	//JumpToTab
	//Jump to a tab. Tabs are usually named LISTVIEW, FETCH, EXPRESS, and NEXT
	//<function activate="JumpToTab" name=""/>
	//	function   -- Required, must be 'JumpToTab'
	//	name       -- The tab to jump to
	public class JumpToTab : FunctionBase
	{
		//required 'name'
		public string Name { get; private set; }
		public string JumpAction { get; private set; }

		public JumpToTab(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			Name = xml["name"];
			JumpAction = xml["jumpaction"];
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// A connection is optional here: without one, ConvertSpecial is skipped and only
			// record substitution applies.
			Cache.Conn conn = null;
			if (Recview != null)
				conn = Recview.Conn;
			else if (rset != null)
				conn = rset.Table.Conn;
			else if (other_set != null)
				conn = other_set.Table.Conn;

			// The secondary record is preferred for substitution, with the main record as the
			// fallback.
			if (other_rec == null)
				other_rec = rec;
			var record = other_rec == null ? null : other_rec.GetRecord();

			string tab = Name;
			if (record != null)
				tab = record.InsertValues(tab, true, false, false);
			if (conn != null)
				tab = conn.ConvertSpecial(null, tab, false);
			// Because selection runs inside BeginSafeInvoke, a missing tab raises its exception
			// from the queued action, not from Execute.
			if (Recview != null && Recview.Window != null)
			{
				Recview.Window.BeginSafeInvoke(() =>
				{
					if (!Recview.Window.SelectTab(tab, JumpAction) )
						throw new Exception("Can't find tab '{0}'".Fmt(tab));
				});
			}
			else if (Listview != null && Listview.Window != null)
			{
				Listview.Window.BeginSafeInvoke(() =>
				{
					if (!Listview.Window.SelectTab(tab, JumpAction) )
						throw new Exception("Can't find tab '{0}'".Fmt(tab));
				});
			}
			else
			{
				// Thrown synchronously when neither a recview window nor a listview window exists.
				throw new Exception("JumpToTab: Can't find window");
			}
		}
	}
}
