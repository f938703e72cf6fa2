/*
 * Holds the per-row data for a data grid. Each DataGridItem keeps a column-name-to-text map,
 * optional colors, and separate lists of IconHolder entries for left and right icons, plus a
 * record status. Columns are bound by mapping names built with MappingNameForColumn. The
 * StatusIcon, LeftIcon and RightIcon properties return identifiers generated once per process, so
 * every item reports the same value for them. Each IconHolder stores either a custom icon or a
 * record status, together with the width to reserve for it.
 */
using System;
using System.Collections.Generic;

namespace DataGridCommon
{
    public class IconHolder
    {
        public Listview.LScript.CellDef.IconObj icon;
        /// <summary>
        /// Null when the holder carries a custom icon; the two constructors always set exactly one
        /// of icon and status.
        /// </summary>
        public Cache.Record.StatusEnum? status;
        public float iconWidth;

        //This constructor is used for custom icons such as those from left icon binding and right icon binding
        public IconHolder(Listview.LScript.CellDef.IconObj activeIcon, float defaultWidth)
        {
            this.icon = activeIcon;
            this.status = null;

            // A width of zero or less falls back to the caller's default: icon.Width 0 with
            // defaultWidth 24 gives 24.
            if (icon.Width > 0)
                this.iconWidth = (float)icon.Width;
            else
                this.iconWidth = defaultWidth;
        }

        //This constructor is used for the record status icon
        public IconHolder(Cache.Record.StatusEnum recordStatus, int smallIconSize, float deviceScalingFactor)
        {
            this.icon = null;
            this.status = recordStatus;
            // The int size is divided as a float by the scaling factor: 48 with factor 2.0 gives
            // 24.
            this.iconWidth = smallIconSize / deviceScalingFactor;
        }
    }


    public class DataGridItem
    {
        private Dictionary<string, string> columns;
        public Listview.LScript.CellDef.ColorObj[] Colors;

        public List<IconHolder> ActiveLeftIcons;
        public List<IconHolder> ActiveRightIcons;

        public Cache.Record.StatusEnum Status;
        public float maxIconHeight;

        /// <summary>
        /// Each static identifier is a fresh GUID string, created once when the type initialises
        /// and different on every run.
        /// </summary>
        public static string LeftIconIdentifier = Guid.NewGuid().ToString();
        public static string RightIconIdentifier = Guid.NewGuid().ToString();
        public static string StatusIconIdentifier = Guid.NewGuid().ToString();

        public Dictionary<string, string> Columns
        {
            get
            {
                return this.columns;
            }
        }

        /// <summary>
        /// Builds an indexer path into Columns: "Name" becomes "Columns[Name]".
        /// </summary>
        public static string MappingNameForColumn(string columnName)
        {
            return "Columns[" + columnName + "]";
        }

        private int originalSection;
        private int originalRow;


        public int RecordStatus
        {
            get
            {
                return (int)this.Status;
            }
        }
        public string StatusIcon
        {
            get
            {
                return StatusIconIdentifier;
            }
        }
        public string LeftIcon
        {
            get
            {
                return LeftIconIdentifier;
            }
        }
        public string RightIcon
        {
            get
            {
                return RightIconIdentifier;
            }
        }

        /// <summary>
        /// Always the empty string.
        /// </summary>
        public string GroupingColumn
        {
            get
            {
                return "";
            }
        }

        public int OriginalSection
        {
            get
            {
                return this.originalSection;
            }
            set
            {
                this.originalSection = value;
            }
        }

        public int OriginalRow
        {
            get
            {
                return this.originalRow;
            }
            set
            {
                this.originalRow = value;
            }
        }

        /// <summary>
        /// Only the column map and the icon lists are created here, so callers can add to them
        /// without null checks; the other fields keep their default values.
        /// </summary>
        public DataGridItem(Cache.Record rec)
        {
            this.columns = new Dictionary<string, string>();
            this.ActiveLeftIcons = new List<IconHolder>();
            this.ActiveRightIcons = new List<IconHolder>();
        }
    }
}
