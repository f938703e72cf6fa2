using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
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
	//JumpToField
	//If there is a recordset and either recordview or listview containing the field, scroll to the field on screen.
	//If it is a barcode field, jump to it (scroll to and select it) as well.
	public class JumpToField : FunctionBase
	{
		//Required the string Name to jump to
		public String Name { get; private set; }

		//<function activate="JumpToField" field=""/>
		//  function    -- Required, must be 'JumpToField'
		//  field       -- The field to jump to on screen
		public JumpToField(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			// Taken literally; no value substitution is done on the field name.
			Name = xml["field"];
		}

		//execute JumpToField
		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// Always uses the recview; a listview-only function fails inside Jump because Recview
			// is null.
			Jump(Name, Recview);
		}

		//Jump to an arbitrary field on screen
		public static void Jump(string Name, Recview.RScript Recview)
		{
			// Name matching is exact and case-sensitive; when several fields share the name, the
			// first one found wins.
			var Findings = new List<Recview.RScript.RecviewField>(Recview.FindAllFields().Where(f => f.Field.Name.Equals(Name)));
			if (Findings.Count > 0)
			{
				// The scan target is chosen only for scan fields that are enabled,
				// or when readonly is ignored; any other field is merely scrolled into
				// view.
				var f = Findings[0];

				//when jumping to an 'AcceptScan' field, we want to try SetScanTarget() instead of SHowField()
				//this allows the tech to continue scanning even after jumping.
				if (f.AcceptScan && (f.DisableState() == Common.DisableEnum.Enabled || Recview.IgnoreReadonly))
					Recview.SetScanTarget(f);
				else
					Recview.ShowField(f);
			}
			else
			{
				throw new Exception("Can't find a field named '" + Name + "'");
			}
		}
	}
}
