/*
 * Draws a row of icons inside a data grid cell, chosen by the cell's marker value from the row
 * item's left icons, right icons or record status. Each draw calls LayoutIcons, which builds the
 * list of icon holders and recreates the child ImageViews only when their count changes. It then
 * spaces the icons evenly across the cell and loads each image, falling back to a status drawable
 * from the enclosing DataGridTable. The ImageViews list is the state shared by drawing, rebuilding
 * and unloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using sf = Syncfusion.SfDataGrid;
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
using Color = Android.Graphics.Color;
using Syncfusion.GridCommon.ScrollAxis;


namespace Controls
{
    public class CustomIconCell : sf.GridCell
    {
        public static int PaddingUnscaled = 4;
        /// <summary>
        /// Padding is computed once from PaddingUnscaled and the device density when the type is
        /// initialised, so a later change to PaddingUnscaled does not update it. At density 2 it is
        /// Ceiling(4 * 2) = 8 pixels, and at density 1.5 it is 6.
        /// </summary>
        public static int Padding = (int)Math.Ceiling(PaddingUnscaled * UI.DrabelioApplication.DeviceDensity);

        /// <summary>
        /// Child image views in left-to-right order. LayoutIcons assigns them by index, so their
        /// count must match the icon count.
        /// </summary>
        private List<aq.ImageView> ImageViews = new List<aq.ImageView>();
        private int dataGridPseudoIdentifier;

        public CustomIconCell(ae.Context context): base(context)
        {
            CanRendererUnload = true;
        }

        /// <summary>
        /// Disposes each child image view and empties the list before detaching this cell from its
        /// parent, so a later layout starts with no stale views.
        /// </summary>
        protected override void UnLoad()
        {
            if (Parent != null)
            {
                foreach (aq.ImageView iv in ImageViews)
                {
                    RemoveView(iv);
                    iv.Dispose();
                }
                ImageViews.Clear();
                (Parent as sf.VirtualizingCellsControl).RemoveView(this);
            }
        }

        /// <summary>
        /// Returns null when the icon has no file name. Otherwise it returns whatever the script
        /// manager loads, which the caller accepts only as a Bitmap or a Drawable.
        /// </summary>
        private object getImageForIcon(Listview.LScript.CellDef.IconObj iconObj)
        {
            object iconImage = null;
            {
                if (!string.IsNullOrEmpty(iconObj.Filename))
                {
                    iconImage = Common.ScriptManager.Instance.LoadImage(iconObj.Filename);
                }
            }
            return (iconImage);
        }

        /// <summary>
        /// Discards every existing view before adding numIcons fresh ones, so the list order
        /// matches the order in which they were added as children. FitXy stretches each image to
        /// the square its view is laid out to.
        /// </summary>
        private void CreateImageViews(int numIcons)
        {
            foreach (aq.ImageView iv in ImageViews)
            {
                RemoveView(iv);
                iv.Dispose();
            }
            ImageViews.Clear();
            for (int i = 0; i < numIcons; i++)
            {
                aq.ImageView imageView = new aq.ImageView(Context);
                imageView.SetScaleType(aq.ImageView.ScaleType.FitXy);
                ImageViews.Add(imageView);
                AddView(imageView);
            }
        }

        /// <summary>
        /// Walks up the view parents until it reaches the DataGridTable that holds the grid. That
        /// table supplies the identifier and the status drawables used below.
        /// </summary>
        DataGridTable GetMainControl()
        {
            Android.Views.IViewParent curView = Parent;

            while (!(curView is DataGridTable))
            {
                curView = curView.Parent;
            }
            return (curView as DataGridTable);
        }


        void LayoutIcons()
        {
            int numIcons = 0;
            double left;
            double top;
            double width;
            double height;
            double gap = 0;
            int ix = 0;
            double imagesTotalWidth = 0;
            List<DataGridCommon.IconHolder> icons = new List<DataGridCommon.IconHolder>();
            icons.Clear();
            // The cell value is a marker string naming which icon set to show. Any other value
            // leaves icons empty, so every image view is removed and no icon is drawn.
            DataGridCommon.DataGridItem rowData = DataColumn.RowData as DataGridCommon.DataGridItem;
            if (((string)DataColumn.CellValue).Equals(DataGridCommon.DataGridItem.LeftIconIdentifier))
            {
                icons = rowData.ActiveLeftIcons;
            }
            else if (((string)DataColumn.CellValue).Equals(DataGridCommon.DataGridItem.RightIconIdentifier))
            {
                icons = rowData.ActiveRightIcons;
            }
            else if (((string)DataColumn.CellValue).Equals(DataGridCommon.DataGridItem.StatusIconIdentifier))
            {
                icons.Add(new DataGridCommon.IconHolder(rowData.Status, global::Global.Constants.SmallIconSize, UI.DrabelioApplication.DeviceDensity));
            }

            foreach (DataGridCommon.IconHolder iconH in icons)
            {
                // Sums the scaled widths in pixels so the remaining space can be shared out as
                // gaps.
                imagesTotalWidth += (iconH.iconWidth) * UI.DrabelioApplication.DeviceDensity;
            }

            numIcons = icons.Count;
            height = 0;
            // Views are rebuilt only when the count changes, so repeated draws of the same row
            // reuse them.
            if (numIcons != ImageViews.Count)
            {
                CreateImageViews(numIcons);
            }


            //Calculate gap between  icons ( leave a inter-display between each other )
            //Treat the last gap as Padding to center the icons within the cell ( ie divide by numcons + 1 )
            gap = (Width - imagesTotalWidth) / (numIcons + 1);
            // Example: a cell 300 pixels wide with two icons 24 wide at density 2 gives a total of
            // 96 and a gap of (300 - 96) / 3 = 68. The icons are placed at 68 and 184, leaving 68
            // pixels on the right.
            left = gap;

            DataGridTable mainControl = GetMainControl();
            dataGridPseudoIdentifier = mainControl.dataGridPseudoIdentifier;

            foreach (DataGridCommon.IconHolder iconH in icons)
            {
                width = (int)(iconH.iconWidth) * UI.DrabelioApplication.DeviceDensity;
                // Icons are square and centred vertically; in a 100 pixel high cell a 48 pixel
                // icon starts at top 26.
                height = width;
                top = (Height - height) / 2;
                aq.ImageView iv;
                iv = ImageViews[ix++];
                iv.Layout((int)left,
                   (int)top,
                   (int)(left + width),
                   (int)(top + height));
                // A loaded file image wins. The status drawable is used only when no Bitmap or
                // Drawable was obtained and the holder carries a status.
                bool alreadySetImage = false;
                if (iconH.icon != null)
                {
                    var iconImage = getImageForIcon(iconH.icon);
                    if (iconImage != null)
                    {
                        if (iconImage is ag.Bitmap)
                        {
                            iv.SetImageBitmap((ag.Bitmap)iconImage);
                            alreadySetImage = true;
                        }
                        else if (iconImage is ah.Drawable)
                        {
                            iv.SetImageDrawable((ah.Drawable)iconImage);
                            alreadySetImage = true;
                        }
                    }
                }

                if (!alreadySetImage)
                {
                    if (iconH.status != null)
                    {
                        // New and modified records share the green drawable, both error states get
                        // the red one, and warnings get the yellow one. Every other status gets
                        // the blank one.
                        switch (rowData.Status)
                        {
                            case Cache.Record.StatusEnum.NEW:
                            case Cache.Record.StatusEnum.MODIFIED:
                                iv.SetImageDrawable(mainControl.StatusGreenUp);
                                break;
                            case Cache.Record.StatusEnum.NEW_ERROR:
                            case Cache.Record.StatusEnum.MODIFIED_ERROR:
                                iv.SetImageDrawable(mainControl.StatusRed);
                                break;
                            case Cache.Record.StatusEnum.WARNING:
                                iv.SetImageDrawable(mainControl.StatusYellow);
                                break;
                            default:
                                iv.SetImageDrawable(mainControl.StatusBlank);
                                break;
                        }
                    }
                }

                left = left + width + gap;
            }
        }

        /// <summary>
        /// Icons are laid out on every draw, after the base drawing, and only once the cell is
        /// bound to a column.
        /// </summary>
        protected override void OnDraw(ag.Canvas canvas)
        {
            base.OnDraw(canvas);
            if (DataColumn != null)
            {
                LayoutIcons();
            }
        }
    }
}
