/*
 * Renders data grid text cells. When a row is a DataGridItem, the row's first colour entry
 * replaces the text and background colours that the base renderer set on the display view.
 */
using ab = Android.Bluetooth;
using ac = Android.OS;
using ad = Android.App;
using ae = Android.Content;
using af = Android.Net;
using ag = Android.Graphics;
using ah = Android.Graphics.Drawables;
using ai = Android.Util;
using aj = Android.Runtime;
using ak = Android.Views;
using al = Android.Media;
using am = Android.Provider;
using an = Android.Nfc;
using ao = Android.Telephony;
using ap = Android.Text;
using aq = Android.Widget;
using ar = Android.Hardware;
using as1 = Android.Speech;
using at = Android.Graphics.Drawables.Shapes;
using ay = Android.Text.Method;
using az = Szxing.Szxing.Barcode;
using sf = Syncfusion.SfDataGrid;
using Color = Android.Graphics.Color;
using Syncfusion.GridCommon.ScrollAxis;
using DataGridCommon;


namespace Controls
{
    public class CustomGridCell : sf.GridCellTextViewRenderer
    {
        public static void SetCellBackgroundColor(sf.SfDataGrid DataGrid, sf.DataColumnBase dataColumn, ak.View view)
        {
        }

        protected override void OnLayout(RowColumnIndex rowColumnIndex, ak.View view, int left, int top, int right, int bottom)
        {
            base.OnLayout(rowColumnIndex, view, left, top, right, bottom);
        }

        /// <summary>
        /// The base call runs first so the row colours set below replace what the base renderer
        /// applied. Each colour is applied only when its IsDefined is true, so an undefined entry
        /// keeps the base value.
        /// </summary>
        public override void OnInitializeDisplayView(sf.DataColumnBase dataColumn, aq.TextView view)
        {
            base.OnInitializeDisplayView(dataColumn, view);

            if (view != null)
            {
                SetCellBackgroundColor(DataGrid, dataColumn, view);

                if (dataColumn.RowData is DataGridItem)
                {
                    // Only the first entry is used. A null or empty array leaves the view as the
                    // base renderer left it.
                    Listview.LScript.CellDef.ColorObj[] colors = (dataColumn.RowData as DataGridItem).Colors;
                    if (colors != null && colors.Length > 0)
                    {
                        if (colors[0].Color.IsDefined)
                        {
                            view.SetTextColor(UI.ScriptExtensions.GetColor(colors[0].Color));
                        }
                        if (colors[0].BgColor.IsDefined)
                        {
                            view.SetBackgroundColor(UI.ScriptExtensions.GetColor(colors[0].BgColor));
                        }
                    }
                }
            }
        }
    }
}
