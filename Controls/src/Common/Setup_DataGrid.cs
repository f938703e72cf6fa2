/*
 * Describes data-grid styling: whether grid lines show and seven optional colours for cells,
 * alternating rows, column headers and group headers. The default constructor turns grid lines on
 * and leaves every colour null. The XML constructor reads each colour attribute, and where one is
 * absent or empty it keeps the colour from the previous DataGrid it is given.
 */
using System;
using XmlLib;

namespace Common
{
	public partial class Setup
	{
		public class DataGrid: SetupBase
		{
			public enum YesNoType
			{
				Yes,
				No
			}

			public enum ColumnSizerType
			{
				AutoFitToContent,
				EqualColumnWidths
			}

			public YesNoType ShowGridLines { get; private set; } = YesNoType.Yes;
			public Color CellBackgroundColor { get; private set; } = null;
			public Color CellForegroundColor { get; private set; } = null;
			public Color AlternatingRowBackgroundColor { get; private set; } = null;

			public Color ColumnHeaderForegroundColor { get; private set; } = null;
			public Color ColumnHeaderBackgroundColor { get; private set; } = null;

			public Color GroupHeaderBackgroundColor { get; private set; } = null;
			public Color GroupHeaderForegroundColor { get; private set; } = null;

			public DataGrid()
            {
                ShowGridLines = YesNoType.Yes;
            }

            /// <summary>
            /// old_obj is dereferenced for each missing colour, so it must be non-null unless the
            /// element supplies all seven. ShowGridLines is not inherited and goes back to Yes
            /// without the attribute.
            /// </summary>
            public DataGrid(Setup parent, XmlNode xml, DataGrid old_obj)
			{
				string type = xml.Str(Tags.AttrShowGridLines);

				if (string.IsNullOrEmpty(type))
                {
					ShowGridLines = YesNoType.Yes;
                }
				else
                {
					// Enum.Parse here is case-sensitive and takes Yes, No or their numeric values.
					// Any other text throws out of the constructor.
					ShowGridLines = (YesNoType)Enum.Parse(typeof(YesNoType), type);
				}

				string color = xml.Str(Tags.AttrCellBackgroundColor);

				// Example: an element that sets only the cell background gets a new colour there,
				// while the other six come from old_obj.
				if (!string.IsNullOrEmpty(color))
				{
					CellBackgroundColor = new Color(color);
				}
				else
                {
					CellBackgroundColor = old_obj.CellBackgroundColor;
                }

				color = xml.Str(Tags.AttrCellForegroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					CellForegroundColor = new Color(color);
				}
				else
				{
					CellForegroundColor = old_obj.CellForegroundColor;
				}

				color = xml.Str(Tags.AttrAlternatingRowBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					AlternatingRowBackgroundColor = new Color(color);
				}
				else
				{
					AlternatingRowBackgroundColor = old_obj.AlternatingRowBackgroundColor;
				}


				color = xml.Str(Tags.AttrHeaderBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					ColumnHeaderBackgroundColor = new Color(color);
				}
				else
				{
					ColumnHeaderBackgroundColor = old_obj.ColumnHeaderBackgroundColor;
				}

				color = xml.Str(Tags.AttrHeaderForegroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					ColumnHeaderForegroundColor = new Color(color);
				}
				else
				{
					ColumnHeaderForegroundColor = old_obj.ColumnHeaderForegroundColor;
				}


				color = xml.Str(Tags.AttrGroupHeaderBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					GroupHeaderBackgroundColor = new Color(color);
				}
				else
				{
					GroupHeaderBackgroundColor = old_obj.GroupHeaderBackgroundColor;
				}

				color = xml.Str(Tags.AttrGroupHeaderForegroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					GroupHeaderForegroundColor = new Color(color);
				}
				else
				{
					GroupHeaderForegroundColor = old_obj.GroupHeaderForegroundColor;
				}
			}
		}
	}
}
