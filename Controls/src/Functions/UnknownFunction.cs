/*
 * Serves as the fallback that FunctionBase.Create builds for an unrecognised activate name.
 * Construction succeeds, so loading the script continues. The failure appears only when the
 * function runs, and the error names it.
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
    public class UnknownFunction : FunctionBase
    {
        public UnknownFunction(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview) : base(xml, control, recview, listview_obj, listview) { }

        //Execute Unknown Function
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            throw new Exception("Unknown function '" + FunctionName + "'");
        }
    }
}
