/*
 * Delivers a configured value to the owning window as if it had been scanned. Record values are
 * filled into the value first. A flag stops a second call from starting while one is already
 * running.
 */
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
	public class FakeBarcode : FunctionBase
	{
		public string Value { get; private set; }

		private bool IsRunning;
		public FakeBarcode(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview)
		{
			Value = xml["value"];
		}

		public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
		{
			// A call made while a scan is being delivered does nothing; the finally block clears
			// the flag even if BarcodeScan throws.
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
					// The recview window is preferred; without a recview the listview window is
					// used.
					if (Recview != null)
					{
						Recview.Window.BarcodeScan(value, true);
					}
					else
					{
						Listview.Window.BarcodeScan(value, true);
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
