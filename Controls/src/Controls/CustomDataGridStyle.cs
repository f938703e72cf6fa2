/*
 * Supplies an SfDataGrid style for Android. Its header, record, group caption and alternating-row
 * colours and its grid-line visibility are read from Setup.Instance.DataGridOptions on every call
 * rather than being stored in the style. Each colour getter follows one pattern: a non-null option
 * is cast to an Android colour, and otherwise the base style's colour is returned. The upward sort
 * indicator uses the grid library's own Ascending drawable. The selection, border and load-more
 * colour getters simply return the base values.
 */
using Common;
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
using as1 = Android.Widget;
using aq = Android.Media;
using ar = Android.Graphics.Drawables;
using at = Android.Graphics;
using Color = Android.Graphics.Color;
using Syncfusion.SfDataGrid;
using Syncfusion.SfDataGrid.Android;

namespace Controls
{
    /// <summary>
    /// Grid style that takes colours from app settings, falling back to the grid's defaults for any
    /// setting that is null.
    /// </summary>
    public class CustomDataGridStyle : Syncfusion.SfDataGrid.DataGridStyle
    {
        /// <summary>
        /// Of the sort indicators, only the upward one is overridden. Its resource id comes from
        /// the grid library's Android resources, not from the app's drawables.
        /// </summary>
        public override int GetHeaderSortIndicatorUp()
        {
            return Syncfusion.SfDataGrid.Android.Resource.Drawable.Ascending;
        }

        public override ag.Color GetHeaderBackgroundColor()
        {
            if (Setup.Instance.DataGridOptions.ColumnHeaderBackgroundColor != null)
            {
                // The setting is nullable, and null means no override; the cast is valid only
                // after the null check.
                return (ag.Color)(Setup.Instance.DataGridOptions.ColumnHeaderBackgroundColor);
            }
            else
            {
                return base.GetHeaderBackgroundColor();
            }
        }


        /// <summary>
        /// Header foreground and background are checked separately. Setting only one of them leaves
        /// the other at the base default.
        /// </summary>
        public override ag.Color GetHeaderForegroundColor()
        {
            if (Setup.Instance.DataGridOptions.ColumnHeaderForegroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.ColumnHeaderForegroundColor);
            }
            else
            {
                return (base.GetHeaderForegroundColor());
            }
        }

        /// <summary>
        /// The alternating-row getter below does not fall back to this option. When
        /// AlternatingRowBackgroundColor is null, alternating rows get the base default even if
        /// CellBackgroundColor is set.
        /// </summary>
        public override ag.Color GetRecordBackgroundColor()
        {
            if (Setup.Instance.DataGridOptions.CellBackgroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.CellBackgroundColor);
            }
            else
            {
                return (base.GetRecordBackgroundColor());
            }
        }

        public override ag.Color GetRecordForegroundColor()
        {
            if (Setup.Instance.DataGridOptions.CellForegroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.CellForegroundColor);
            }
            else
            {
                return (base.GetRecordForegroundColor());
            }
        }

        /// <summary>
        /// The GroupHeader options drive the caption summary row colours.
        /// </summary>
        public override ag.Color GetCaptionSummaryRowBackgroundColor()
        {
            if (Setup.Instance.DataGridOptions.GroupHeaderBackgroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.GroupHeaderBackgroundColor);
            }
            else
            {
                return (base.GetCaptionSummaryRowBackgroundColor());
            }
        }

        /// <summary>
        /// Color is the alias for Android.Graphics.Color, so this signature matches the ag.Color
        /// overrides above.
        /// </summary>
        public override Color GetCaptionSummaryRowForegroundColor()
        {
            if (Setup.Instance.DataGridOptions.GroupHeaderForegroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.GroupHeaderForegroundColor);
            }
            else
            {
                return (base.GetCaptionSummaryRowForegroundColor());
            }
        }

        public override Color GetAlternatingRowBackgroundColor()
        {
            if (Setup.Instance.DataGridOptions.AlternatingRowBackgroundColor != null)
            {
                return (ag.Color)(Setup.Instance.DataGridOptions.AlternatingRowBackgroundColor);
            }
            else
            {
                return (base.GetAlternatingRowBackgroundColor());
            }
        }

        /// <summary>
        /// Only No hides the lines; every other setting shows both horizontal and vertical lines.
        /// </summary>
        public override GridLinesVisibility GetGridLinesVisibility()
        {
            // Yes and any other value except No give Both. No setting selects only horizontal or
            // only vertical lines.
            if (Setup.Instance.DataGridOptions.ShowGridLines == Setup.DataGrid.YesNoType.No)
            {
                return GridLinesVisibility.None;
            }
            else
            {
                return GridLinesVisibility.Both;
            }
        }

        /// <summary>
        /// Selection, border and load-more colours keep the grid's defaults.
        /// </summary>
        public override Color GetSelectionBackgroundColor()
        {
            return base.GetSelectionBackgroundColor();
        }

        public override Color GetSelectionForegroundColor()
        {
            return base.GetSelectionForegroundColor();
        }

        public override Color GetBorderColor()
        {
            return base.GetBorderColor();
        }

        public override Color GetLoadMoreViewBackgroundColor()
        {
            return base.GetLoadMoreViewBackgroundColor();
        }

        public override Color GetLoadMoreViewForegroundColor()
        {
            return base.GetLoadMoreViewForegroundColor();
        }
    }
}
