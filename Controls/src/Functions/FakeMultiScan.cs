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
using UI;
using Common;
using XmlLib;

namespace Functions
{
	//FakeMultiScan
	//Deliver a comma-separate list of scans to a scanfield
	//<function activate="FakeMultiScan" value="Some Barcode String, Another, More Data"/>
	//	function -- Required, must be 'FakeMultiScan'
	//	value    -- A comma-delimited String of argument to give to the barcode field
	public class FakeMultiScan : FunctionBase
	{
		/// <summary>
		/// Comma-separated list of scans; each part is delivered as a separate scan.
		/// </summary>
		public string Value { get; private set; }

		/// <summary>
		/// Re-entry guard, as in FakeBarcode: a nested call made during the scans is ignored.
		/// </summary>
		private bool IsRunning;
		public FakeMultiScan(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			Value = xml["value"];
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			if (IsRunning == false)
			{
				IsRunning = true;
				try
				{
					if (other_rec != null)
						rec = other_rec;
					string value = Value;
					if (rec != null)
						value = rec.GetRecord().InsertValues(Value, true, false, false);
					// QuotedSplit is used instead of a plain Split, so quoted parts can keep their
					// commas.
					string[] args = value.QuotedSplit(",");
					if (Recview != null)
					{
						Recview.Window.MultiScan(args);
					}
					else
					{
						Listview.Window.MultiScan(args);
					}
					return;
				}
				finally
				{
					IsRunning = false;
				}
			}
		}
	}
}
