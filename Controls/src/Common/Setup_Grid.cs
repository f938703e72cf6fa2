/*
 * Holds the launcher grid layout: title and subtitle line counts, visibility, placement and
 * alignment, icon size, tablet scale and three optional background colours. A Grid is built either
 * from the code defaults or from an XML element whose attributes override those defaults.
 */
using XmlLib;

namespace Common
{
	public partial class Setup
	{
		/// <summary>
		/// Launcher grid layout; icons are 86 square unless set otherwise.
		/// </summary>
		public class Grid: SetupBase
		{
			public const int DefaultIconSize = 86;

			public int TitleLines { get; private set; } = 1;
			public bool HideTitle { get; private set; } = false;
			public bool TitleAbove { get; private set; } = false;
			public string TitleAlign { get; private set; } = null;
			public int SubtitleLines { get; private set; } = 1;
			public bool HideSubtitle { get; private set; } = false;
			public bool SubtitleAbove { get; private set; } = false;
			public string SubtitleAlign { get; private set; } = null;
			public int IconHeight { get; private set; } = DefaultIconSize;
			public int IconWidth { get; private set; } = DefaultIconSize;
			public float TabletScale { get; private set; } = 1.5f;
			public Color TableBackgroundColor { get; private set; } = null;
			public Color CellBackgroundColor { get; private set; } = null;
			public Color HeaderBackgroundColor { get; private set; } = null;

			/// <summary>
			/// Sets again the same values the property initializers already give. The hide and
			/// above flags stay false, and all three colours stay null.
			/// </summary>
			public Grid()
            {
				TitleLines = 1;
				SubtitleLines = 1;
				IconHeight = IconWidth = DefaultIconSize;
				TabletScale = 1.5f;
			}

			/// <summary>
			/// The single icon_size fills both dimensions, so icons built this way are always
			/// square.
			/// </summary>
			public Grid(int title_lines, int subtitle_lines, int icon_size, float tablet_scale)
            {
				TitleLines = title_lines;
				SubtitleLines = subtitle_lines;

				IconHeight = IconWidth = icon_size;
				TabletScale = tablet_scale;
			}

			/// <summary>
			/// Every attribute not given reverts to its default; nothing is inherited from the
			/// previous grid.
			/// </summary>
			public Grid(Setup parent, XmlNode xml, Grid old_obj)
			{
				TitleLines = xml.Int(Tags.AttrTitleLines, 1);
				HideTitle = xml.Bool(Tags.AttrHideTitle);
				TitleAbove = xml.Bool(Tags.AttrTitleAbove);
				TitleAlign = xml.Str(Tags.AttrTitleAlign);
				SubtitleLines = xml.Int(Tags.AttrSubtitleLines, 1);
				HideSubtitle = xml.Bool(Tags.AttrHideSubtitle);
				SubtitleAbove = xml.Bool(Tags.AttrSubtitleAbove);
				SubtitleAlign = xml.Str(Tags.AttrSubtitleAlign);
				IconHeight = xml.Int(Tags.AttrIconHeight, DefaultIconSize);
				// Width defaults to the height just read, so a single iconheight gives a square
				// icon.
				IconWidth = xml.Int(Tags.AttrIconWidth, IconHeight);
				// The tablet scale defaults to 1.5 when the attribute is absent.
				TabletScale = (float)xml.Real(Tags.AttrTabletScale, 1.5f);

				// A background colour is created only when its attribute is non-empty; otherwise
				// it stays null. Color(string) strips a leading "#" and reads one or two hex
				// digits per channel.
				string color = xml.Str(Tags.AttrTableBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					TableBackgroundColor = new Color(color);
				}

				color = xml.Str(Tags.AttrCellBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					CellBackgroundColor = new Color(color);
				}

				color = xml.Str(Tags.AttrHeaderBackgroundColor);

				if (!string.IsNullOrEmpty(color))
				{
					HeaderBackgroundColor = new Color(color);
				}
			}
		}
	}
}
